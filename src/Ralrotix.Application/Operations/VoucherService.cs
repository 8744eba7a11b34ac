using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Application.Operations;

/// <summary>قائمة سندات القبض والصرف داخل نطاق زمني — وتُفرض صلاحية عرض مشتركة لكل المسارات (مراجعة 19.3/31.1).</summary>
public sealed record VoucherSummary(
    Guid Id, string Number, VoucherDirection Direction, DateOnly Date, SettlementType Method,
    string Counterparty, decimal Amount, decimal VatAmount, string Description);

public sealed class VoucherService(
    IDocumentRepository documents, IPartyRepository parties, IAccountRepository accounts,
    DocumentNumbering numbering, AutoPostingService posting, IUnitOfWork uow, AuditService audit, ICurrentUser current, IClock clock)
{
    /// <summary>
    /// ينشئ سنداً (قبض/صرف) ويُرحّله؛ القيد ذرّي مع العملية
    /// (مراجعة 19.9.2). طرف الحركة يحدد أين يُسجَّل: عميل/مورد/حساب.
    /// القيد يُبنى من <see cref="Voucher.Target"/> نفسه لا من شكل البند المُمرَّر، فلا يتباين
    /// خصم الذمّة عن قيده مطلقاً (مراجعة 32.3).
    /// </summary>
    public Task<DocumentPostResult> CreateAndPostAsync(VoucherRequest r, CancellationToken ct = default)
    {
        // صلاحية الحركة تُحسم قبل أي فعل؛ صلاحية العرض تُفرض كذلك في قراءة الكشوف (مراجعة 31.1).
        current.Demand(r.Direction == VoucherDirection.Receipt ? "treasury.receipt" : "treasury.payment");
        // The key lookup, numbering, posting and save all run in one transaction. Any throw leaves
        // no voucher, journal or audit row.
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var existing = await documents.FindVoucherByKeyAsync(current.TenantId, r.IdempotencyKey, t);
            // A replay returns the stored number and amount with the flag set to true, even if the
            // retried request carries different values.
            if (existing is not null)
                return new DocumentPostResult(existing.Id, existing.Number, existing.Amount, true);

            string counterparty;
            switch (r.Target)
            {
                case VoucherTarget.Customer:
                    // A missing PartyId becomes Guid.Empty, which is expected to find no party and
                    // so raise the validation error.
                    var c = await parties.GetCustomerAsync(current.TenantId, r.PartyId ?? Guid.Empty, t);
                    counterparty = c?.NameAr ?? throw new ValidationException("voucher.customer", "العميل غير موجود.");
                    break;
                case VoucherTarget.Supplier:
                    var s = await parties.GetSupplierAsync(current.TenantId, r.PartyId ?? Guid.Empty, t);
                    counterparty = s?.NameAr ?? throw new ValidationException("voucher.supplier", "المورد غير موجود.");
                    break;
                // Every target other than Customer or Supplier is treated as an account and must
                // carry an AccountId.
                default:
                    var account = await accounts.GetAsync(current.TenantId, r.AccountId ?? Guid.Empty, t)
                                   ?? throw new ValidationException("voucher.account", "الحساب غير موجود.");
                    counterparty = account.Code + " — " + account.NameAr;
                    break;
            }

            var prefix = r.Direction == VoucherDirection.Receipt ? "RV" : "PV";
            // The number is drawn only after the counterparty checks have passed.
            var number = await numbering.NextAsync(current.TenantId, prefix, r.Date, t);
            // Only one counterpart key is kept: PartyId for a party target, AccountId for an
            // account target. Amounts are rounded once here, and every posting line uses these
            // rounded figures.
            var voucher = new Voucher(current.TenantId, number, r.Direction, r.Date, r.Method, r.Target,
                r.Target is VoucherTarget.Account ? null : r.PartyId, counterparty,
                r.Target is VoucherTarget.Account ? r.AccountId : null,
                MoneyMath.Round(r.Amount), MoneyMath.Round(r.VatAmount),
                r.Description, r.Reference, r.IdempotencyKey, current.UserId, clock.UtcNow);
            documents.Add(voucher);

            // الحركة تُصنَّف بنوع الحساب النقدي: شبكة/تحويل → بنك، وإلا صندوق.
            var cashRole = r.Method is SettlementType.Bank or SettlementType.Card ? AccountRole.Bank : AccountRole.Cash;
            var desc = $"{(r.Direction == VoucherDirection.Receipt ? "سند قبض" : "سند صرف")} {number}: {voucher.Description}";

            // بنود القيد تُبنى من الطرف المحفوظ (Target) لا من شكل البند المُمرَّر:
            // فتطابق خانة العميل/المورد خصمَ الذمّة، ويعجز الإدخال المتضارب عن صنع قيد غير متوازن.
            var roleLines = new List<PostingLine>();
            var accountLines = new List<AccountPostingLine>();
            var isReceipt = r.Direction == VoucherDirection.Receipt;
            // الصندوق/البنك: اختيار صريح من العميل، أو الحساب المربوط بنوع الحركة افتراضياً (مراجعة 28.4 خاصّية 8).
            if (r.TreasuryAccountId is { } treasuryId)
            {
                // مراجعة 31.3: الحسابات النقدية تُختار من الخزائن/البنوك المسجّلة فقط — وإلا لأمكن
                // ترحيل الحركة إلى «شجرة أسماء الحسابات» فيظهر الصندوق صفراً (الخلل الذي شوهد في الواقع).
                var mappings = await accounts.GetMappingsAsync(current.TenantId, t);
                // An account counts as cash only if it is the one mapped to the Cash role. Bank
                // status may come from the role mapping or from the list of active bank accounts.
                var isCash = mappings.TryGetValue(AccountRole.Cash, out var treasuryCash) && treasuryCash == treasuryId;
                var isBank = mappings.TryGetValue(AccountRole.Bank, out var treasuryBank) && treasuryBank == treasuryId;
                // حساب بنكي نشط مسجّل (نوعه «بنك») لا يرتبط بتعيين الدور بالضرورة — يكفي عضويّته في السجل النشط.
                if (!isBank)
                    isBank = (await documents.ListBankAccountsAsync(current.TenantId, t))
                        .Any(b => b.IsActive && b.AccountId == treasuryId);
                // Any other account is refused, even one of the right type in the chart of
                // accounts.
                if (!isCash && !isBank)
                    throw new ValidationException("voucher.treasury", "الحساب المختار ليس الصندوق ولا حساباً بنكياً نشطاً.");
                // Bank and Card map to the bank role and everything else to cash. The chosen
                // account must match: a cash method needs the cash account, and bank or card needs
                // a non-cash one. An account mapped as both cash and bank is therefore refused for
                // bank or card.
                if (isCash != (cashRole == AccountRole.Cash))
                    throw new ValidationException("voucher.treasury",
                        r.Method == SettlementType.Cash
                            ? "الدفع النقدي من الصندوق؛ اختر «تحويل بنكي» أو «شبكة» للحساب البنكي."
                            : "اختر حساباً بنكياً للتحويل أو الشبكة.");
                // A receipt debits the treasury account and a payment credits it, always for the
                // full Amount including VAT.
                accountLines.Add(isReceipt
                    ? new AccountPostingLine(treasuryId, voucher.Amount, 0m, desc)
                    : new AccountPostingLine(treasuryId, 0m, voucher.Amount, desc));
            }
            else
            {
                // With no explicit treasury account, the line is posted against the role and the
                // posting service resolves the account.
                roleLines.Add(isReceipt
                    ? new PostingLine(cashRole, voucher.Amount, 0m, desc)
                    : new PostingLine(cashRole, 0m, voucher.Amount, desc));
            }

            switch (r.Target)
            {
                case VoucherTarget.Customer:
                    // A customer receipt credits receivables and a payment to a customer debits
                    // them, tagged with the party so the customer's balance moves.
                    roleLines.Add(isReceipt
                        ? new PostingLine(AccountRole.AccountsReceivable, 0m, voucher.Amount, desc, voucher.PartyId)
                        : new PostingLine(AccountRole.AccountsReceivable, voucher.Amount, 0m, desc, voucher.PartyId));
                    break;
                case VoucherTarget.Supplier:
                    roleLines.Add(isReceipt
                        ? new PostingLine(AccountRole.AccountsPayable, 0m, voucher.Amount, desc, voucher.PartyId)
                        : new PostingLine(AccountRole.AccountsPayable, voucher.Amount, 0m, desc, voucher.PartyId));
                    break;
                default:
                    if (isReceipt)
                    {
                        // A receipt on an account credits the full Amount, and no output VAT line
                        // is split out.
                        accountLines.Add(new AccountPostingLine(voucher.AccountId!.Value, 0m, voucher.Amount, desc));
                    }
                    else
                    {
                        // مراجعة 42.2: حركة المصروف/الحساب تحمل ضريبة المدخلات في طرفها كما يفعل المصروف —
                        // فلا تبقى قيمة الضريبة مدخَلة ومحفوظة بلا قيد يصحّحها (التراجع عن نهج المراجعة 32.2).
                        accountLines.Add(new AccountPostingLine(voucher.AccountId!.Value, voucher.NetAmount, 0m, desc));
                        // A payment on an account debits NetAmount to the account plus VatAmount
                        // to input VAT, against the treasury credit of Amount. With no VAT there
                        // is no VAT line.
                        if (voucher.VatAmount > 0m)
                            roleLines.Add(new PostingLine(AccountRole.InputVat, voucher.VatAmount, 0m, "ضريبة مدخلات " + number));
                    }
                    break;
            }

            // القيد ذرّي مع الحفظ: فشله يُلغي العملية كلها (مراجعة 19.9.2).
            var journalKey = "voucher:" + voucher.Id;
            // The journal key is derived from the voucher id, for example "voucher:" followed by
            // the id. The document date is passed as both dates.
            var postResult = await posting.PostAsync(new AutoPostingRequest(
                isReceipt ? JournalSource.Receipt : JournalSource.Payment, voucher.Id, number, r.Date, r.Date,
                desc, roleLines, journalKey, AccountLines: accountLines), t);
            // The link is set before the final save, so the voucher and its entry are committed
            // together.
            voucher.LinkJournal(postResult.EntryId);
            await audit.WriteAsync(current.TenantId, current.UserId,
                r.Direction == VoucherDirection.Receipt ? "voucher.receipt" : "voucher.payment",
                "voucher", voucher.Id,
                new { number, counterparty, voucher.Amount, voucher.VatAmount, Method = r.Method.ToString() }, t);

            await uow.SaveChangesAsync(t);
            return new DocumentPostResult(voucher.Id, number, voucher.Amount, false);
        }, ct);
    }

    public async Task<IReadOnlyList<VoucherSummary>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // عرض واحد لكل مسارات سندات الحركة — وإلا سحب مستخدم بلا صلاحية حركة سنداً من دونها (مراجعة 31.1).
        current.DemandAny("treasury.view", "treasury.receipt", "treasury.payment");
        var rows = await documents.ListVouchersAsync(current.TenantId, from, to, ct);
        // Numbers are zero-padded, so ordinal order matches numeric order within one prefix and
        // year. For example, RV-Y-000010 sorts above RV-Y-000009.
        return rows.OrderByDescending(v => v.Date).ThenByDescending(v => v.Number, StringComparer.Ordinal)
            .Select(v => new VoucherSummary(v.Id, v.Number, v.Direction, v.Date, v.Method,
                v.PartyName ?? "", v.Amount, v.VatAmount, v.Description)).ToList();
    }
}
