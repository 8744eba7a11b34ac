/*
 * Checks the audit chain of the current session's tenant on request and presents the outcome.
 * VerifyCommand asks AuditService for a chain report and turns it into IsValid and a message. The
 * message gives either the number of records checked or the first broken sequence.
 */
using Ralrotix.Application.Auditing;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>سجل التدقيق والتحقق من سلامة سلسلته.</summary>
public sealed class AuditViewModel : PageViewModel
{
    public override string Title => "سجل التدقيق";

    /// <summary>
    /// Stays null until the first check, so IsBroken is false and no warning shows before the user
    /// verifies.
    /// </summary>
    private bool? _isValid;
    private string _result = "";
    public string Result { get => _result; private set => Set(ref _result, value); }
    public bool? IsValid { get => _isValid; private set { Set(ref _isValid, value); OnPropertyChanged(nameof(IsBroken)); } }
    public bool IsBroken => IsValid is false;
    public AsyncCommand VerifyCommand { get; }

    public AuditViewModel(INavigator navigator) : base(navigator)
    {
        VerifyCommand = new AsyncCommand(VerifyAsync);
    }

    private Task VerifyAsync() => RunAsync(async () =>
    {
        var tenant = Session.TenantId;
        var report = await AppHost.Run<AuditService, AuditChainReport>(s => s.VerifyChainAsync(tenant));
        IsValid = report.IsValid;
        Result = report.IsValid
            ? $"سلسلة التدقيق سليمة ✓ — تم التحقق من {report.RecordsChecked} سجلاً دون أي حذف أو تعديل."
            : $"تحذير: سلسلة التدقيق مكسورة عند السجل رقم {report.FirstBrokenSequence}. قد يكون هناك عبث بقاعدة البيانات. تواصل مع الدعم فوراً.";
    });
}
