/*
 * Packs an exported database, its key hex and a JSON manifest into a zip, then encrypts that zip
 * in authenticated AES-GCM frames under a key derived from a recovery key; restore reverses the
 * steps. Create hashes the DB, builds the zip in a temporary file, streams it through Encrypt into
 * a second temporary file and only then moves it onto the output path. Extract runs Decrypt into a
 * temporary zip, pulls out the three entries and re-checks the DB hash and size against the
 * manifest. Encrypt and Decrypt share the 45-byte header layout, the nonce and associated-data
 * builders and the frame size, so any change to one must be mirrored in the other.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ralrotix.Application.Backup;

/// <summary>
/// Manifest stored as manifest.json inside the zip; Create fills DbSha256 and DbSize itself, and
/// Extract rejects any Format other than the archive Version.
/// </summary>
public sealed record BackupManifest
{
    [System.Text.Json.Serialization.JsonPropertyName("format")]
    public int Format { get; init; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("product")]
    public string Product { get; init; } = "";
    /// <summary>
    /// Derived, not read from JSON: an empty Product, for example from a manifest without a
    /// "product" field, falls back to "accounting".
    /// </summary>
    public string ProductCode => string.IsNullOrEmpty(Product) ? "accounting" : Product;
    [System.Text.Json.Serialization.JsonPropertyName("app_version")]
    public string AppVersion { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("device")]
    public string Device { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("tenant")]
    public string Tenant { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("kind")]
    public string Kind { get; init; } = "manual";
    [System.Text.Json.Serialization.JsonPropertyName("db_sha256")]
    public string DbSha256 { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("db_size")]
    public long DbSize { get; init; }
}

/// <summary>
/// Every failure in this file surfaces as this type, with the fixed "backup.invalid" value passed
/// to the base and the Arabic text as the message.
/// </summary>
public sealed class BackupException(string message) : Common.AppException("backup.invalid", message);

/// <summary>
/// Encrypted backup archive: `MEGALBAK` magic ‖ version ‖ keyId(8) ‖
/// salt(16) ‖ iterations(4) ‖ noncePrefix(8) ‖ framed chunks. Each chunk is
/// (final flag ‖ length ‖ ciphertext ‖ 16-byte tag); the GCM nonce is
/// noncePrefix ‖ index, bound to the header and the final flag.
/// </summary>
public static class BackupArchive
{
    private static readonly byte[] Magic = "MEGALBAK"u8.ToArray();
    private const byte Version = 1;
    public const int Iterations = 210_000;
    private const int ChunkSize = 1024 * 1024; // 1 MiB plaintext per frame
    /// <summary>
    /// Header layout: magic 8, version 1, keyId 8, salt 16, iterations 4, nonce prefix 8, giving 45
    /// bytes; the offsets used in Encrypt, Decrypt and ReadKeyId follow this order.
    /// </summary>
    private const int HeaderSize = 8 + 1 + 8 + 16 + 4 + 8; // = 45

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Builds a .zip holding the DB + manifest, then encrypts it to
    /// <paramref name="outputPath"/>. Takes the already-exported DB and its
    /// key as inputs. Atomic: partial output is never published.
    /// </summary>
    public static BackupManifest Create(string outputPath, string recoveryKey,
        BackupManifest manifest, string dbPath, string dbKeyHex)
    {
        // Validated before any file is created, so a bad key leaves the disk untouched.
        if (!RecoveryKey.IsValid(recoveryKey))
            throw new BackupException("مفتاح الاسترداد غير صالح.");

        // Holds the unencrypted zip, including db.key; the finally block removes it on success and
        // on failure.
        var zipPath = outputPath + ".zip.tmp";
        try
        {
            string dbSha;
            long dbSize;
            using (var fs = File.OpenRead(dbPath))
            {
                dbSha = Convert.ToHexStringLower(SHA256.HashData(fs));
                dbSize = fs.Length;
            }
            // The hash and size come from a separate read of dbPath, and `with` yields a new
            // record, so the caller's manifest keeps its own values.
            var m = manifest with { DbSha256 = dbSha, DbSize = dbSize };

            using (var zs = File.Create(zipPath))
            using (var zip = new System.IO.Compression.ZipArchive(
                zs, System.IO.Compression.ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(
                    zip.CreateEntry("manifest.json", System.IO.Compression.CompressionLevel.Optimal).Open(),
                    new System.Text.UTF8Encoding(false)))
                    w.Write(JsonSerializer.Serialize(m, Json));

                // Extract looks these three entries up by exactly these names, so renaming one
                // breaks restore.
                using (var w = zip.CreateEntry("ralrotix.db", System.IO.Compression.CompressionLevel.Optimal).Open())
                using (var src = File.OpenRead(dbPath))
                    src.CopyTo(w);

                using (var w = new StreamWriter(
                    zip.CreateEntry("db.key", System.IO.Compression.CompressionLevel.NoCompression).Open(),
                    new System.Text.UTF8Encoding(false)))
                    w.Write(dbKeyHex);
            }

            // Encrypting into a side file and moving it with overwrite means an existing backup at
            // outputPath is replaced only after Encrypt has finished; if Encrypt throws,
            // outputPath is never touched.
            var tmp = outputPath + ".tmp";
            using (var input = File.OpenRead(zipPath))
            using (var output = File.Create(tmp))
                Encrypt(input, output, recoveryKey);
            File.Move(tmp, outputPath, overwrite: true);
            return m;
        }
        finally
        {
            TryDelete(zipPath);
            TryDelete(outputPath + ".tmp");
        }
    }

    /// <summary>8-byte recovery-key id (hex, lowercase) from a backup's
    /// header — reads magic/version/keyid only, never the ciphertext.</summary>
    public static string ReadKeyId(string path)
    {
        using var input = File.OpenRead(path);
        // ReadHeader checks magic and version first; bytes 9 to 16 hold the recovery-key id
        // written by Encrypt.
        return Convert.ToHexStringLower(ReadHeader(input).AsSpan(9, 8));
    }

    /// <summary>
    /// Decrypts a backup and extracts ralrotix.db + db.key into
    /// <paramref name="destDir"/> (which must be writable). Returns the
    /// manifest, the DB path and the DB key hex; the DB hash and size are
    /// checked against the manifest.
    /// Garbage/non-.zip plaintext is reported as <see cref="BackupException"/>
    /// "محتوى النسخة تالف.".
    /// </summary>
    public static (BackupManifest Manifest, string DbPath, string DbKeyHex) Extract(
        string path, string recoveryKey, string destDir)
    {
        if (!RecoveryKey.IsValid(recoveryKey))
            throw new BackupException("مفتاح الاسترداد غير صالح (25 حرفاً بعد MGLR-).");
        Directory.CreateDirectory(destDir);
        // The decrypted zip sits in destDir until the finally block deletes it, including when
        // decryption fails partway.
        var zipPath = Path.Combine(destDir, "backup.zip.tmp");
        try
        {
            using (var input = File.OpenRead(path))
            using (var output = File.Create(zipPath))
                Decrypt(input, output, recoveryKey);

            BackupManifest manifest;
            string dbKeyHex;
            var dbPath = Path.Combine(destDir, "ralrotix.db");
            using (var zip = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                using (var r = new StreamReader((zip.GetEntry("manifest.json")
                    ?? throw new BackupException("النسخة لا تحتوي بياناتها (manifest).")).Open()))
                    manifest = JsonSerializer.Deserialize<BackupManifest>(r.ReadToEnd())
                        ?? throw new BackupException("بيانات النسخة تالفة.");
                // Version is the archive-format constant (1), reused here to check the manifest's
                // format number.
                if (manifest.Format != Version)
                    throw new BackupException(
                        $"صيغة النسخة ({manifest.Format}) أحدث من هذا الإصدار. حدّث البرنامج.");
                using (var r = new StreamReader((zip.GetEntry("db.key")
                    ?? throw new BackupException("النسخة لا تحتوي مفتاح القاعدة.")).Open()))
                    dbKeyHex = r.ReadToEnd().Trim();
                // File.Create truncates, so any existing ralrotix.db in destDir is replaced.
                using (var r = (zip.GetEntry("ralrotix.db")
                    ?? throw new BackupException("النسخة لا تحتوي قاعدة البيانات.")).Open())
                using (var w = File.Create(dbPath))
                    r.CopyTo(w);
            }

            using (var fs = File.OpenRead(dbPath))
            {
                // Both the hash and the length must match the manifest; a missing db_sha256
                // deserializes to "" and always fails here.
                if (Convert.ToHexStringLower(SHA256.HashData(fs)) != manifest.DbSha256
                    || fs.Length != manifest.DbSize)
                    throw new BackupException("بصمة قاعدة البيانات داخل النسخة لا تطابق؛ النسخة تالفة.");
            }
            File.WriteAllText(Path.Combine(destDir, "manifest.json"), JsonSerializer.Serialize(manifest, Json));
            return (manifest, dbPath, dbKeyHex);
        }
        catch (InvalidDataException)
        {
            throw new BackupException("محتوى النسخة تالف.");
        }
        finally
        {
            TryDelete(zipPath);
        }
    }

    /// <summary>
    /// Associated data is header ‖ 8-byte big-endian index ‖ final flag, 54 bytes for a 45-byte
    /// header. Binding the header makes edits to salt, iterations or prefix fail authentication,
    /// the index stops frames being reordered, and the flag stops a file being cut after a
    /// non-final frame.
    /// </summary>
    private static byte[] Aad(byte[] header, long index, bool final)
    {
        var aad = new byte[header.Length + 8 + 1];
        header.CopyTo(aad, 0);
        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(header.Length), index);
        aad[^1] = (byte)(final ? 1 : 0);
        return aad;
    }

    /// <summary>
    /// Nonce is the 8-byte random prefix ‖ 4-byte big-endian index, 12 bytes. The checked cast
    /// throws OverflowException once index exceeds uint.MaxValue, that is, past 4,294,967,296
    /// frames.
    /// </summary>
    private static byte[] Nonce(byte[] prefix, long index)
    {
        var n = new byte[12];
        prefix.CopyTo(n, 0);
        BinaryPrimitives.WriteUInt32BigEndian(n.AsSpan(8), checked((uint)index));
        return n;
    }

    public static void Encrypt(Stream input, Stream output, string recoveryKey)
    {
        // A fresh salt, and so a fresh derived key, plus a fresh prefix are drawn for every call.
        var salt = RandomNumberGenerator.GetBytes(16);
        var prefix = RandomNumberGenerator.GetBytes(8);
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        header[8] = Version;
        RecoveryKey.KeyId(recoveryKey).CopyTo(header, 9);
        salt.CopyTo(header, 8 + 1 + 8);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(8 + 1 + 8 + 16), Iterations);
        prefix.CopyTo(header, 8 + 1 + 8 + 16 + 4);
        output.Write(header, 0, header.Length);

        var key = RecoveryKey.Derive(recoveryKey, salt, Iterations);
        using var gcm = new AesGcm(key, 16);

        // Two buffers give one chunk of look-ahead, so the final flag is known before the current
        // chunk is sealed.
        var bufA = new byte[ChunkSize];
        var bufB = new byte[ChunkSize];
        int readA = ReadFull(input, bufA), readB = 0;
        long index = 0;
        var lenBuf = new byte[4];
        while (true)
        {
            // A short read means the input has ended, so no further read is tried. Example: 1.5
            // MiB of input gives frame 0 with 1 MiB (not final) and frame 1 with 0.5 MiB (final).
            // Exactly 2 MiB gives two full frames, the second final. Empty input gives one final
            // frame of length 0.
            readB = readA == ChunkSize ? ReadFull(input, bufB) : 0;
            bool final = readB == 0;
            var cipher = new byte[readA];
            // MaxSize is 16, matching the AesGcm tag size above and the 16-byte tag Decrypt reads.
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            gcm.Encrypt(Nonce(prefix, index), bufA.AsSpan(0, readA), cipher, tag, Aad(header, index, final));
            // Frame on disk: flag byte, 4-byte big-endian length, ciphertext of that length, tag.
            output.WriteByte((byte)(final ? 1 : 0));
            BinaryPrimitives.WriteInt32BigEndian(lenBuf, readA);
            output.Write(lenBuf, 0, 4);
            output.Write(cipher, 0, cipher.Length);
            output.Write(tag, 0, tag.Length);
            if (final) break;
            (bufA, bufB) = (bufB, bufA);
            readA = readB;
            index++;
        }
    }

    private static byte[] ReadHeader(Stream input)
    {
        var header = new byte[HeaderSize];
        // A file shorter than 45 bytes or with the wrong magic gets the "not a backup" message; a
        // version mismatch gets its own message.
        if (ReadFull(input, header) != HeaderSize || !header.AsSpan(0, 8).SequenceEqual(Magic))
            throw new BackupException("الملف ليس نسخة احتياطية لميجال المحاسبي.");
        if (header[8] != Version)
            throw new BackupException("إصدار ملف النسخة غير مدعوم. حدّث البرنامج.");
        return header;
    }

    public static void Decrypt(Stream input, Stream output, string recoveryKey)
    {
        var header = ReadHeader(input);
        // Comparing the key id before derivation reports a different recovery key without paying
        // for derivation or decryption.
        if (!header.AsSpan(9, 8).SequenceEqual(RecoveryKey.KeyId(recoveryKey)))
            throw new BackupException(
                "هذه النسخة مأخوذة بمفتاح استرداد آخر. أدخل المفتاح الذي كان مستخدماً وقت أخذها.");
        var salt = header[(8 + 1 + 8)..(8 + 1 + 8 + 16)];
        int iterations = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8 + 1 + 8 + 16));
        // The count comes from the file, so this range rejects a damaged header and bounds
        // derivation cost to at most 5,000,000 iterations.
        if (iterations is < 100_000 or > 5_000_000)
            throw new BackupException("ترويسة النسخة تالفة.");
        var prefix = header[(8 + 1 + 8 + 16 + 4)..];

        var key = RecoveryKey.Derive(recoveryKey, salt, iterations);
        using var gcm = new AesGcm(key, 16);
        long index = 0;
        var frameHead = new byte[1 + 4];
        while (true)
        {
            // Running out of input before a frame flagged final is reported as truncation.
            if (ReadFull(input, frameHead) != 5)
                throw new BackupException("النسخة مقتطعة (ناقصة). أعد تنزيلها أو نسخها.");
            bool final = frameHead[0] == 1;
            int len = BinaryPrimitives.ReadInt32BigEndian(frameHead.AsSpan(1));
            // Lengths above ChunkSize are rejected before allocating, which caps each frame buffer
            // at 1 MiB.
            if (len < 0 || len > ChunkSize)
                throw new BackupException("النسخة تالفة.");
            var cipher = new byte[len];
            var tag = new byte[16];
            if (ReadFull(input, cipher) != len || ReadFull(input, tag) != 16)
                throw new BackupException("النسخة مقتطعة (ناقصة). أعد تنزيلها أو نسخها.");
            var plain = new byte[len];
            try
            {
                // Any change to header, index, flag, ciphertext or tag makes this throw
                // CryptographicException.
                gcm.Decrypt(Nonce(prefix, index), cipher, tag, plain, Aad(header, index, final));
            }
            catch (CryptographicException)
            {
                throw new BackupException(
                    "تعذّر فك النسخة: المفتاح غير صحيح أو الملف معدّل/تالف.");
            }
            // Each frame is written only after it authenticates, but frames before a failing one
            // are already in output.
            output.Write(plain, 0, plain.Length);
            if (final) break;
            index++;
        }
        // After the final frame even one extra byte is rejected.
        if (input.ReadByte() != -1)
            throw new BackupException("بيانات زائدة بعد نهاية النسخة؛ الملف معدّل.");
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops; a result below buf.Length
    /// means the stream ended.
    /// </summary>
    private static int ReadFull(Stream s, byte[] buf)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int n = s.Read(buf, total, buf.Length - total);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    private static void TryDelete(string p)
    {
        // Only IOException is swallowed; other exceptions from File.Delete, such as
        // UnauthorizedAccessException, still propagate.
        try { if (File.Exists(p)) File.Delete(p); }
        catch (IOException) { /* do not mask original error */ }
    }
}
