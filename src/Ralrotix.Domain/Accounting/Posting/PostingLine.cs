namespace Ralrotix.Domain.Accounting.Posting;

/// <summary>
/// سطر محاسبي في عملية تشغيلية، معرّف بمعرف الحساب المنطقي (وليس بأرقام حسابات ثابتة في الكود).
/// </summary>
public sealed record PostingLine(
    AccountRole Role,
    decimal Debit,
    decimal Credit,
    string Description,
    Guid? PartyId = null);

/// <summary>
/// سطر محاسبي معين على حساب محدد مباشرة (بدل التوجيه عبر معرف الحساب المنطقي).
/// </summary>
public sealed record AccountPostingLine(
    Guid AccountId,
    decimal Debit,
    decimal Credit,
    string Description,
    Guid? PartyId = null);
