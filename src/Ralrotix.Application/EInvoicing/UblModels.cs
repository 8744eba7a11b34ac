using System.Text;

namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// UBL <c>Invoice</c> / <c>CreditNote</c> value. Built by the caller; it holds plain values only.
/// </summary>
/// <param name="Uuid"><c>cbc:UUID</c>.</param>
/// <param name="BillingReference">The <c>BillingReference/cac:InvoiceDocumentReference/cbc:ID</c> value.</param>
/// <param name="InstructionNote">Credit-note reason (<c>cbc:InstructionNote</c>).</param>
/// <param name="PaymentMeansCode"><c>PaymentMeans/cbc:PaymentMeansCode</c>.</param>
/// <param name="Pih">Hash-chain continuation: the previous invoice's hash.</param>
/// <param name="Seller">The document's issuer.</param>
/// <param name="Buyer">The document's customer.</param>
/// <param name="DeliveryDate">Null: no delivery date.</param>
/// <param name="Lines">Document lines, in document order.</param>
/// <param name="Subtotals">Document-level tax breakdown.</param>
/// <param name="LineExtensionTotal"><c>LegalMonetaryTotal/LineExtensionAmount</c> — the
/// document total excluding VAT.</param>
/// <param name="TaxTotal">Document tax total.</param>
/// <param name="Note">Optional <c>cbc:Note</c>.</param>
public sealed record UblInvoice(
    string Number,
    Guid Uuid,
    DateOnly IssueDate,
    TimeOnly IssueTime,
    UblDocumentType Type,
    bool Simplified,
    string BillingReference,
    string InstructionNote,
    string PaymentMeansCode,
    long Icv,
    string Pih,
    UblParty Seller,
    UblParty? Buyer,
    DateOnly? DeliveryDate,
    IReadOnlyList<UblLine> Lines,
    IReadOnlyList<UblTaxSubtotal> Subtotals,
    decimal LineExtensionTotal,
    decimal TaxTotal,
    string? Note)
{
    /// <summary>Document total excluding tax.</summary>
    public decimal TaxExclusive => LineExtensionTotal;

    /// <summary>Document total including tax.</summary>
    public decimal TaxInclusive => LineExtensionTotal + TaxTotal;

    /// <summary>The document-type code: <c>"01"</c> (invoice) or <c>"02"</c>
    /// (simplified) + <c>"00000"</c>.</summary>
    public string TypeName => (Simplified ? "02" : "01") + "00000";
}

/// <summary>Canonical-XML writer for the fixed builder skeletons: double quotes, empty elements
/// as <c>&lt;x/></c>, <c>\n</c> plus <c>4 × depth</c> spaces before each element. Escapes
/// element text (<c>&amp; &lt; &gt;</c> and CR→<c>&amp;#xD;</c>) and attribute values
/// (<c>&amp; &lt; &quot;</c>, TAB→<c>&amp;#x9;</c>, LF→<c>&amp;#xA;</c>, CR→<c>&amp;#xD;</c>).</summary>
internal sealed class CanonicalXmlWriter
{
    private int _depth;
    private readonly StringBuilder _sb = new();

    /// <summary>
    /// A starting depth lets a fragment be written already nested inside an outer document.
    /// </summary>
    public CanonicalXmlWriter(int depth = 0) => _depth = depth;

    public int Length => _sb.Length;

    public override string ToString() => _sb.ToString();

    /// <summary>
    /// Depth 2 gives "\n" plus eight spaces. A negative depth from an unbalanced Exit or Close
    /// makes Append throw.
    /// </summary>
    private void Indent() => _sb.Append('\n').Append(' ', _depth * 4);

    /// <summary>
    /// Raw text is neither escaped nor indented.
    /// </summary>
    public CanonicalXmlWriter Raw(string text) { _sb.Append(text); return this; }

    public CanonicalXmlWriter Enter() { _depth++; return this; }

    public CanonicalXmlWriter Exit() { _depth--; return this; }

    public CanonicalXmlWriter NewLine() { Indent(); return this; }

    public CanonicalXmlWriter Open(string name, params (string Name, string Value)[] attributes)
    {
        Indent();
        WriteStart(name, attributes);
        // Increment after the tag is written, so the start tag sits at the parent's depth and its
        // children one level deeper.
        _depth++;
        return this;
    }

    public CanonicalXmlWriter Close(string name)
    {
        // Decrement before indenting so the end tag lines up with its matching Open. Each Close
        // must pair with one Open or later indentation drifts.
        _depth--;
        Indent();
        _sb.Append("</").Append(name).Append('>');
        return this;
    }

    public CanonicalXmlWriter Leaf(string name, string value, params (string Name, string Value)[] attributes)
    {
        Indent();
        WriteStart(name, attributes);
        // The depth is unchanged because the text and end tag stay on the start tag's line.
        _sb.Append(EscapeText(value)).Append("</").Append(name).Append('>');
        return this;
    }

    public CanonicalXmlWriter Empty(string name, params (string Name, string Value)[] attributes)
    {
        Indent();
        _sb.Append('<').Append(name);
        // Attributes here keep the order the caller passed them in; unlike WriteStart, nothing is
        // reordered.
        foreach (var (attributeName, attributeValue) in attributes)
            _sb.Append(' ').Append(attributeName).Append("=\"").Append(EscapeAttribute(attributeValue)).Append('"');
        _sb.Append("/>");
        return this;
    }

    private void WriteStart(string name, (string Name, string Value)[] attributes)
    {
        _sb.Append('<').Append(name);

        // Ordering: xmlns first, then xmlns:* sorted, then normal attributes sorted.
        // Attribute-order sensitive algorithms depend on this fixed order, so it is not
        // delegated to the caller.
        foreach (var (attributeName, attributeValue) in attributes.Where(a => a.Name == "xmlns"))
            _sb.Append(' ').Append(attributeName).Append("=\"").Append(EscapeAttribute(attributeValue)).Append('"');
        // Ordinal sorting keeps the attribute order the same under every culture.
        foreach (var (attributeName, attributeValue) in attributes
                     .Where(a => a.Name.StartsWith("xmlns:", StringComparison.Ordinal))
                     .OrderBy(a => a.Name, StringComparer.Ordinal))
            _sb.Append(' ').Append(attributeName).Append("=\"").Append(EscapeAttribute(attributeValue)).Append('"');
        // The StartsWith("xmlns") filter drops both the default namespace and every xmlns:*
        // prefix, so neither is written a second time here.
        foreach (var (attributeName, attributeValue) in attributes
                     .Where(a => !a.Name.StartsWith("xmlns", StringComparison.Ordinal))
                     .OrderBy(a => a.Name, StringComparer.Ordinal))
            _sb.Append(' ').Append(attributeName).Append("=\"").Append(EscapeAttribute(attributeValue)).Append('"');

        _sb.Append('>');
    }

    public static string EscapeText(string s)
    {
        // Capacity starts at the input length, since escaping only lengthens the string.
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Quotes, tabs and LF stay literal in text. CR is encoded so a parser's line-ending
            // normalization does not drop or convert it.
            sb.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '\r' => "&#xD;",
                _ => c.ToString()
            });
        }

        return sb.ToString();
    }

    public static string EscapeAttribute(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // TAB, LF and CR are encoded because attribute-value normalization on reparse would
            // otherwise turn them into spaces. '>' is left literal in attributes.
            sb.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '"' => "&quot;",
                '\t' => "&#x9;",
                '\n' => "&#xA;",
                '\r' => "&#xD;",
                _ => c.ToString()
            });
        }

        return sb.ToString();
    }
}
