/*
 * Reads and saves the current tenant's invoice print settings and lists the selectable invoice
 * templates. GetAsync returns the stored settings, or PrintSettingsView.Default when the user is
 * unauthenticated or nothing is stored. SaveAsync checks permission and logo first. Inside one
 * transaction it creates the entity if absent, applies the input and optionally replaces or clears
 * the logo. It then writes an audit entry and saves.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Printing;

namespace Ralrotix.Application.Printing;

/// <summary>إعدادات طباعة الفواتير — شعار وقالب ولون للمنشأة الحالية (تعديل للمدير فقط).</summary>
public sealed class PrintSettingsService
{
    private readonly IPrintSettingsRepository repository;
    private readonly IUnitOfWork uow;
    private readonly global::Ralrotix.Application.Auditing.AuditService audit;
    private readonly ICurrentUser current;
    private readonly IClock clock;

    public PrintSettingsService(IPrintSettingsRepository repository, IUnitOfWork uow, global::Ralrotix.Application.Auditing.AuditService audit, ICurrentUser current, IClock clock)
    {
        this.repository = repository; this.uow = uow; this.audit = audit; this.current = current; this.clock = clock;
    }

    public async Task<PrintSettingsView> GetAsync(CancellationToken ct = default)
    {
        // Unauthenticated callers get the default without any repository lookup.
        if (!current.IsAuthenticated) return PrintSettingsView.Default;
        var entity = await repository.GetPrintSettingsAsync(current.TenantId, ct);
        return entity is null
            ? PrintSettingsView.Default
            : new PrintSettingsView(entity.Template, entity.AccentColor, entity.Logo, entity.FooterText, entity.BankDetails, entity.ShowAmountInWords, entity.ShowSignatures);
    }

    /// <param name="logo">
    /// الشعار الجديد (بالبايت، يُتحقق منه) — <c>null</c> يبقى الشعار الحالي كما هو،
    /// وطول صفر يحذفه.
    /// </param>
    public Task SaveAsync(PrintSettingsInput input, byte[]? logo, CancellationToken ct = default)
    {
        current.Demand("settings.manage");
        // Both checks run before the transaction is opened.
        PrintSettings.CheckLogo(logo);

        return uow.ExecuteInTransactionAsync(async t =>
        {
            var entity = await repository.GetPrintSettingsAsync(current.TenantId, t);
            if (entity is null)
            {
                entity = new PrintSettings(current.TenantId, clock.UtcNow);
                repository.Add(entity);
            }
            entity.Update(input.Template, input.AccentColor, input.FooterText, input.BankDetails,
                input.ShowAmountInWords, input.ShowSignatures, clock.UtcNow);
            // A null logo leaves the stored one untouched, and an empty array becomes null,
            // clearing it; for example, a 2048-byte array replaces it.
            if (logo is not null) entity.SetLogo(logo.Length == 0 ? null : logo, clock.UtcNow);

            // The audit entry records the logo's size, not its content: null gives "unchanged",
            // empty gives "removed", and 2048 bytes gives "2048 bytes". It is written in the same
            // transaction before SaveChangesAsync.
            await audit.WriteAsync(current.TenantId, current.UserId, "print.settings", "print_settings", entity.Id,
                new { Template = input.Template.ToString(), input.AccentColor, Logo = logo is null ? "unchanged" : logo.Length == 0 ? "removed" : $"{logo.Length} bytes" }, t);
            await uow.SaveChangesAsync(t);
            // The value only satisfies the transaction helper's result type; SaveAsync does not
            // expose it.
            return true;
        }, ct);
    }
}

/// <summary>قوالب الفاتورة المعروضة في الإعدادات مع وصف كل منها.</summary>
public sealed record InvoiceTemplateInfo(InvoiceTemplate Value, string Name, string Description)
{
    public static IReadOnlyList<InvoiceTemplateInfo> All { get; } =
    [
        new(InvoiceTemplate.Classic, "كلاسيكي", "رأس بالشعار والبيانات ورمز QR، وجدول بترويسة ملونة."),
        new(InvoiceTemplate.Modern, "عصري", "شريط ملون عريض أعلى الفاتورة وبطاقات فاتحة ومجاميع بارزة."),
        new(InvoiceTemplate.Simple, "مبسّط (موفّر للحبر)", "أبيض وأسود بخطوط رفيعة، مناسب لأي طابعة."),
        new(InvoiceTemplate.Bilingual, "ثنائي اللغة", "كل العناوين بالعربية والإنجليزية للعملاء والشركات الأجنبية.")
    ];

    /// <summary>
    /// An unlisted template value falls back to the first entry, Classic, so callers always get a
    /// non-null entry.
    /// </summary>
    public static InvoiceTemplateInfo Of(InvoiceTemplate t) => All.FirstOrDefault(i => i.Value == t) ?? All[0];
}
