/*
 * Holds a tenant's bank account, linked to a ledger account by AccountId, and validates its
 * details on every write. The constructor and Update both go through Apply, so names are trimmed
 * and length-checked and the IBAN is normalised the same way on both paths. Only Update and
 * SetActive call Touch to bump the version.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Banking;

/// <summary>حساب بنكي للمنشأة مرتبط بحساب في الدليل.</summary>
public sealed class BankAccount : TenantEntity
{
    public Guid AccountId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? BankName { get; private set; }
    public string? AccountNumber { get; private set; }
    public string? Iban { get; private set; }
    public bool IsActive { get; private set; } = true;

    private BankAccount() { }

    public BankAccount(Guid tenantId, Guid accountId, string name, string? bankName,
        string? accountNumber, string? iban) : base(tenantId)
    {
        AccountId = accountId;
        Apply(name, bankName, accountNumber, iban);
    }

    public void Update(string name, string? bankName, string? accountNumber, string? iban)
    {
        Apply(name, bankName, accountNumber, iban);
        Touch();
    }

    public void SetActive(bool active) { IsActive = active; Touch(); }

    private void Apply(string name, string? bankName, string? accountNumber, string? iban)
    {
        Name = Guard.Required(name, "اسم الحساب البنكي", 150);
        BankName = Guard.Optional(bankName, "اسم البنك", 150);
        AccountNumber = Guard.Optional(accountNumber, "رقم الحساب", 50);
        // A blank IBAN comes back from NormalizeIban as null, so clearing the IBAN is allowed.
        Iban = NormalizeIban(iban);
    }

    /// <summary>الآيبان: بلا مسافات وصيغته وخانات تحققه (mod 97) صحيحة.</summary>
    public static string? NormalizeIban(string? iban)
    {
        if (string.IsNullOrWhiteSpace(iban)) return null;
        // Whitespace anywhere is stripped and letters are uppercased first, so "sa03 80..." and
        // "SA0380..." are stored as the same value.
        var v = new string(iban.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        if (v.Length is < 15 or > 34 || !v[..2].All(char.IsAsciiLetterUpper) || !v.All(char.IsAsciiLetterOrDigit))
            throw new DomainException("bank.iban", "رقم الآيبان غير صالح.");
        if (v.StartsWith("SA", StringComparison.Ordinal) && v.Length != 24)
            throw new DomainException("bank.iban", "الآيبان السعودي 24 خانة (SA + 22 رقماً).");
        // This is the ISO 13616 check. The country code and check digits move to the end, so
        // "SA03" plus the rest becomes the rest plus "SA03". Each letter then expands to two
        // digits, from A=10 to Z=35, so S becomes 28.
        var rearranged = v[4..] + v[..4];
        var rem = 0;
        foreach (var ch in rearranged)
        {
            var digits = ch >= 'A' ? (ch - 'A' + 10).ToString() : (ch - '0').ToString();
            // The remainder is folded in one digit at a time, so it stays below 97 and the long
            // digit string never has to fit in an integer. A valid IBAN leaves exactly 1.
            foreach (var d in digits) rem = (rem * 10 + (d - '0')) % 97;
        }
        if (rem != 1) throw new DomainException("bank.iban", "رقم الآيبان غير صحيح (خانات التحقق لا تطابق).");
        return v;
    }
}
