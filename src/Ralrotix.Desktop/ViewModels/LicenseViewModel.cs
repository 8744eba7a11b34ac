/*
 * Shows the state of the shared LicenseManager singleton and drives its activate, trial, refresh
 * and deactivate operations. Every display property reads from the manager's Status or fields on
 * demand. RaiseAll re-announces them together and asks for command re-evaluation, both after each
 * successful operation and whenever the manager raises Changed. The manager's Changed event can
 * arrive off the UI thread, so it is marshalled through the dispatcher. Activation, trial, refresh
 * and deactivation are offered only when the manager is Enforced. The purchase, renewal and
 * management links open in the system browser.
 */
using System.Diagnostics;
using System.Windows;
using Ralrotix.Application.Licensing;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// صفحة الترخيص: الخطة والتواريخ والأجهزة، وإدخال مفتاح الشراء أو بدء التجربة.
/// </summary>
public sealed class LicenseViewModel : PageViewModel
{
    private readonly LicenseManager _lm = LicenseManager.Instance;

    private string _key = "";
    private string _name = "";
    private string _email = "";
    private string _phone = "";
    private string _company = "";
    private string? _trialKey;

    public LicenseViewModel(INavigator navigator) : base(navigator)
    {
        // Every license operation requires Enforced. Activation also needs a non-blank key.
        ActivateCommand = new AsyncCommand(ActivateAsync,
            () => _lm.Enforced && !string.IsNullOrWhiteSpace(_key));
        TrialCommand = new AsyncCommand(TrialAsync, () => _lm.Enforced && Status.Claims is null);
        RefreshCommand = new AsyncCommand(RefreshAsync, () => _lm.Enforced && Status.Claims is not null);
        DeactivateCommand = new AsyncCommand(DeactivateAsync, () => _lm.Enforced && Status.Claims is not null);
        BuyCommand = new RelayCommand(() => Open(_lm.BuyUrl));
        RenewCommand = new RelayCommand(() => Open(_lm.RenewUrl));
        ManageCommand = new RelayCommand(() => Open(_lm.ManageUrl));
        AddDevicesCommand = new RelayCommand(() => Open(_lm.AddDevicesUrl), () => _lm.SavedKey is not null);

        _lm.Changed += OnChanged;
        // اسم الشركة يُملأ افتراضياً باسم المستأجر.
        _company = Session.TenantName;
    }

    public override string Title => "الترخيص";

    private void OnChanged()
    {
        // Changed is handled on the UI dispatcher. With no current Application, nothing is raised.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(RaiseAll);
    }

    private void RaiseAll()
    {
        // This list must name every property derived from Status or the manager, or bindings to a
        // missing one will not update. DeviceName, ServerUrl and Version are not in it.
        foreach (var p in new[]
        {
            nameof(Status), nameof(StateTitle), nameof(StateDetail), nameof(IsOk), nameof(IsReadOnly),
            nameof(HasLicense), nameof(NoLicense), nameof(Plan), nameof(Customer), nameof(Expires),
            nameof(Support), nameof(Devices), nameof(KeyHint), nameof(LastCheck), nameof(LastError),
            nameof(ModeNote),
        }) OnPropertyChanged(p);
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    public override Task LoadAsync()
    {
        // The status is recomputed synchronously before the bindings are refreshed, so the
        // returned task is already complete.
        _lm.Reevaluate();
        RaiseAll();
        return Task.CompletedTask;
    }

    public LicenseStatus Status => _lm.Status;

    public string StateTitle => Status.Title;
    public string StateDetail => Status.Detail;
    public bool IsOk => Status.CanPost;
    public bool IsReadOnly => !Status.CanPost;
    public bool HasLicense => Status.Claims is not null;
    public bool NoLicense => Status.Claims is null && _lm.Enforced;

    /// <summary>
    /// Converts Unix seconds to a fixed UTC+3 offset and shows only the date. For example, 0 gives
    /// 1970/01/01. A null value gives a dash.
    /// </summary>
    private static string D(long? unix) =>
        unix is { } u ? DateTimeOffset.FromUnixTimeSeconds(u).ToOffset(TimeSpan.FromHours(3)).ToString("yyyy/MM/dd") : "—";

    public string Plan => Status.Claims is null ? "—" : Status.Claims.Trial ? "الفترة التجريبية" : Status.Claims.PlanName;
    public string Customer => Status.Claims?.Customer ?? "—";
    public string Expires => Status.Claims is null ? "—" :
        Status.Claims.ExpiresAt is null ? "دائم" : D(Status.Claims.ExpiresAt);
    /// <summary>
    /// A support end date is shown only for perpetual licenses. Subscriptions, and the no-license
    /// case, show the fixed included-in-subscription text.
    /// </summary>
    public string Support => Status.Claims is null || !Status.Claims.Perpetual
        ? "مشمول في الاشتراك"
        : D(Status.Claims.SupportUntil);
    public string Devices => Status.Claims is null
        ? "—"
        : $"{Status.Claims.MaxDevices} " + (Status.Claims.MaxDevices > 1 ? "أجهزة" : "جهاز");
    /// <summary>
    /// The locally saved key is preferred over the hint carried in the claims.
    /// </summary>
    public string KeyHint => _lm.SavedKey ?? Status.Claims?.KeyHint ?? "—";
    public string LastCheck => _lm.LastCheck?.ToOffset(TimeSpan.FromHours(3)).ToString("yyyy/MM/dd HH:mm") ?? "—";
    public string? LastError => _lm.LastError;
    public string DeviceName => _lm.DeviceName;
    public string ServerUrl => _lm.ServerUrl;
    public string Version => $"{_lm.AppVersion} (إصدار {_lm.BuildDate:yyyy/MM/dd})";

    /// <summary>
    /// A note appears only in two cases: when enforcement is off, or when posting is disallowed.
    /// Otherwise it is empty.
    /// </summary>
    public string ModeNote => !_lm.Enforced
        ? "نسخة تطوير بلا مفتاح ترخيص مضمّن: تعمل بلا قيود. نسخة البيع تُبنى بعد وضع ملف license-public.pem من لوحة التحكم."
        : IsReadOnly
            ? "وضع القراءة فقط: التقارير والطباعة والتصدير والنسخ الاحتياطي متاحة، والترحيل والإصدار متوقفان حتى يصبح الترخيص صالحاً. لا تُحذف أي بيانات."
            : "";

    // حقول الإدخال
    public string Key
    {
        get => _key;
        set => Set(ref _key, value);
    }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public string Email
    {
        get => _email;
        set => Set(ref _email, value);
    }

    public string Phone
    {
        get => _phone;
        set => Set(ref _phone, value);
    }

    public string Company
    {
        get => _company;
        set => Set(ref _company, value);
    }

    /// <summary>مفتاح التجربة المُصدر للتو — يُعرض مرة واحدة لسهولة التقاطه.</summary>
    public string? TrialKey
    {
        get => _trialKey;
        private set
        {
            // HasTrialKey is derived from the same field, so it has to be raised alongside.
            Set(ref _trialKey, value);
            OnPropertyChanged(nameof(HasTrialKey));
        }
    }

    public bool HasTrialKey => !string.IsNullOrEmpty(_trialKey);

    // الأوامر
    public AsyncCommand ActivateCommand { get; }
    public AsyncCommand TrialCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand DeactivateCommand { get; }
    public RelayCommand BuyCommand { get; }
    public RelayCommand RenewCommand { get; }
    public RelayCommand ManageCommand { get; }
    public RelayCommand AddDevicesCommand { get; }

    private async Task ActivateAsync()
    {
        if (!await RunAsync(() => _lm.ActivateAsync(Key))) return;
        // Clearing the key disables ActivateCommand until a new key is typed.
        Key = "";
        RaiseAll();
        ErrorPresenter.Info(
            "فُعّل الترخيص على هذا الجهاز ✓\n" + StateTitle + " — " + StateDetail,
            "ميجال المحاسبي");
    }

    private async Task TrialAsync()
    {
        // Name and email are required. Phone and company may be blank, and all four values are
        // trimmed before sending.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Email))
        {
            ErrorPresenter.Warn("اكتب الاسم والبريد لبدء الفترة التجريبية.", "تنبيه");
            return;
        }
        string? key = null;
        if (!await RunAsync(async () => key = await _lm.StartTrialAsync(Name.Trim(), Email.Trim(), Phone.Trim(), Company.Trim()))) return;
        TrialKey = key;
        RaiseAll();
        ErrorPresenter.Info(
            $"بدأت الفترة التجريبية ✓ ({StateDetail})\n\nمفتاحك: {key}\nاحتفظ به: تستخدمه عند الشراء لتحويل التجربة إلى ترخيص.",
            "ميجال المحاسبي");
    }

    private async Task RefreshAsync()
    {
        var ok = false;
        // Two outcomes are separate here: RunAsync failing means the call itself failed, while ok
        // being false means the check completed but was refused, which is reported from LastError.
        if (!await RunAsync(async () => ok = await _lm.RefreshAsync())) return;
        RaiseAll();
        if (ok)
            ErrorPresenter.Info("تم التحقق من الترخيص ✓\n" + StateTitle + " — " + StateDetail,
                                "ميجال المحاسبي");
        else
            ErrorPresenter.Warn(_lm.LastError ?? "تعذّر التحقق.", "تنبيه");
    }

    private async Task DeactivateAsync()
    {
        if (!ErrorPresenter.Confirm("إلغاء تفعيل الترخيص من هذا الجهاز؟\nيتحول البرنامج هنا إلى القراءة فقط، ويمكنك تفعيل المفتاح نفسه على جهاز آخر. بياناتك لا تُحذف.",
                                    "إلغاء التفعيل")) return;
        // The confirmation comes first, so cancelling makes no server call.
        if (!await RunAsync(() => _lm.DeactivateAsync())) return;
        RaiseAll();
    }

    private static void Open(string url)
    {
        // UseShellExecute lets the operating system open the URL with its default handler. On
        // failure the URL is included in the message so it can be copied by hand.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorPresenter.Warn("تعذّر فتح المتصفح: " + ex.Message + "\n" + url, "تنبيه"); }
    }
}
