using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Ralrotix.Application.Common;

/// <summary>
/// قراءة جداول Excel (.xlsx) وCSV وكتابة ملفات .xlsx بسيطة: ورقة واحدة بصف عناوين.
/// القيم تُقرأ نصوصاً كما خُزنت (الأرقام والتواريخ بالصيغة الثابتة InvariantCulture).
/// </summary>
public static class Spreadsheet
{
    /// <summary>يقرأ الورقة الأولى من ملف .xlsx أو ملف CSV صفاً صفاً؛ الصف رقم n في Excel هو العنصر n-1.</summary>
    public static List<string[]> Read(Stream input, string fileName)
    {
        // The extension match ignores case, and .txt is read as CSV too.
        if (Path.GetExtension(fileName).ToLowerInvariant() is ".csv" or ".txt") return ReadCsv(input);
        if (Path.GetExtension(fileName).ToLowerInvariant() is not (".xlsx" or ".xlsm"))
            throw new ValidationException("spreadsheet.format", "صيغة الملف غير مدعومة. استخدم ملف Excel (.xlsx) أو CSV.");
        using var doc = SpreadsheetDocument.Open(input, false);
        var book = doc.WorkbookPart!;
        // Only the first sheet in workbook order is read; any other sheets are ignored.
        var first = book.Workbook!.Sheets!.Elements<Sheet>().First();
        var sheet = (WorksheetPart)book.GetPartById(first.Id!);
        // A workbook without a shared-string table gives an empty lookup.
        var shared = book.SharedStringTablePart?.SharedStringTable!.Elements<SharedStringItem>()
            .Select(s => s.InnerText).ToArray() ?? [];
        var rows = new List<string[]>();
        // Excel omits empty rows, so gaps are padded to keep row n at index n-1: a first row with
        // index 3 is preceded by two empty arrays.
        foreach (var row in sheet.Worksheet!.Descendants<Row>())
        {
            while (row.RowIndex is { } n && rows.Count < n - 1) rows.Add([]);
            var cells = new List<string>();
            foreach (var c in row.Elements<Cell>())
            {
                // Empty cells may be omitted, so the reference fixes the position: "C5" is column
                // 2, padded with "" for A and B. A cell without a reference follows the previous
                // one.
                var col = c.CellReference?.Value is { } r ? ColumnIndex(r) : cells.Count;
                while (cells.Count < col) cells.Add("");
                var v = c.CellValue?.Text ?? "";
                // Values are the stored text, without the cell's number format applied.
                cells.Add(c.DataType?.Value == CellValues.SharedString ? shared[int.Parse(v, CultureInfo.InvariantCulture)]
                    : c.DataType?.Value == CellValues.InlineString ? c.InlineString?.InnerText ?? ""
                    : v);
            }
            rows.Add([.. cells]);
        }
        return rows;
    }

    /// <summary>CSV بترميز UTF-8 (مع BOM أو بدونه)، الفاصل فاصلة أو فاصلة منقوطة بحسب السطر الأول، والحقول قد تكون بين علامتي تنصيص.</summary>
    private static List<string[]> ReadCsv(Stream input)
    {
        var text = new StreamReader(input, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true).ReadToEnd();
        // The separator is chosen from the first line only; a tie goes to the comma.
        var firstLine = text.AsSpan(0, text.IndexOf('\n') is var nl and >= 0 ? nl : text.Length);
        var sep = firstLine.Count(';') > firstLine.Count(',') ? ';' : ',';
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        // Outside quotes a bare \r is dropped, so CRLF files split the same way as LF files.
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                // Inside quotes a doubled quote is a literal quote, and separators and newlines
                // are kept, so a field may span lines.
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == sep) { row.Add(field.ToString()); field.Clear(); }
            else if (ch == '\n')
            {
                row.Add(field.ToString()); field.Clear();
                rows.Add([.. row]); row.Clear();
            }
            else if (ch != '\r') field.Append(ch);
        }
        // Emits a last line that has no trailing newline; a trailing newline adds no empty row.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add([.. row]); }
        return rows;
    }

    /// <summary>يكتب ورقة واحدة: صف العناوين ثم الصفوف، بعرض الأعمدة المعطى (بوحدات Excel).</summary>
    public static void WriteXlsx(Stream output, string sheetName, IReadOnlyList<string> headers,
        IReadOnlyList<object[]> rows, IReadOnlyList<double> columnWidths)
    {
        using var doc = SpreadsheetDocument.Create(output, SpreadsheetDocumentType.Workbook);
        var book = doc.AddWorkbookPart();
        book.Workbook = new Workbook();
        var part = book.AddNewPart<WorksheetPart>();
        var data = new SheetData();
        part.Worksheet = new Worksheet();
        // Columns must come before SheetData in a worksheet, so they are appended first.
        if (columnWidths.Count > 0)
            part.Worksheet.Append(new Columns(columnWidths.Select((w, i) =>
                new Column { Min = (uint)i + 1, Max = (uint)i + 1, Width = w, CustomWidth = true })));
        part.Worksheet.Append(data);

        // Headers are row 1, so data row r becomes Excel row r + 2.
        data.Append(MakeRow(1, headers.Cast<object?>().ToArray()));
        for (var r = 0; r < rows.Count; r++) data.Append(MakeRow((uint)r + 2, rows[r]));

        // أسماء الأوراق في Excel: 31 حرفاً على الأكثر وبلا \ / ? * [ ] :
        var name = new string(sheetName.Select(c => "\\/?*[]:".Contains(c) ? '-' : c).ToArray());
        // There is only one sheet, so SheetId is 1; the name is cut to 31 characters after the
        // replacement.
        book.Workbook.AppendChild(new Sheets()).Append(new Sheet
        {
            Id = book.GetIdOfPart(part), SheetId = 1, Name = name.Length > 31 ? name[..31] : name,
        });
    }

    private static Row MakeRow(uint index, object?[] values)
    {
        var row = new Row { RowIndex = index };
        for (var i = 0; i < values.Length; i++)
        {
            // A null value leaves the cell out; later cells keep their place through their own
            // references.
            if (values[i] is null) continue;
            var cell = new Cell { CellReference = ColumnName(i) + index.ToString(CultureInfo.InvariantCulture) };
            var text = Convert.ToString(values[i], CultureInfo.InvariantCulture) ?? "";
            // Numbers are written as invariant text such as 1234.5; everything else becomes an
            // inline string, so no shared-string table is written.
            if (values[i] is decimal or double or float or int or long or short or byte)
                (cell.CellValue, cell.DataType) = (new CellValue(text), CellValues.Number);
            else
                (cell.InlineString, cell.DataType) = (new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve }), CellValues.InlineString);
            row.Append(cell);
        }
        return row;
    }

    private static string ColumnName(int index)
    {
        var name = "";
        // Bijective base 26: 0 gives A, 25 gives Z, 26 gives AA, and 27 gives AB.
        for (var n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    private static int ColumnIndex(string reference)
    {
        var n = 0;
        // Only the leading letters count, in any case: "ab12" gives 27.
        foreach (var ch in reference.TakeWhile(char.IsAsciiLetter)) n = n * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
        return n - 1;
    }
}
