/*
 * Imports products, customers or suppliers from a spreadsheet that has already been read into rows
 * of strings, in two steps. PreviewAsync finds the header row and maps recognised Arabic or
 * English headings to field keys. It then checks each data row against the current catalog or
 * party list and labels it Create, Update, Skip or Error, without saving anything. ImportAsync
 * takes that preview and, inside one unit-of-work transaction, re-reads the current records and
 * saves only the Create and Update rows through CatalogService or PartyService, generating codes
 * for rows that have none. WriteTemplate builds a starter workbook from the same column
 * definitions, and the shared helpers parse numbers, flags, types, units, taxes and barcodes the
 * same way in both steps.
 */
using System.Globalization;
using System.Text;

using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Application.Setup;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.Operations;

public sealed class ImportService
{
    private readonly CatalogService catalog;
    private readonly PartyService parties;
    private readonly IUnitOfWork uow;
    private readonly ICurrentUser current;

    public ImportService(CatalogService catalog, PartyService parties, IUnitOfWork uow, ICurrentUser current)
    {
        this.catalog = catalog;
        this.parties = parties;
        this.uow = uow;
        this.current = current;
    }

    // ── Templates ──

    private static readonly ImportColumn[] ProductColumns =
    [
        new("code", "رمز الصنف", false, "P00100", "الرمز", "الكود", "كود الصنف", "رقم الصنف", "code", "sku", "item code"),
        new("name", "اسم الصنف", true, "مياه معدنية 330 مل", "الاسم", "الاسم العربي", "اسم الصنف بالعربي", "name", "name ar", "item name"),
        new("nameEn", "الاسم الإنجليزي", false, "Mineral Water 330ml", "اسم الصنف بالانجليزي", "name en", "english name"),
        new("barcode", "الباركود", false, "6281234567890", "باركود", "barcode", "barcodes"),
        new("price", "سعر البيع", true, "1.50", "السعر", "سعر التجزئة", "price", "sale price"),
        new("wholesale", "سعر الجملة", false, "1.25", "wholesale", "wholesale price"),
        new("includesTax", "السعر شامل الضريبة", false, "نعم", "شامل الضريبة", "includes tax", "tax inclusive"),
        new("tax", "الضريبة", false, "15", "نسبة الضريبة", "vat", "tax"),
        new("category", "التصنيف", false, "مشروبات", "الفئة", "المجموعة", "category"),
        new("unit", "الوحدة", false, "حبة", "unit"),
        new("type", "النوع", false, "مخزني", "نوع الصنف", "type"),
        new("reorder", "حد إعادة الطلب", false, "24", "حد الطلب", "reorder", "reorder level"),
        new("description", "الوصف", false, "", "ملاحظات", "description"),
    ];

    /// <summary>
    /// Each column gives, in order, its field key, the template header, whether it is required, a
    /// template example value, and any further aliases accepted as headings; the party columns are
    /// shared by the customer and supplier lists below.
    /// </summary>
    private static readonly ImportColumn[] PartyCommon =
    [
        new("name", "الاسم", true, "مؤسسة النور التجارية", "اسم العميل", "اسم المورد", "الاسم العربي", "name"),
        new("nameEn", "الاسم الإنجليزي", false, "", "name en", "english name"),
        new("vat", "الرقم الضريبي", false, "300000000000003", "رقم ضريبي", "vat", "vat number"),
        new("cr", "السجل التجاري", false, "", "رقم السجل التجاري", "cr", "commercial registration"),
        new("phone", "الجوال", false, "0500000000", "الهاتف", "رقم الجوال", "phone", "mobile"),
        new("email", "البريد الإلكتروني", false, "", "البريد", "الايميل", "email"),
        new("city", "المدينة", false, "تبوك", "city"),
        new("district", "الحي", false, "", "district"),
        new("street", "الشارع", false, "", "اسم الشارع", "street"),
        new("building", "رقم المبنى", false, "", "building"),
        new("postal", "الرمز البريدي", false, "", "postal code", "zip"),
        new("additional", "الرقم الإضافي", false, "", "additional number"),
        new("terms", "مدة السداد (أيام)", false, "30", "مدة السداد", "أيام السداد", "payment terms"),
        new("notes", "ملاحظات", false, "", "notes"),
    ];

    /// <summary>
    /// The template column order is the kind's own code column, then the shared party columns, then
    /// (for customers only) the credit limit; suppliers have no credit column.
    /// </summary>
    private static readonly ImportColumn[] CustomerColumns = [new("code", "رمز العميل", false, "C0100", "الرمز", "الكود", "رقم العميل", "code"), .. PartyCommon, new("credit", "حد الائتمان", false, "5000", "الحد الائتماني", "credit limit")];
    private static readonly ImportColumn[] SupplierColumns = [new("code", "رمز المورد", false, "S0100", "الرمز", "الكود", "رقم المورد", "code"), .. PartyCommon];

    /// <summary>
    /// Any kind other than Products or Customers is treated as suppliers.
    /// </summary>
    public static IReadOnlyList<ImportColumn> Columns(ImportKind kind) => kind switch
    {
        ImportKind.Products => ProductColumns,
        ImportKind.Customers => CustomerColumns,
        _ => SupplierColumns,
    };

    /// <summary>Excel template with example rows — users start from this exact format.</summary>
    public static void WriteTemplate(ImportKind kind, Stream output)
    {
        IReadOnlyList<ImportColumn> cols = Columns(kind);
        // Examples that parse as numbers become decimal cells, except identifier-like keys such as
        // code, barcode, VAT, phone, CR and postal, which stay strings so values like "0500000000"
        // are passed through with their leading zero.
        object[] example = cols.Select(c =>
            decimal.TryParse(c.Example, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n)
            && c.Key is not ("code" or "barcode" or "vat" or "phone" or "cr" or "postal") ? (object)n : c.Example).ToArray();

        // Required headers get a " *" suffix; FindHeader still recognises them because HeaderKey
        // keeps only letters and digits, so the asterisk and spaces drop out. Name, description
        // and notes columns are made widest.
        Common.Spreadsheet.WriteXlsx(output, kind == ImportKind.Products ? "الأصناف" : kind == ImportKind.Customers ? "العملاء" : "الموردون",
            cols.Select(c => c.Required ? c.Header + " *" : c.Header).ToList(),
            [example],
            cols.Select(c => c.Key is "name" or "description" or "notes" ? 32.0 : (c.Key == "nameEn" ? 26.0 : 16.0)).ToList());
    }

    // ── Preview ──

    /// <summary>
    /// Reads the sheet and shows what would happen per row — nothing is saved.
    /// Column headers are matched in Arabic and English, ignoring order and extra columns;
    /// the header row is found automatically (the first rows may hold the company title).
    /// </summary>
    public async Task<ImportPreview> PreviewAsync(ImportKind kind, IReadOnlyList<string[]> table, bool updateExisting, CancellationToken ct = default)
    {
        // The permission check runs before the table is inspected, so an unauthorised caller
        // learns nothing about the file.
        current.Demand(kind == ImportKind.Products ? "products.manage" : "parties.manage");

        if (table.Count == 0)
            throw new ValidationException("import.empty", "الملف فارغ.");

        IReadOnlyList<ImportColumn> cols = Columns(kind);
        (int headerRow, Dictionary<string, int> map, List<string> ignored) = FindHeader(table, cols);

        // A required column is missing when no heading in the chosen header row maps to its key;
        // the message lists the template headers so the user can match the downloaded template.
        List<string> missing = cols.Where(c => c.Required && !map.ContainsKey(c.Key)).Select(c => c.Header).ToList();
        if (missing.Count > 0)
            throw new ValidationException("import.columns", "لم يتم العثور على الأعمدة الإلزامية: " + string.Join("، ", missing) + ".\nاستخدم «تنزيل النموذج» لمعرفة أسماء الأعمدة.");

        // Raw rows keyed by field.
        var raw = new List<(int Excel, Dictionary<string, string> V)>();
        // Data starts just below the header. Excel is the 1-based spreadsheet row, so with the
        // header at index 2 the first data row is index 3 and is reported as row 4.
        for (int i = headerRow + 1; i < table.Count; i++)
        {
            // Every mapped key gets a value; a row shorter than the header yields "" for the
            // missing cells, so later lookups find the key with an empty string.
            Dictionary<string, string> v = map.ToDictionary(m => m.Key, m => m.Value < table[i].Length ? table[i][m.Value].Trim() : "");
            // Wholly blank rows are dropped but the numbering of later rows is kept, so messages
            // still point at the real spreadsheet row.
            if (v.Values.All(string.IsNullOrWhiteSpace)) continue;       // blank line
            raw.Add((i + 1, v));
        }
        if (raw.Count == 0)
            throw new ValidationException("import.no_rows", "لا توجد بيانات تحت صف العناوين.");
        // The limit is counted after blank rows are removed.
        if (raw.Count > 20000)
            throw new ValidationException("import.too_many", "الحد الأقصى 20,000 سطر في الملف الواحد.");

        var rows = kind == ImportKind.Products
            ? await PreviewProductsAsync(raw, updateExisting, ct)
            : await PreviewPartiesAsync(kind == ImportKind.Customers ? PartyKind.Customer : PartyKind.Supplier, raw, updateExisting, ct);

        // Recognised columns are listed in template order; ignored holds the headings in the
        // header row that matched no column or repeated one already matched.
        return new ImportPreview(kind, updateExisting, rows,
            RecognizedColumns: cols.Where(c => map.ContainsKey(c.Key)).Select(c => c.Header).ToList(), ignored);
    }

    /// <summary>Finds the header row and maps every recognised column to its index — extra columns are ignored later.</summary>
    private static (int header, Dictionary<string, int> map, List<string> ignored) FindHeader(IReadOnlyList<string[]> table, IReadOnlyList<ImportColumn> cols)
    {
        // Every header and alias is reduced with HeaderKey; if two columns share a reduced form,
        // TryAdd keeps the first column's claim.
        var known = new Dictionary<string, string>();
        foreach (ImportColumn c in cols)
            foreach (string a in c.Aliases.Prepend(c.Header))
                known.TryAdd(HeaderKey(a), c.Key);

        (int header, Dictionary<string, int> map, List<string> ignored) best = (0, [], []);
        // Only the first ten rows are searched, which allows a few title lines above the real
        // headings.
        for (int r = 0; r < Math.Min(10, table.Count); r++)
        {
            var map = new Dictionary<string, int>();
            var found = new List<string>();
            for (int i = 0; i < table[r].Length; i++)
            {
                string h = table[r][i];
                if (string.IsNullOrWhiteSpace(h)) continue;
                // If the same field appears twice, the leftmost column wins and the later one goes
                // into the ignored list.
                if (known.TryGetValue(HeaderKey(h), out string? key) && !map.ContainsKey(key))
                    map[key] = i;
                else
                    found.Add(h.Trim());
            }
            // The strict comparison means that on a tie the earlier row is kept as the best
            // candidate.
            if (map.Count > best.map.Count) best = (r, map, found);
            // The first row that contains every required column is accepted immediately, even if a
            // later row would match more optional columns.
            if (cols.Where(x => x.Required).All(x => map.ContainsKey(x.Key))) return (r, map, found);
        }
        // With no row holding all required columns, the row with the most matches is returned; if
        // nothing matched at all this is row 0 with an empty map, and PreviewAsync then reports
        // the missing columns.
        return best;
    }

    /// <summary>
    /// Headings are compared on letters and digits only, after Normalize; for example "Item Code"
    /// and the alias "item code" both become "itemcode".
    /// </summary>
    private static string HeaderKey(string s)
    {
        var sb = new StringBuilder();
        string t = Normalize(s);
        foreach (char ch in t)
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>
    /// Lower-cases and folds Arabic letter variants (hamza forms of alef to bare alef, taa marbuta
    /// to haa, alef maqsura to yaa), so spelling variants of the same word compare equal.
    /// </summary>
    private static string Normalize(string s) => s.Trim().ToLowerInvariant()
        .Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ة', 'ه').Replace('ى', 'ي');

    private async Task<List<ImportRow>> PreviewProductsAsync(List<(int Excel, Dictionary<string, string> V)> raw, bool updateExisting, CancellationToken ct)
    {
        // Existing products are loaded once and indexed by code, ignoring case, and by barcode; a
        // barcode shared by several products maps to the first one's code.
        IReadOnlyList<ProductView> existing = await catalog.ListProductsAsync(true, ct);
        var byCode = existing.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
        var barcodeOwner = existing.SelectMany(p => p.Barcodes.Select(b => (b, p.Code))).GroupBy(x => x.b).ToDictionary(g => g.Key, g => g.First().Code);

        IReadOnlyList<LookupItem> units = await catalog.ListUnitsAsync(ct);
        IReadOnlyList<TaxCodeView> taxes = await catalog.ListTaxCodesAsync(ct);

        // These sets span the whole file, so only the second and later rows carrying a repeated
        // code or barcode are flagged, not the first.
        var codesInFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var barcodesInFile = new Dictionary<string, int>();   // barcode → first excel row
        var rows = new List<ImportRow>();

        foreach ((int excel, Dictionary<string, string>? v) in raw)
        {
            string name = v.GetValueOrDefault("name", "");
            string code = v.GetValueOrDefault("code", "");
            List<string> issues = [];

            // Products are matched to existing records by code only; a row without a code is
            // always a new product.
            ProductView? existingRow = code.Length > 0 && byCode.TryGetValue(code, out ProductView? found) ? found : null;

            // ── required / shape
            if (name.Length == 0 && existingRow is null) issues.Add("الاسم مطلوب");
            // The name is optional when the code matches an existing product, because the save
            // step then keeps the stored name.
            if (name.Length > 200) issues.Add("الاسم أطول من 200 حرف");
            if (code.Length > 0 && !codesInFile.Add(code)) issues.Add("الرمز مكرر في الملف");
            if (code.Length > 40) issues.Add("الرمز أطول من 40 حرفاً");

            // A blank price is accepted only for an existing product; a non-blank price must parse
            // through TryNumber and must not be negative.
            string priceCell = v.GetValueOrDefault("price", "");
            if (priceCell.Length == 0)
            {
                if (existingRow is null) issues.Add("سعر البيع مطلوب");
            }
            else if (!TryNumber(priceCell, out decimal priceValue) || priceValue < 0)
                issues.Add($"سعر البيع غير صالح «{priceCell}»");
            // Wholesale price and reorder level are optional, but when present they must be
            // non-negative numbers.
            foreach ((string colKey, string label) in new[] { ("wholesale", "سعر الجملة"), ("reorder", "حد إعادة الطلب") })
                if (v.TryGetValue(colKey, out string? n) && n.Length > 0 && (!TryNumber(n, out decimal vv) || vv < 0))
                    issues.Add($"{label} غير صالح «{n}»");

            if (v.TryGetValue("includesTax", out string? inc) && inc.Length > 0 && ParseBool(inc) is null)
                issues.Add("«شامل الضريبة» يجب أن يكون نعم أو لا");
            // Unknown units are listed with every available unit name so the user can correct the
            // cell.
            if (v.TryGetValue("unit", out string? u) && u.Length > 0 && FindUnit(units, u) is null)
                issues.Add($"الوحدة «{u}» غير موجودة (المتاح: {string.Join("، ", units.Select(x => x.Name))})");
            if (v.TryGetValue("tax", out string? tx) && tx.Length > 0 && FindTax(taxes, tx) is null)
                issues.Add($"الضريبة «{tx}» غير معروفة (استخدم 15 أو 0 أو معفى)");
            // ParseType maps a blank cell to Stock, so a missing type never fails here. The check
            // against an existing product's type runs only when the cell is non-blank.
            ProductType? type = ParseType(v.GetValueOrDefault("type", ""));
            if (type is null) issues.Add("النوع يجب أن يكون «مخزني» أو «خدمة»");
            else if (existingRow is not null && v.GetValueOrDefault("type", "").Length > 0 && existingRow.Type != type)
                issues.Add("لا يمكن تغيير نوع صنف موجود");

            // Each barcode is checked twice: against earlier rows of this file, naming the first
            // row that used it, and against stored products. A stored barcode is fine only when it
            // already belongs to this row's own code, so re-importing a product with its barcodes
            // is accepted.
            foreach (string bc in SplitBarcodes(v.GetValueOrDefault("barcode", "")))
            {
                if (barcodesInFile.TryGetValue(bc, out int first)) issues.Add($"الباركود {bc} مكرر في الملف (السطر {first})");
                else barcodesInFile[bc] = excel;
                if (barcodeOwner.TryGetValue(bc, out string? owner) && !string.Equals(owner, code, StringComparison.OrdinalIgnoreCase))
                    issues.Add($"الباركود {bc} مستخدم للصنف {owner}");
            }

            // Any issue makes the row an Error; otherwise a matched row becomes Update or Skip
            // depending on updateExisting, and an unmatched row becomes Create.
            ImportAction action = issues.Count > 0 ? ImportAction.Error : existingRow is null ? ImportAction.Create : (updateExisting ? ImportAction.Update : ImportAction.Skip);
            // The displayed name falls back to the stored Arabic name when the cell is blank, so
            // update rows still show a readable label.
            rows.Add(new ImportRow(excel, code, name.Length > 0 ? name : existingRow?.NameAr ?? "", action,
                issues.Count > 0 ? string.Join("؛ ", issues) : null, v));
        }
        return rows;
    }

    private async Task<List<ImportRow>> PreviewPartiesAsync(PartyKind kind, List<(int Excel, Dictionary<string, string> V)> raw, bool updateExisting, CancellationToken ct)
    {
        IReadOnlyList<PartyView> existing = await parties.ListAsync(kind, true, ct);
        var byCode = existing.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
        // For name matching, parties are grouped by normalised Arabic name, and the first party in
        // each group stands for that name.
        var byName = existing.GroupBy(p => Normalize(p.NameAr)).ToDictionary(g => g.Key, g => g.First());

        var codesInFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var namesInFile = new HashSet<string>();
        var rows = new List<ImportRow>();

        foreach ((int excel, Dictionary<string, string>? v) in raw)
        {
            string name = v.GetValueOrDefault("name", "");
            string code = v.GetValueOrDefault("code", "");
            List<string> issues = [];

            // A party is matched by code when a code is given, otherwise by normalised name; a row
            // with a code that is not in the list does not fall back to name matching.
            PartyView? existingRow = code.Length > 0 ? byCode.GetValueOrDefault(code) : name.Length > 0 ? byName.GetValueOrDefault(Normalize(name)) : null;

            if (name.Length == 0 && existingRow is null) issues.Add("الاسم مطلوب");
            if (code.Length > 0 && !codesInFile.Add(code)) issues.Add("الرمز مكرر في الملف");
            // Duplicate names are flagged only for rows without a code, since those are the rows
            // matched or created by name.
            if (code.Length == 0 && name.Length > 0 && !namesInFile.Add(Normalize(name))) issues.Add("الاسم مكرر في الملف بلا رمز");

            // VAT and CR cells are reduced to their digits before validation, so spaces or dashes
            // inside them don't fail the check.
            if (v.TryGetValue("vat", out string? vat) && vat.Length > 0 && !SaudiIdentifiers.IsValidVatNumber(Digits(vat)))
                issues.Add($"الرقم الضريبي غير صالح «{vat}» (15 رقماً يبدأ وينتهي بـ 3)");
            if (v.TryGetValue("cr", out string? cr) && cr.Length > 0 && !SaudiIdentifiers.IsValidCommercialRegistration(Digits(cr)))
                issues.Add($"السجل التجاري غير صالح «{cr}» (10 أرقام)");
            // Payment terms must be a whole number from 0 to 3650; for example "30.5" and "-1" are
            // rejected.
            if (v.TryGetValue("terms", out string? t) && t.Length > 0 && (!TryNumber(t, out decimal tt) || tt < 0 || tt != Math.Floor(tt) || tt > 3650))
                issues.Add($"مدة السداد غير صالحة «{t}»");
            if (v.TryGetValue("credit", out string? cr2) && cr2.Length > 0 && (!TryNumber(cr2, out decimal cl) || cl < 0))
                issues.Add($"حد الائتمان غير صالح «{cr2}»");
            // The email check only requires an '@' somewhere in the text.
            if (v.TryGetValue("email", out string? em) && em.Length > 0 && !em.Contains('@'))
                issues.Add($"البريد غير صالح «{em}»");

            ImportAction action = issues.Count > 0 ? ImportAction.Error : existingRow is null ? ImportAction.Create : (updateExisting ? ImportAction.Update : ImportAction.Skip);
            // A row matched by name carries the existing party's code, so the save step can find
            // the same party by code.
            rows.Add(new ImportRow(excel, existingRow?.Code ?? code, name.Length > 0 ? name : existingRow?.NameAr ?? "", action,
                issues.Count > 0 ? string.Join("؛ ", issues) : null, v));
        }
        return rows;
    }

    // ── Execute ──

    /// <summary>Saves the previewed creates/updates in one transaction.</summary>
    public async Task<ImportResult> ImportAsync(ImportPreview preview, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        current.Demand(preview.Kind == ImportKind.Products ? "products.manage" : "parties.manage");
        // Creates and Updates are counts on the preview; a preview with only Skip and Error rows
        // is refused before any transaction starts.
        if (preview.Creates + preview.Updates == 0)
            throw new ValidationException("import.nothing", "لا توجد أسطر صالحة للحفظ.");

        // The whole save runs as one unit of work, and ImportCoreAsync receives the token c passed
        // by ExecuteInTransactionAsync.
        return await uow.ExecuteInTransactionAsync(c => ImportCoreAsync(preview, progress, c), ct);
    }

    private async Task<ImportResult> ImportCoreAsync(ImportPreview preview, IProgress<int>? progress, CancellationToken ct)
    {
        var errors = new List<string>();
        // Skip and Error rows from the preview are reported together as skipped; they are never
        // sent to the services.
        int created = 0, updated = 0, processed = 0, skipped = preview.Skips + preview.Errors;

        if (preview.Kind == ImportKind.Products)
        {
            // Products, units, taxes and categories are read again at save time, so matching uses
            // the data as it stands inside the transaction.
            IReadOnlyList<ProductView> products = await catalog.ListProductsAsync(true, ct);
            Dictionary<string, ProductView> byCode = products.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<LookupItem> units = await catalog.ListUnitsAsync(ct);
            IReadOnlyList<TaxCodeView> taxes = await catalog.ListTaxCodesAsync(ct);
            IReadOnlyList<LookupItem> categories = await catalog.ListCategoriesAsync(ct);
            // Categories are keyed by normalised name so a cell differing only in case or letter
            // variants reuses the same category.
            Dictionary<string, Guid> catIds = categories.ToDictionary(c => Normalize(c.Name), c => c.Id);
            // New rows without a tax cell use the first Standard tax code, or failing that the
            // first code of any kind; the import stops if no tax codes or no units exist.
            TaxCodeView fallbackTax = taxes.FirstOrDefault(t => t.Category == TaxCategory.Standard) ?? taxes.FirstOrDefault() ?? throw new ValidationException("import.tax", "لا توجد رموز ضريبة معرفة.");
            LookupItem fallbackUnit = units.FirstOrDefault() ?? throw new ValidationException("import.unit", "لا توجد وحدات معرفة.");
            // Every code already stored or written anywhere in the file, Error and Skip rows
            // included, is reserved before generation starts, so a generated code never takes one
            // the file names.
            var codesInUse = new HashSet<string>(byCode.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (ImportRow r in preview.Rows) if (r.Code.Length > 0) codesInUse.Add(r.Code);
            int nextCode = 1;

            foreach (ImportRow r in preview.Rows.Where(r => r.Action is ImportAction.Create or ImportAction.Update))
            {
                ct.ThrowIfCancellationRequested();
                IReadOnlyDictionary<string, string> v = r.Values;
                ProductView? existing = r.Code.Length > 0 ? byCode.GetValueOrDefault(r.Code) : null;
                string code = r.Code;
                // Generated codes count upward from P00001, skipping reserved ones; with P00001
                // and P00002 taken, the first code-less row gets P00003.
                if (code.Length == 0) { do { code = $"P{nextCode++:D5}"; } while (codesInUse.Contains(code)); codesInUse.Add(code); }
                try
                {
                    // A missing cell leaves the existing value unchanged; a new row falls back to a sensible default.
                    Guid? categoryId = existing?.CategoryId;
                    string? cat = Str(v, "category");
                    if (cat is not null)
                    {
                        // A category name not yet known is created on the spot and cached, so
                        // later rows naming it reuse the new id.
                        if (!catIds.TryGetValue(Normalize(cat), out Guid cid))
                        {
                            cid = await catalog.AddCategoryAsync(cat, ct);
                            catIds[Normalize(cat)] = cid;
                        }
                        categoryId = cid;
                    }
                    // The null-forgiving lookups depend on the preview, which marked rows with
                    // unknown units or taxes as Error so they never reach this loop. An absent
                    // cell keeps the stored id, or the fallback for a new row.
                    Guid unitId = Str(v, "unit") is { } us ? FindUnit(units, us)!.Id : existing?.UnitId ?? fallbackUnit.Id;
                    Guid taxId = Str(v, "tax") is { } ts ? FindTax(taxes, ts)!.Id : existing?.TaxCodeId ?? fallbackTax.Id;

                    string? barcodeCell = Str(v, "barcode");
                    // A present barcode cell replaces the product's whole barcode list; a blank
                    // cell keeps the stored list.
                    List<string> barcodes = barcodeCell is null ? existing?.Barcodes.ToList() ?? [] : SplitBarcodes(barcodeCell);

                    // For new rows, the preview guaranteed a name and a valid price, so the
                    // existing! fallbacks are reached only for matched products. A stored
                    // product's type always wins over the cell. Price-includes-tax defaults to
                    // true for new rows.
                    var input = new ProductInput(
                        code,
                        Str(v, "name") ?? existing!.NameAr,
                        Str(v, "nameEn") ?? existing?.NameEn,
                        existing?.Type ?? ParseType(v.GetValueOrDefault("type", ""))!.Value,
                        categoryId,
                        unitId,
                        Num(v, "price") ?? existing!.SalePrice,
                        Num(v, "wholesale") ?? existing?.WholesalePrice,
                        Str(v, "includesTax") is { } inc ? ParseBool(inc)!.Value : existing?.PriceIncludesTax ?? true,
                        taxId,
                        Num(v, "reorder") ?? existing?.ReorderLevel,
                        Str(v, "description") ?? existing?.Description,
                        barcodes);

                    // A null id asks the catalog service to create the product; a non-null id
                    // updates the matched one.
                    await catalog.SaveProductAsync(existing?.Id, input, ct);
                    if (existing is null) created++; else updated++;
                }
                catch (Exception ex) when (ex is AppException or Domain.Common.DomainException)
                {
                    // A service or domain failure on any row becomes one validation error naming
                    // the spreadsheet row and its name. The exception leaves the loop, so no later
                    // rows are attempted.
                    throw new ValidationException("import.row", $"السطر {r.RowNumber} ({r.Name}): {ex.Message}\nلم يُحفظ أي سطر — صحّح الملف وأعد المحاولة.");
                }
                // Progress reports the count of rows saved so far, not a percentage.
                progress?.Report(++processed);
            }
        }
        else
        {
            PartyKind kind = preview.Kind == ImportKind.Customers ? PartyKind.Customer : PartyKind.Supplier;
            IReadOnlyList<PartyView> partyList = await parties.ListAsync(kind, true, ct);
            Dictionary<string, PartyView> byCode = partyList.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, PartyView> byName = partyList.GroupBy(p => Normalize(p.NameAr)).ToDictionary(g => g.Key, g => g.First());
            var codesInUse = new HashSet<string>(byCode.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (ImportRow r in preview.Rows) if (r.Code.Length > 0) codesInUse.Add(r.Code);
            string prefix = kind == PartyKind.Customer ? "C" : "S";
            int nextCode = 1;

            foreach (ImportRow r in preview.Rows.Where(r => r.Action is ImportAction.Create or ImportAction.Update))
            {
                ct.ThrowIfCancellationRequested();
                IReadOnlyDictionary<string, string> v = r.Values;
                // This uses the same lookup as the preview: by code when present, otherwise by
                // normalised name; name-matched rows already carry the existing code from the
                // preview.
                PartyView? existing = r.Code.Length > 0 ? byCode.GetValueOrDefault(r.Code) : byName.GetValueOrDefault(Normalize(r.Name));
                string code = existing?.Code ?? r.Code;
                // Party codes use a C or S prefix and four digits, for example C0001, skipping
                // codes already reserved.
                if (code.Length == 0) { do { code = $"{prefix}{nextCode++:D4}"; } while (codesInUse.Contains(code)); codesInUse.Add(code); }
                try
                {
                    // Each address part falls back to the stored value on its own, so a file with
                    // only a city column keeps the rest of an existing address.
                    var address = new AddressInput(
                        Str(v, "building") ?? existing?.Address?.BuildingNumber,
                        Str(v, "street") ?? existing?.Address?.StreetName,
                        Str(v, "district") ?? existing?.Address?.District,
                        Str(v, "city") ?? existing?.Address?.City,
                        Str(v, "postal") ?? existing?.Address?.PostalCode,
                        Str(v, "additional") ?? existing?.Address?.AdditionalNumber);

                    // Terms were checked in the preview to be whole numbers, so the int cast loses
                    // nothing. A blank cell keeps the stored days or uses 0 for a new party.
                    // Credit limit is sent only for customers.
                    var input = new PartyInput(
                        code,
                        Str(v, "name") ?? existing!.NameAr,
                        Str(v, "nameEn") ?? existing?.NameEn,
                        Str(v, "vat") is { } vat ? Digits(vat) : existing?.VatNumber,
                        Str(v, "cr") is { } cr2 ? Digits(cr2) : existing?.CommercialRegistration,
                        Str(v, "phone") ?? existing?.Phone,
                        Str(v, "email") ?? existing?.Email,
                        address,
                        (int)(Num(v, "terms") ?? existing?.PaymentTermsDays ?? 0),
                        Str(v, "notes") ?? existing?.Notes,
                        kind == PartyKind.Customer ? (Num(v, "credit") ?? existing?.CreditLimit) : null);

                    await parties.SaveAsync(kind, existing?.Id, input, ct);
                    if (existing is null) created++; else updated++;
                }
                catch (Exception ex) when (ex is AppException or Domain.Common.DomainException)
                {
                    throw new ValidationException("import.row", $"السطر {r.RowNumber} ({r.Name}): {ex.Message}\nلم يُحفظ أي سطر — صحّح الملف وأعد المحاولة.");
                }
                progress?.Report(++processed);
            }
        }

        return new ImportResult(created, updated, skipped, errors);
    }

    // ── Shared helpers ──

    private static string? Str(IReadOnlyDictionary<string, string> v, string key)
        => v.TryGetValue(key, out string? s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>
    /// Str treats a missing or whitespace-only cell as absent (null), so a blank cell can't clear a
    /// stored field. Num also returns null for text that TryNumber rejects.
    /// </summary>
    private static decimal? Num(IReadOnlyDictionary<string, string> v, string key)
        => Str(v, key) is { } s && TryNumber(s, out decimal d) ? d : null;

    /// <summary>Accepts Arabic-Indic digits and thousands separators (12,500.50 / ١٢٫٥٠٠).</summary>
    public static bool TryNumber(string text, out decimal value)
    {
        // Arabic-Indic and Extended Arabic-Indic digits become ASCII, the Arabic decimal separator
        // becomes '.', spaces and group separators are dropped, and '%' and the letters ر and س
        // are skipped. For example "12,500.50" becomes "12500.50" and "15%" becomes "15"; any
        // other character fails at once.
        var sb = new StringBuilder();
        foreach (char c in text.Trim())
        {
            if (c is >= '٠' and <= '٩') sb.Append((char)('0' + (c - '٠')));
            else if (c is >= '۰' and <= '۹') sb.Append((char)('0' + (c - '۰')));
            else if (c is '٫') sb.Append('.');
            else if (c is ' ' or ',' or '\u00A0' or '٬') continue;
            else if (char.IsAsciiDigit(c) || c is '-' or '.') sb.Append(c);
            else if (c is '%' or 'ر' or 'س') continue;
            else { value = 0; return false; }
        }
        return decimal.TryParse(sb.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Keeps only ASCII and Arabic-Indic digits, converting the latter; for example "300-000"
    /// becomes "300000".
    /// </summary>
    private static string Digits(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            if (c is >= '٠' and <= '٩') sb.Append((char)('0' + (c - '٠')));
            else if (char.IsAsciiDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The text is normalised first, so a spelling with a hamza on the alef folds to "خطا" and
    /// still matches; anything unrecognised returns null, which the preview reports.
    /// </summary>
    private static bool? ParseBool(string s) => Normalize(s) switch
    {
        "نعم" or "yes" or "true" or "شامل" or "صح" or "1" or "y" or "ن" or "✓" => true,
        "خطا" or "لا" or "no" or "false" or "غير شامل" or "0" or "n" => false,
        _ => null,
    };

    /// <summary>
    /// A blank value counts as Stock, which lets a new product omit the type column.
    /// </summary>
    private static ProductType? ParseType(string s) => Normalize(s) switch
    {
        "مخزني" or "مخزون" or "stock" or "صنف" or "سلعه" or "item" or "product" or "" => ProductType.Stock,
        "خدمه" or "خدمي" or "service" => ProductType.Service,
        _ => null,
    };

    /// <summary>
    /// A unit matches on its normalised name or its normalised code.
    /// </summary>
    private static LookupItem? FindUnit(IReadOnlyList<LookupItem> units, string text)
    {
        string n = Normalize(text);
        return units.FirstOrDefault(u => Normalize(u.Name) == n || Normalize(u.Code) == n);
    }

    /// <summary>
    /// The lookup goes through three cases in turn: named categories (exempt, zero, out of scope),
    /// then a numeric rate, then a tax code's code or Arabic name. For example "معفى" normalises to
    /// "معفي" and picks the first Exempt code.
    /// </summary>
    private static TaxCodeView? FindTax(IReadOnlyList<TaxCodeView> taxes, string text)
    {
        string n = Normalize(text).Replace("%", "").Trim();
        TaxCategory? category = n switch
        {
            "معفي" or "معفاه" or "exempt" => TaxCategory.Exempt,
            "صفري" or "zero" or "صفر" => TaxCategory.ZeroRated,
            "خارج النطاق" or "out of scope" => TaxCategory.OutOfScope,
            _ => null,
        };
        if (category is not null) return taxes.FirstOrDefault(t => t.Category == category);

        if (TryNumber(n, out decimal rate))
        {
            // Fractions between 0 and 1 are read as rates, so "0.15" and "15%" both look for a
            // Standard code at 15 percent.
            if (rate > 0 && rate < 1) rate *= 100;
            // A rate of zero selects the first Zero-rated code rather than looking for a Standard
            // code at 0.
            return rate == 0
                ? taxes.FirstOrDefault(t => t.Category == TaxCategory.ZeroRated)
                : taxes.FirstOrDefault(t => t.Category == TaxCategory.Standard && t.RatePercent == rate);
        }
        // Text that is neither a category word nor a number is compared with each code and Arabic
        // name after normalisation.
        return taxes.FirstOrDefault(t => Normalize(t.Code) == n || Normalize(t.NameAr) == n);
    }

    /// <summary>
    /// A cell may hold several barcodes separated by commas, semicolons (Latin or Arabic), pipes,
    /// slashes or newlines. Duplicates within one cell are removed so they aren't reported as file
    /// duplicates.
    /// </summary>
    private static List<string> SplitBarcodes(string text)
        => text.Split(new[] { ',', '،', ';', '؛', '|', '/', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Digitize).Where(b => b.Length > 0).Distinct().ToList();

    /// <summary>
    /// Only Arabic-Indic digits are converted; every other character is kept as is.
    /// </summary>
    private static string Digitize(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s) sb.Append(c is >= '٠' and <= '٩' ? (char)('0' + (c - '٠')) : c);
        return sb.ToString().Trim();
    }
}
