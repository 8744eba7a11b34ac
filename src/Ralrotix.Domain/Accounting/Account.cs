/*
 * Holds one node of a tenant's chart of accounts. The public constructor checks the code, names,
 * type and currency. When a parent is given, it also checks that the parent shares the tenant and
 * type, is not postable, and has a code that the child's code extends. Level is then taken from
 * the parent. NormalBalance is derived from Type and feeds SignedBalance. The later mutators each
 * call Touch after changing state.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Accounting;

public sealed class Account : TenantEntity
{
    public string Code { get; private set; } = null!;
    public string NameAr { get; private set; } = null!;
    public string? NameEn { get; private set; }
    public AccountType Type { get; private set; }
    public Guid? ParentId { get; private set; }
    public int Level { get; private set; }
    public bool IsPostable { get; private set; }
    public bool IsActive { get; private set; } = true;
    public bool IsSystem { get; private set; }
    public string? CurrencyCode { get; private set; }
    public bool RequiresCostCenter { get; private set; }

    /// <summary>
    /// Asset and Expense are debit-normal, and every other type is credit-normal. With
    /// SignedBalance, an Asset with debit 500 and credit 200 gives 300, and a Revenue account with
    /// debit 100 and credit 400 also gives 300. A negative result means the balance sits on the
    /// opposite side.
    /// </summary>
    public NormalBalance NormalBalance =>
        Type is AccountType.Asset or AccountType.Expense ? NormalBalance.Debit : NormalBalance.Credit;

    private Account() { }

    public Account(
        Guid tenantId, string code, string nameAr, string? nameEn, AccountType type,
        Account? parent, bool isPostable, bool isSystem = false, string? currencyCode = null)
        : base(tenantId)
    {
        Code = Guard.Required(code, "رمز الحساب", 20);
        // Codes must be plain digit strings, so "1101" passes and "11-01" is rejected before the
        // parent-prefix comparison below.
        if (!Code.All(char.IsAsciiDigit))
            throw new DomainException("account.code", "رمز الحساب يتكون من أرقام فقط.");
        NameAr = Guard.Required(nameAr, "اسم الحساب", 200);
        NameEn = Guard.Optional(nameEn, "اسم الحساب بالإنجليزية", 200);
        // Rejects cast integers that name no AccountType member.
        if (!Enum.IsDefined(type)) throw new DomainException("account.type", "نوع الحساب غير صالح.");
        Type = type;
        IsPostable = isPostable;
        IsSystem = isSystem;
        CurrencyCode = currencyCode is null ? null : Guard.Currency(currencyCode);

        if (parent is not null)
        {
            if (parent.TenantId != tenantId)
                throw new DomainException("account.parent_tenant", "الحساب الأب لا ينتمي لنفس المنشأة.");
            if (parent.IsPostable)
                throw new DomainException("account.parent_postable", "لا يمكن إضافة حساب فرعي تحت حساب قابل للترحيل.");
            if (parent.Type != type)
                throw new DomainException("account.parent_type", "نوع الحساب الفرعي يجب أن يطابق نوع الحساب الأب.");
            // The child code must extend the parent code strictly. Under parent "1101", "110101"
            // passes, while "1101" (equal length) and "1201" (different prefix) throw.
            if (!Code.StartsWith(parent.Code, StringComparison.Ordinal) || Code.Length <= parent.Code.Length)
                throw new DomainException("account.code_prefix", "رمز الحساب الفرعي يجب أن يبدأ برمز الحساب الأب.");
            ParentId = parent.Id;
            // A parent at Level 3 yields Level 4, and roots get Level 1.
            Level = parent.Level + 1;
        }
        else
        {
            Level = 1;
        }
    }

    public void Rename(string nameAr, string? nameEn)
    {
        NameAr = Guard.Required(nameAr, "اسم الحساب", 200);
        NameEn = Guard.Optional(nameEn, "اسم الحساب بالإنجليزية", 200);
        Touch();
    }

    public void SetRequiresCostCenter(bool value)
    {
        RequiresCostCenter = value;
        Touch();
    }

    public void Deactivate()
    {
        // System accounts cannot be deactivated, but Activate below applies no such check.
        if (IsSystem) throw new DomainException("account.system", "لا يمكن إيقاف حساب نظامي مرتبط بعمليات تلقائية.");
        IsActive = false;
        Touch();
    }

    public void Activate()
    {
        IsActive = true;
        Touch();
    }

    /// <summary>الرصيد الموجب وفق طبيعة الحساب.</summary>
    public decimal SignedBalance(decimal debit, decimal credit) =>
        NormalBalance == NormalBalance.Debit ? debit - credit : credit - debit;
}
