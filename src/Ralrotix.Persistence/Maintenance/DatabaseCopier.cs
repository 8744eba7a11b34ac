/*
 * Copies every application table between a SQLite database and a PostgreSQL database in either
 * direction. In both directions the table list, column types and insert order come from the
 * PostgreSQL schema. Each direction opens a read transaction on the source and a write transaction
 * on the target. It then checks that both sides report the same highest schema_migrations version
 * and that every server column exists in SQLite, defers foreign key checks, and streams each table
 * in dependency order. Values are converted per column type through DataTransfer, and
 * journal_lines debit and credit are summed during the copy. Row counts and those sums are
 * verified before the target commits, and any mismatch throws before commit.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Ralrotix.Application.Data;

namespace Ralrotix.Persistence;

/// <summary>نسخ كامل بين قاعدتي البرنامج في أي اتجاهين.</summary>
public static class DatabaseCopier
{
    /// <summary>
    /// Type holds the information_schema data_type text of the server column and is what
    /// DataTransfer.ToPostgres and ToSqlite switch on.
    /// </summary>
    private sealed record Column(string Name, string Type);
    private sealed record Table(string Name, IReadOnlyList<Column> Columns);
    /// <summary>
    /// Accumulates debit and credit sums for journal_lines only, so they can be compared with the
    /// source or target after copying.
    /// </summary>
    private sealed class Totals
    {
        public decimal Debit, Credit;
        public void Track(Table t, object[] row)
        {
            // Only decimal values count, so DBNull or other types are skipped; for example a
            // journal_lines row with debit 150.00 and credit 0 adds 150.00 to Debit and 0 to
            // Credit.
            if (t.Name != "journal_lines") return;
            for (var i = 0; i < t.Columns.Count; i++)
            {
                if (row[i] is decimal d)
                {
                    if (t.Columns[i].Name == "debit") Debit += d; else if (t.Columns[i].Name == "credit") Credit += d;
                }
            }
        }
    }

    /// <summary>
    /// Wraps a name in double quotes and doubles any embedded quote, so a"b becomes "a""b"; both
    /// SQLite and PostgreSQL accept this identifier form.
    /// </summary>
    private static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    // المخطط يُقرأ من قاعدة الخادم في الاتجاهين؛ هكذا تظهر أيضًا الجداول التي لا يعرفها إصدار البرنامج الحالي.
    private static async Task<IReadOnlyList<Table>> PostgresSchemaAsync(DbConnection pg, DbTransaction tx, CancellationToken ct)
    {
        // The ORDER BY on ordinal_position keeps each list in the table's column order, and that
        // same list drives both the SELECT and the INSERT column lists.
        var columns = new Dictionary<string, List<Column>>(StringComparer.Ordinal);
        await using (var cmd = pg.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT c.table_name, c.column_name, c.data_type\n" +
                "FROM information_schema.columns c\n" +
                "JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name\n" +
                "WHERE c.table_schema = current_schema() AND t.table_type = 'BASE TABLE'\n" +
                "ORDER BY c.table_name, c.ordinal_position";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var table = r.GetString(0);
                // Tables in DataTransfer.Excluded are dropped here, so they are never checked,
                // truncated, counted or copied.
                if (DataTransfer.Excluded.Contains(table)) continue;
                if (!columns.TryGetValue(table, out var list)) columns[table] = list = [];
                list.Add(new(r.GetString(1), r.GetString(2)));
            }
        }

        // Child and parent table pairs from every foreign key in the current schema, which
        // InsertOrder uses to sort the tables.
        var fks = new List<(string Child, string Parent)>();
        await using (var cmd = pg.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT ch.relname, pa.relname\n" +
                "FROM pg_constraint k\n" +
                "JOIN pg_class ch ON ch.oid = k.conrelid\n" +
                "JOIN pg_class pa ON pa.oid = k.confrelid\n" +
                "JOIN pg_namespace n ON n.oid = ch.relnamespace\n" +
                "WHERE k.contype = 'f' AND n.nspname = current_schema()";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) fks.Add((r.GetString(0), r.GetString(1)));
        }

        // No collected columns means the server schema has no application tables, so there is
        // nothing to map either direction onto.
        if (columns.Count == 0)
            throw new InvalidOperationException("قاعدة الخادم لا تحتوي جداول البرنامج. شغّل البرنامج عليها مرة لإنشاء المخطط.");
        return DataTransfer.InsertOrder(columns.Keys, fks)
            .Select(t => new Table(t, columns[t])).ToList();
    }

    private static async Task<long> ScalarLongAsync(DbConnection c, DbTransaction tx, string sql, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        var v = await cmd.ExecuteScalarAsync(ct);
        // An empty result or NULL is read as 0, so an empty schema_migrations table gives version
        // 0.
        return v is null or DBNull ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    }

    private static async Task ExecAsync(DbConnection c, DbTransaction tx, string sql, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // Ten-minute timeout, since TRUNCATE and similar statements over whole tables can run
        // long.
        cmd.CommandTimeout = 600;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // الإصدار المطبّق على كل طرف. إن اختلف الجهازان لا تُنقل بيانات من مخطط لآخر: القيم قد تكون
    // مقبولة الشكل وتعني شيئًا آخر في قاعدة أخرى، ويبقى التحقق من الأعداد وحده غير كافٍ.
    private static async Task<int> SchemaVersionAsync(DbConnection c, DbTransaction tx, CancellationToken ct)
        => (int)await ScalarLongAsync(c, tx, "SELECT COALESCE(MAX(version), 0) FROM schema_migrations", ct);

    /// <summary>
    /// Each version is read inside that side's own transaction, so it comes from the same view the
    /// copy then uses.
    /// </summary>
    private static async Task EnsureSameVersionAsync(DbConnection source, DbTransaction sourceTx, DbConnection target, DbTransaction targetTx, CancellationToken ct)
    {
        var a = await SchemaVersionAsync(source, sourceTx, ct);
        var b = await SchemaVersionAsync(target, targetTx, ct);
        if (a != b)
            throw new InvalidOperationException(
                $"إصدار قاعدة البيانات مختلف بين المصدر (V{a}) والهدف (V{b}). شغّل الإصدار نفسه من البرنامج على الجهازين ثم أعد المحاولة.");
    }

    // كل عمود في مخطط الخادم يجب أن يوجد في قاعدة الجهاز قبل النقل، وإلا تُلغى العملية.
    private static async Task EnsureSqliteColumnsAsync(DbConnection sqlite, DbTransaction tx, IReadOnlyList<Table> tables, CancellationToken ct)
    {
        foreach (var t in tables)
        {
            var have = new HashSet<string>(StringComparer.Ordinal);
            await using (var cmd = sqlite.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "PRAGMA table_info(" + Q(t.Name) + ")";
                await using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct)) have.Add(r.GetString(1));
            }
            var missing = t.Columns.Where(c => !have.Contains(c.Name)).Select(c => c.Name).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException(
                    $"مخطط قاعدة الجهاز لا يطابق الخادم في الجدول {t.Name}: {string.Join(", ", missing)}");
        }
    }

    /// <summary>
    /// Adds one provider-neutral parameter; the provider infers the type from the value.
    /// </summary>
    private static void AddParam(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// With replaceExisting, all listed server tables are emptied first. Otherwise the copy is
    /// refused when tenants already has rows.
    /// </summary>
    public static async Task<TransferReport> SqliteToPostgresAsync(
        DbConnection sqlite, DbConnection pg, bool replaceExisting,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Connections are opened only when not already open.
        if (sqlite.State != ConnectionState.Open) await sqlite.OpenAsync(ct);
        if (pg.State != ConnectionState.Open) await pg.OpenAsync(ct);

        // القراءة من المصدر ضمن لقطة ثابتة، فلا يغيّر تزامن الملف عدد الصفوف أثناء النسخ.
        await using var readTx = await sqlite.BeginTransactionAsync(ct);
        await using var tx = await pg.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // The server schema is read before the version check, so a server without application
        // tables fails first with its own message.
        var tables = await PostgresSchemaAsync(pg, tx, ct);
        await EnsureSameVersionAsync(sqlite, readTx, pg, tx, ct);
        await EnsureSqliteColumnsAsync(sqlite, readTx, tables, ct);
        // قيود المفاتيح الأجنبية تؤجَّل إلى نهاية المعاملة: القيد قد يشير إلى سجل سيُضاف لاحقًا في
        // الجدول نفسه، ولا يبقى مجال للاعتماد على ترتيب الجداول داخل كل حالة خاصة.
        await ExecAsync(pg, tx, "SET CONSTRAINTS ALL DEFERRED", ct);

        if (replaceExisting)
        {
            // A single TRUNCATE lists every copied table, so references between them do not block
            // it. Because it runs inside tx, a later failure rolls the emptying back together with
            // the inserts.
            await ExecAsync(pg, tx, "TRUNCATE TABLE " + string.Join(", ", tables.Select(t => Q(t.Name))), ct);
        }
        else if (await ScalarLongAsync(pg, tx, "SELECT COUNT(*) FROM tenants", ct) > 0)
            throw new InvalidOperationException("قاعدة الخادم تحتوي بيانات منشأة بالفعل؛ النقل يتم إلى خادم فارغ فقط حتى لا تختلط البيانات.");

        var totals = new Totals();
        var counts = new List<(string, long)>();
        foreach (var t in tables)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report("نقل " + t.Name);
            var cols = string.Join(", ", t.Columns.Select(c => Q(c.Name)));
            // One multi-row INSERT takes one parameter per column per row, and RowsPerBatch sizes
            // the batch from the column count.
            var batchSize = DataTransfer.RowsPerBatch(t.Columns.Count);
            var batch = new List<object[]>(batchSize);
            long n = 0;
            await using var read = sqlite.CreateCommand();
            read.Transaction = readTx;
            read.CommandText = "SELECT " + cols + " FROM " + Q(t.Name);
            await using var r = await read.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // A fresh array is needed for each row because the batch keeps references until it
                // is flushed.
                var row = new object[t.Columns.Count];
                for (var i = 0; i < row.Length; i++)
                {
                    // Conversion errors are rethrown with the table and column name, which aborts
                    // the whole transfer.
                    try { row[i] = DataTransfer.ToPostgres(t.Columns[i].Type, r.GetValue(i)); }
                    catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
                    {
                        throw new InvalidOperationException($"قيمة غير صالحة في {t.Name}.{t.Columns[i].Name}: {e.Message}", e);
                    }
                }
                // Sums are taken from the converted values, the same values that get inserted.
                totals.Track(t, row);
                batch.Add(row);
                n++;
                // InsertPostgresAsync clears the list, so the same batch object refills. For
                // example, 2,500 rows with a batch of 1,000 give two full inserts here and 500
                // after the loop.
                if (batch.Count == batchSize) await InsertPostgresAsync(pg, tx, t, cols, batch, ct);
            }
            if (batch.Count > 0) await InsertPostgresAsync(pg, tx, t, cols, batch, ct);
            counts.Add((t.Name, n));
        }

        progress?.Report("التحقق");
        // Verification runs in the same uncommitted transaction, so its failure leaves the server
        // unchanged.
        await VerifyAsync(pg, tx, counts, totals, ct);
        // Switching back to immediate makes PostgreSQL check all deferred foreign keys now, so a
        // dangling reference throws before the commit.
        await ExecAsync(pg, tx, "SET CONSTRAINTS ALL IMMEDIATE", ct);
        await tx.CommitAsync(ct);
        // The source transaction only held a read snapshot. It takes CancellationToken.None
        // because the server side is already committed at this point.
        await readTx.RollbackAsync(CancellationToken.None);
        return new TransferReport(counts, totals.Debit, totals.Credit);
    }

    // إدراج دفعة كاملة من الصفوف بجملة واحدة؛ القيم الفارغة تُمرَّر DBNull.
    private static async Task InsertPostgresAsync(DbConnection pg, DbTransaction tx, Table t, string cols, List<object[]> rows, CancellationToken ct)
    {
        // كل قيمة تأخذ معاملًا مرقّمًا عبر الجملة كلها: بدون ذلك تتداخل المتغيرات بين الصفوف.
        await using var cmd = pg.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandTimeout = 600;
        var values = new StringBuilder();
        // n runs across the whole statement; for example 3 rows of 4 columns use @p0 through @p11
        // in row order.
        var n = 0;
        foreach (var row in rows)
        {
            if (values.Length > 0) values.Append(", ");
            values.Append('(');
            for (var i = 0; i < row.Length; i++)
            {
                if (i > 0) values.Append(", ");
                var name = "@p" + n.ToString(CultureInfo.InvariantCulture);
                values.Append(name);
                // Null array entries are sent as DBNull so the provider writes SQL NULL.
                AddParam(cmd, name, row[i] ?? DBNull.Value);
                n++;
            }
            values.Append(')');
        }
        cmd.CommandText = $"INSERT INTO {Q(t.Name)} ({cols}) VALUES {values}";
        await cmd.ExecuteNonQueryAsync(ct);
        // The caller relies on this clear to reuse the batch list for the next rows.
        rows.Clear();
    }

    /// <summary>
    /// There is no replace option in this direction: the local target must have an empty tenants
    /// table.
    /// </summary>
    public static async Task<TransferReport> PostgresToSqliteAsync(
        DbConnection pg, DbConnection sqlite,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (sqlite.State != ConnectionState.Open) await sqlite.OpenAsync(ct);
        if (pg.State != ConnectionState.Open) await pg.OpenAsync(ct);

        // قراءة من الخادم ضمن لقطة متكررة القراءة، ووضع القراءة فقط، حتى لا يفرّق تعديل متزامن بين
        // إحصاءات الجداول.
        await using var readTx = await pg.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // Read-only mode is set on the snapshot transaction before any table is read.
        await ExecAsync(pg, readTx, "SET TRANSACTION READ ONLY", ct);
        var tables = await PostgresSchemaAsync(pg, readTx, ct);

        await using var tx = await sqlite.BeginTransactionAsync(ct);
        await EnsureSameVersionAsync(pg, readTx, sqlite, tx, ct);
        await EnsureSqliteColumnsAsync(sqlite, tx, tables, ct);
        if (await ScalarLongAsync(sqlite, tx, "SELECT COUNT(*) FROM tenants", ct) > 0)
            throw new InvalidOperationException("قاعدة الجهاز الهدف ليست فارغة.");
        // SQLite then checks foreign keys only at commit, so rows may reference parents that are
        // inserted later in the same transaction.
        await ExecAsync(sqlite, tx, "PRAGMA defer_foreign_keys = ON", ct);

        var totals = new Totals();
        var counts = new List<(string, long)>();
        foreach (var t in tables)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report("نسخ " + t.Name);
            var cols = string.Join(", ", t.Columns.Select(c => Q(c.Name)));
            await using var insert = sqlite.CreateCommand();
            insert.Transaction = tx;
            // One parameterised INSERT per table inserts a single row at a time; only the
            // parameter values change between rows.
            insert.CommandText = $"INSERT INTO {Q(t.Name)} ({cols}) VALUES ({string.Join(", ", t.Columns.Select((_, i) => "@p" + i.ToString(CultureInfo.InvariantCulture)))})";
            var parameters = new DbParameter[t.Columns.Count];
            for (var i = 0; i < parameters.Length; i++)
            {
                parameters[i] = insert.CreateParameter();
                parameters[i].ParameterName = "@p" + i.ToString(CultureInfo.InvariantCulture);
                insert.Parameters.Add(parameters[i]);
            }

            long n = 0;
            await using var read = pg.CreateCommand();
            read.Transaction = readTx;
            read.CommandText = "SELECT " + cols + " FROM " + Q(t.Name);
            await using var r = await read.ExecuteReaderAsync(ct);
            // raw is reused for every row; Track reads it before the next row overwrites it.
            var raw = new object[t.Columns.Count];
            while (await r.ReadAsync(ct))
            {
                for (var i = 0; i < parameters.Length; i++)
                {
                    raw[i] = r.GetValue(i);
                    parameters[i].Value = DataTransfer.ToSqlite(t.Columns[i].Type, raw[i]);
                }
                // Unlike the other direction, sums here come from the unconverted server values.
                totals.Track(t, raw);
                await insert.ExecuteNonQueryAsync(ct);
                n++;
            }
            counts.Add((t.Name, n));
        }

        progress?.Report("التحقق");
        // Only row counts are checked against the target; the sums are compared with the server
        // just below.
        await VerifyAsync(sqlite, tx, counts, totals, ct, sumsFromTarget: false);
        // The server sums are read within the same repeatable-read snapshot, so they describe
        // exactly the rows that were copied.
        var (srcDebit, srcCredit) = await SumsAsync(pg, readTx, ct);
        if (srcDebit != totals.Debit || srcCredit != totals.Credit)
            throw new InvalidOperationException("مجموعا المدين والدائن المنسوخان لا يطابقان الخادم؛ أُلغيت العملية.");
        await tx.CommitAsync(ct);
        await readTx.RollbackAsync(CancellationToken.None);
        return new TransferReport(counts, totals.Debit, totals.Credit);
    }

    /// <summary>
    /// COALESCE makes an empty journal_lines give 0 for both sums, so the single result row always
    /// converts to decimal.
    /// </summary>
    private static async Task<(decimal Debit, decimal Credit)> SumsAsync(DbConnection c, DbTransaction tx, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) FROM journal_lines";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        return (Convert.ToDecimal(r.GetValue(0), CultureInfo.InvariantCulture), Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture));
    }

    // تُطابق أعداد الصفوف في الهدف مع الأعداد المقروءة من المصدر.
    private static async Task VerifyAsync(DbConnection target, DbTransaction tx, List<(string Table, long Rows)> counts, Totals totals, CancellationToken ct, bool sumsFromTarget = true)
    {
        // Each target table is counted again inside the target transaction and compared with the
        // rows read from the source.
        foreach (var (table, rows) in counts)
        {
            var n = await ScalarLongAsync(target, tx, "SELECT COUNT(*) FROM " + Q(table), ct);
            if (n != rows)
                throw new InvalidOperationException($"عدد السجلات في {table} بعد النقل ({n}) لا يطابق المصدر ({rows}); أُلغيت العملية.");
        }
        // عند النسخ إلى الجهاز يقارن المستدعي المجاميع بما في الخادم نفسه.
        if (!sumsFromTarget) return;
        // Target sums must equal the values accumulated while copying.
        var (debit, credit) = await SumsAsync(target, tx, ct);
        if (debit != totals.Debit || credit != totals.Credit)
            throw new InvalidOperationException("مجموعا المدين والدائن بعد النقل لا يطابقان المصدر؛ أُلغيت العملية.");
        // After the sums match, total debit must also equal total credit, otherwise the copied
        // journal is rejected.
        if (debit != credit) throw new InvalidOperationException("القيود المنقولة غير متوازنة؛ أُلغيت العملية.");
    }
}
