/*
 * Drives the desktop screen for setting up electronic invoicing with the tax authority. It loads
 * and saves the company profile and walks one invoicing device through four steps: create it,
 * exchange an OTP for a compliance certificate, pass the compliance checks, then activate it.
 * Every step's result comes back as an EInvoiceDeviceView and is handed to Apply, which replaces
 * the cached device and refreshes all derived text, visibility flags and command states. When a
 * device is held after a restore, two paths resolve the hold. One continues the existing chain
 * after checking and claiming it on the remote chain service; the other retires the device so a
 * new one can be registered.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Ralrotix.Application.Common;
using Ralrotix.Application.EInvoicing;
using Ralrotix.Application.Setup;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// الفوترة الإلكترونية كما يربطها النظام: إعداد الربط والشهادات لمرة واحدة من هنا،
/// ثم تعمل تلقائياً مع كل عملية بيع. الرسائل بالعربية كاملة.
/// </summary>
public sealed class EInvoicingSetupViewModel : PageViewModel
{
    /// <summary>
    /// Cached view of the current device, or null when none is registered. Step, IsHeld, HoldText
    /// and all status strings read it, so it must only be replaced through Apply or those bindings
    /// go stale.
    /// </summary>
    private EInvoiceDeviceView? _device;

    public EInvoicingSetupViewModel(INavigator navigator) : base(navigator)
    {
        // The order matters: index 0 is the default selection, and DeviceInfo looks up a device's
        // display name here by matching Value.
        Environments = new[]
        {
            new EnvironmentOption(ZatcaEnvironment.Sandbox, "بيئة المطورين (تجربة — OTP ثابت 123345)"),
            new EnvironmentOption(ZatcaEnvironment.Simulation, "بيئة المحاكاة (OTP من بوابة فاتورة للمحاكاة)"),
            new EnvironmentOption(ZatcaEnvironment.Production, "الإنتاج الفعلي (OTP من بوابة فاتورة)"),
        };
        _environment = Environments[0];

        // Saving the company profile is gated by the settings permission, while every device
        // command below uses the einvoicing permission through CanManage.
        SaveCompanyCommand = new AsyncCommand(SaveCompanyAsync, () => Session.Can("settings.manage"));
        // Creation is allowed at step 2 as well as step 1, so a draft can be replaced; CreateAsync
        // asks for confirmation in that case.
        CreateCommand = new AsyncCommand(CreateAsync, () => CanManage && Step <= 2);
        OtpCommand = new AsyncCommand(OtpAsync, () => CanManage && Step == 2);
        ChecksCommand = new AsyncCommand(ChecksAsync, () => CanManage && Step == 3);
        // Activation needs step 3 and a non-empty CompliancePassed, which only appears after
        // ChecksAsync re-reads the device.
        ActivateCommand = new AsyncCommand(ActivateAsync,
            () => CanManage && Step == 3 && !string.IsNullOrEmpty(_device?.CompliancePassed));
        RetireCommand = new AsyncCommand(RetireAsync, () => CanManage && _device != null);
        // Sending is not gated by CanManage, only by an active device that is not held.
        SendNowCommand = new AsyncCommand(SendNowAsync, () => Step == 4 && !IsHeld);
        ContinueHereCommand = new AsyncCommand(ContinueHereAsync, () => CanManage && IsHeld);
        NewDeviceCommand = new AsyncCommand(NewDeviceAfterRestoreAsync, () => CanManage && IsHeld);
        LogCommand = new RelayCommand(() => Navigator.NavigateTo("einvoices"));
        CopyCsrCommand = new RelayCommand(() =>
        {
            if (_device != null) Clipboard.SetText(_device.CsrPem);
        }, () => _device != null);
    }

    public override string Title => "الفوترة الإلكترونية";
    public bool CanManage => Session.Can("einvoicing.manage");

    public IReadOnlyList<EnvironmentOption> Environments { get; }
    public AsyncCommand SaveCompanyCommand { get; }
    public AsyncCommand CreateCommand { get; }
    public AsyncCommand OtpCommand { get; }
    public AsyncCommand ChecksCommand { get; }
    public AsyncCommand ActivateCommand { get; }
    public AsyncCommand RetireCommand { get; }
    public AsyncCommand SendNowCommand { get; }
    public AsyncCommand ContinueHereCommand { get; }
    public AsyncCommand NewDeviceCommand { get; }

    /// <summary>الجهاز موقوف بوضع «نقل آمن» حتى يُتخذ قرار الاستمرار هنا أو الجهاز الجديد.</summary>
    public bool IsHeld => _device?.HoldReason != null;

    /// <summary>
    /// Appends the local hold time on a second line only when HoldSince is set. With no hold reason
    /// the text is empty.
    /// </summary>
    public string HoldText =>
        _device?.HoldReason is { } h
            ? h + (_device.HoldSince is { } s ? $"\n(موقوف منذ {s.ToLocalTime():yyyy/MM/dd HH:mm})" : "")
            : "";
    public RelayCommand LogCommand { get; }
    public RelayCommand CopyCsrCommand { get; }

    /// <summary>1 إدخال البيانات، 2 رمز OTP، 3 الفحوص، 4 نشط.</summary>
    public int Step => _device?.Status switch
    {
        null => 1,
        EInvoiceDeviceStatus.Draft => 2,
        EInvoiceDeviceStatus.Compliance => 3,
        EInvoiceDeviceStatus.Active => 4,
        _ => 1,
    };

    /// <summary>
    /// True at step 2 as well, so the setup inputs stay visible while a draft device can still be
    /// recreated.
    /// </summary>
    public bool IsStep1 => Step is 1 or 2;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool IsActive => Step == 4;

    /// <summary>
    /// At Compliance the message depends on CompliancePassed. The Active branch dereferences
    /// ActivatedAt with the null-forgiving operator, so an active device is expected to carry an
    /// activation time.
    /// </summary>
    public string StatusText => _device == null
        ? "لم يُسجَّل جهاز بعد. أكمل بيانات المنشأة ثم أنشئ الجهاز."
        : _device.Status switch
        {
            EInvoiceDeviceStatus.Draft =>
                $"الخطوة 2 من 4: أُنشئ الجهاز {_device.CommonName}. أدخل رمز OTP من بوابة «فاتورة».",
            EInvoiceDeviceStatus.Compliance =>
                string.IsNullOrEmpty(_device.CompliancePassed)
                    ? "الخطوة 3 من 4: صدرت شهادة الامتثال. شغّل فحوص الامتثال."
                    : "الخطوة 4 من 4: اجتزت فحوص الامتثال. فعّل الربط (شهادة الإنتاج).",
            EInvoiceDeviceStatus.Active =>
                $"✓ الفوترة الإلكترونية مفعّلة منذ {Display.Date(DateOnly.FromDateTime(_device.ActivatedAt!.Value.LocalDateTime))} — " +
                $"الفواتير المختومة: {_device.LastIcv}" +
                (_device.CertificateExpiresAt is { } exp
                    ? " — الشهادة سارية حتى " + Display.Date(DateOnly.FromDateTime(exp.LocalDateTime))
                    : ""),
            _ => "موقوف",
        };

    /// <summary>
    /// InvoiceTypes is read as a two-character flag string. Position 0 selects the standard
    /// tax-invoice label and position 1 the simplified one; for example, "10" shows only the first
    /// label and "11" shows both.
    /// </summary>
    public string DeviceInfo => _device == null ? "" :
        $"البيئة: {Environments.First(e => e.Value == _device.Environment).Name}\n" +
        $"الاسم الشائع: {_device.CommonName}\nالرقم التسلسلي: {_device.SerialNumber}\n" +
        $"الفرع: {_device.OrganizationUnit}   ·   الأنواع: {(_device.InvoiceTypes[0] == '1' ? "ضريبية " : "")}{(_device.InvoiceTypes[1] == '1' ? "مبسطة" : "")}";

    public string VatComparison => _device == null ? "" :
        $"الرقم الضريبي — المنشأة: {_device.TenantVat ?? "—"}   ·   طلب الشهادة CSR: {_device.CsrVat ?? "—"}\n" +
        $"شهادة الامتثال: {Cert(_device.ComplianceCertificate)}\n" +
        $"شهادة الإنتاج: {Cert(_device.ProductionCertificate)}\n" +
        $"المسار: {_device.SubmissionPath}";

    /// <summary>
    /// Shows a placeholder when no certificate exists yet. It falls back to an unreadable-number
    /// text when the certificate summary has no VAT.
    /// </summary>
    private static string Cert(CertificateSummary? c) => c == null
        ? "لم تصدر بعد"
        : $"{c.Vat ?? "رقم غير مقروء"}  (المُصدر: {c.Issuer} · الرقم التسلسلي: {c.Serial} · تنتهي {Display.Date(DateOnly.FromDateTime(c.NotAfter.LocalDateTime))})";

    public string VatProblem => _device?.VatProblem ?? "";
    public bool HasVatProblem => !string.IsNullOrEmpty(_device?.VatProblem);

    /// <summary>
    /// Results of the last compliance run. They are cleared whenever the device is created, retired
    /// or replaced, so old results never sit next to a new device.
    /// </summary>
    public ObservableCollection<ComplianceCheckResult> Checks { get; } = new();

    // ---------- الإدخال ----------
    private EnvironmentOption _environment;
    private string _unit = "الفرع الرئيسي";
    private string _industry = "تجارة";
    private string _otp = "";
    /// <summary>
    /// Both invoice types start selected. These values go unchanged into DeviceSetupInput in
    /// CreateAsync.
    /// </summary>
    private bool _standard = true, _simplified = true;
    public EnvironmentOption Environment { get => _environment; set => Set(ref _environment, value); }
    public string Unit { get => _unit; set => Set(ref _unit, value); }
    public string Industry { get => _industry; set => Set(ref _industry, value); }
    public bool Standard { get => _standard; set => Set(ref _standard, value); }
    public bool Simplified { get => _simplified; set => Set(ref _simplified, value); }
    public string Otp { get => _otp; set => Set(ref _otp, value); }

    // ---------- بيانات المنشأة ----------
    private string _legalAr = "", _legalEn = "", _trade = "", _cr = "", _vat = "", _building = "", _street = "",
        _district = "", _city = "", _postal = "", _additional = "";
    private bool _vatRegistered = true, _dualApproval;
    public string LegalAr { get => _legalAr; set => Set(ref _legalAr, value); }
    public string LegalEn { get => _legalEn; set => Set(ref _legalEn, value); }
    public string Trade { get => _trade; set => Set(ref _trade, value); }
    public string Cr { get => _cr; set => Set(ref _cr, value); }
    public bool VatRegistered { get => _vatRegistered; set => Set(ref _vatRegistered, value); }
    public string Vat { get => _vat; set => Set(ref _vat, value); }
    public bool DualApproval { get => _dualApproval; set => Set(ref _dualApproval, value); }
    public string Building { get => _building; set => Set(ref _building, value); }
    public string Street { get => _street; set => Set(ref _street, value); }
    public string District { get => _district; set => Set(ref _district, value); }
    public string City { get => _city; set => Set(ref _city, value); }
    public string Postal { get => _postal; set => Set(ref _postal, value); }
    public string Additional { get => _additional; set => Set(ref _additional, value); }

    /// <summary>
    /// Loads the company profile into the form, then fetches the device and applies it. Optional
    /// profile fields become empty strings so the text boxes never bind to null.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        var company = await AppHost.Run<CompanyService, CompanyProfile>(s => s.GetAsync());
        LegalAr = company.LegalNameAr;
        LegalEn = company.LegalNameEn ?? "";
        Trade = company.TradeName;
        Cr = company.CommercialRegistration ?? "";
        VatRegistered = company.VatRegistered;
        Vat = company.VatNumber ?? "";
        Building = company.Address.BuildingNumber ?? "";
        Street = company.Address.StreetName ?? "";
        District = company.Address.District ?? "";
        City = company.Address.City ?? "";
        Postal = company.Address.PostalCode ?? "";
        Additional = company.Address.AdditionalNumber ?? "";
        DualApproval = company.DualApprovalForSensitiveOperations;

        var device = await AppHost.Run<EInvoiceService, EInvoiceDeviceView?>(s => s.GetDeviceAsync());
        Apply(device);
    });

    /// <summary>
    /// The single point where the device changes. It raises change notifications for every property
    /// derived from _device and then asks WPF to re-run CanExecute, because command availability
    /// depends on Step and IsHeld. A new derived property must be added to this list to refresh.
    /// </summary>
    private void Apply(EInvoiceDeviceView? d)
    {
        _device = d;
        foreach (var p in new[] { nameof(Step), nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsActive),
                     nameof(StatusText), nameof(DeviceInfo), nameof(VatComparison), nameof(VatProblem), nameof(HasVatProblem),
                     nameof(IsHeld), nameof(HoldText) })
            OnPropertyChanged(p);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Turns blank input into null and trims the rest; for example, "  12 " becomes "12" and "   "
    /// becomes null.
    /// </summary>
    private static string? N(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private async Task SaveCompanyAsync()
    {
        // Required names are trimmed but kept even when empty, while optional fields and address
        // parts pass through N.
        var profile = new CompanyProfile(
            LegalAr.Trim(), N(LegalEn), Trade.Trim(), N(Cr), VatRegistered, N(Vat),
            new AddressInput(N(Building), N(Street), N(District), N(City), N(Postal), N(Additional)), DualApproval);
        // RunAsync reports success as a bool, so the confirmation message appears only when the
        // save did not fail.
        if (await RunAsync(() => AppHost.Run<CompanyService>(s => s.SaveAsync(profile))))
            ErrorPresenter.Info("تم حفظ بيانات المنشأة.");
    }

    private async Task CreateAsync()
    {
        // A confirmation is needed only when a device already exists. Production then needs a
        // second confirmation of its own.
        if (_device != null && !ErrorPresenter.ConfirmDanger(
                "يوجد جهاز قيد التسجيل. إنشاء جهاز جديد يلغي الطلب السابق. متابعة؟", "جهاز جديد"))
            return;
        if (Environment.Value == ZatcaEnvironment.Production && !ErrorPresenter.Confirm(
                "التسجيل على بيئة الإنتاج الفعلية: كل فاتورة بعد التفعيل تُرسل رسمياً للهيئة. متابعة؟", "الإنتاج"))
            return;
        var input = new DeviceSetupInput(Environment.Value, Unit, Industry, Standard, Simplified);
        EInvoiceDeviceView? d = null;
        // The result is captured through the lambda so Apply runs only after a successful call.
        if (await RunAsync(async () => d = await AppHost.Run<EInvoiceService, EInvoiceDeviceView>(s => s.CreateDeviceAsync(input))))
        {
            Checks.Clear();
            Apply(d);
            // Prefills the OTP field only for the sandbox environment.
            if (Environment.Value == ZatcaEnvironment.Sandbox)
                Otp = "123345"; // بيئة المطورين: رمز ثابت
        }
    }

    private async Task OtpAsync()
    {
        // Captures the current text before the awaited call so later edits to the field cannot
        // change the request.
        var otp = Otp;
        EInvoiceDeviceView? d = null;
        if (await RunAsync(async () => d = await AppHost.Run<EInvoiceService, EInvoiceDeviceView>(s => s.RequestComplianceAsync(otp))))
            Apply(d);
    }

    private async Task ChecksAsync()
    {
        IReadOnlyList<ComplianceCheckResult>? r = null;
        // On failure nothing is cleared, so the previous results stay in the table.
        if (!await RunAsync(async () => r = await AppHost.Run<EInvoiceService, IReadOnlyList<ComplianceCheckResult>>(s => s.RunComplianceChecksAsync())))
            return;
        Checks.Clear();
        foreach (var c in r!) Checks.Add(c);
        // Re-reads the device because the checks may set CompliancePassed, and Activate stays
        // disabled until Apply sees it.
        var d = await AppHost.Run<EInvoiceService, EInvoiceDeviceView?>(s => s.GetDeviceAsync());
        Apply(d);
        // All returns true for an empty result list, so an empty run is reported as passed.
        if (r!.All(c => c.Passed))
            ErrorPresenter.Info("اجتازت كل فحوص الامتثال ✓\nالخطوة الأخيرة: التفعيل.");
        else
            ErrorPresenter.Warn("لم تجتز بعض الفحوص — راجع الرسائل في الجدول.", "تنبيه");
    }

    private async Task ActivateAsync()
    {
        if (!ErrorPresenter.Confirm(
                "تفعيل الربط مع الهيئة: من الآن تُختم كل فاتورة مبيعات ومرتجع وتُرسل للهيئة، " +
                "ولا تُلغى الفواتير المختومة (التصحيح بإشعار دائن). متابعة؟", "التفعيل"))
            return;
        EInvoiceDeviceView? d = null;
        if (await RunAsync(async () => d = await AppHost.Run<EInvoiceService, EInvoiceDeviceView>(s => s.ActivateAsync())))
        {
            Apply(d);
            // Wakes the background processor so pending documents are stamped and sent without
            // waiting for its next cycle.
            EInvoicingBackground.Kick();
            ErrorPresenter.Info("تم التفعيل ✓ الفوترة الإلكترونية تعمل الآن.");
        }
    }

    private async Task RetireAsync()
    {
        if (!ErrorPresenter.ConfirmDanger(
                "إيقاف جهاز الفوترة الإلكترونية؟ لن تُختم الفواتير الجديدة حتى تسجيل جهاز جديد.", "إيقاف الجهاز")) return;
        if (await RunAsync(() => AppHost.Run<EInvoiceService>(s => s.RetireAsync())))
        {
            Checks.Clear();
            // With no device, Step falls back to 1 and the creation form returns.
            Apply(null);
        }
    }

    /// <summary>حالة سجل الفواتير محلياً وعلى خادم ellalin (ok = false إذا تعذّر التحقق من الخادم).</summary>
    private static async Task<(bool ok, EInvoiceWatermark? local, EInvoiceWatermark? server)> ServerStateAsync()
    {
        // Returns ok = true with no server watermark when there is no local chain or the chain
        // client is unavailable. Only a server error shows a warning and returns ok = false.
        var local = await AppHost.Run<EInvoiceRestoreService, EInvoiceWatermark?>(s => s.LocalWatermarkAsync());
        if (local == null || !EInvoiceChainClient.Available) return (true, local, null);

        var (server, err, _) = await EInvoiceChainClient.GetAsync(local);
        if (err != null)
        {
            ErrorPresenter.Warn(
                $"تعذّر التحقق من آخر حالة للفوترة على خادم ellalin:\n{err.Message}\n\nالتحقق ضروري قبل استئناف الإصدار حتى لا تتكرر أرقام أُرسلت للهيئة.", "تنبيه");
            return (false, local, null);
        }
        return (true, local, server);
    }

    /// <summary>
    /// متابعة الإصدار على هذا الجهاز بعد التحقق من تسلسل الفوترة على خادم ellalin وحجز السلسلة له.
    /// </summary>
    private async Task ContinueHereAsync()
    {
        // When licensing is enforced, the chain must be verified remotely, so continuing without
        // the client is refused outright.
        if (LicenseManager.Instance.Enforced && !EInvoiceChainClient.Available)
        {
            ErrorPresenter.Warn("فعّل الترخيص على هذا الجهاز أولاً (الإدارة ← الترخيص)؛ التحقق من تسلسل الفوترة يتم عبر خادم ellalin.", "تنبيه");
            return;
        }
        (bool ok, EInvoiceWatermark? local, EInvoiceWatermark? server) state = default;
        // Aborts on either an exception handled by RunAsync or a failed server check.
        if (!await RunAsync(async () => state = await ServerStateAsync()) || !state.ok) return;

        // Remote verification applies only when the client is available and a local chain exists.
        // Otherwise the user is told the decision cannot be checked automatically.
        var serverChecked = EInvoiceChainClient.Available && state.local != null;
        ContinuityVerdict verdict;
        string verdictText;
        IReadOnlyList<string> missing;
        if (state.local != null && serverChecked)
        {
            (verdict, verdictText) = EInvoiceContinuity.Check(state.local, state.server);
            // A verdict that does not allow continuing stops here and points the user to
            // registering a new device.
            if (!EInvoiceContinuity.CanContinue(verdict))
            {
                ErrorPresenter.Warn(verdictText + "\n\nاستخدم «تسجيل جهاز فوترة جديد».", "لا يمكن متابعة السلسلة هنا");
                return;
            }
            // Lists document numbers the server knows but the local copy lacks, so the user sees
            // which numbers will be skipped.
            missing = EInvoiceContinuity.MissingNumbers(state.local, state.server);
            verdictText += missing.Count > 0
                ? "\n\nأرقام مستندات صدرت بعد هذه النسخة وليست فيها (ستُتخطى ولن تتكرر):\n• "
                  + string.Join("\n• ", missing)
                : "";
        }
        else
        {
            // Without a local chain there is nothing to duplicate. Without a server check the
            // decision rests on the user's confirmation alone.
            verdictText = state.local == null
                ? "لا توجد سلسلة فواتير مفعّلة على هذا الجهاز بعد، فلا خطر لتكرار التسلسل."
                : "نسخة تطوير بلا خادم تراخيص: لا يمكن التحقق آلياً، والقرار مسجّل في سجل التدقيق باسمك.";
        }

        if (!ErrorPresenter.ConfirmDanger(
                $"{verdictText}\n\nأؤكد أن الجهاز السابق لم يعد يُصدر فواتير بهذه الهوية، وأن الإصدار سيكون من هذا الجهاز فقط. متابعة؟",
                "متابعة الفوترة على هذا الجهاز"))
            return;
        if (!await RunAsync(async () =>
            {
                // The chain is claimed on the server before local state changes. A claim error is
                // rethrown as ConflictException so RunAsync reports it and ContinueHereAsync is
                // never reached.
                if (serverChecked && await EInvoiceChainClient.ClaimAsync(state.local!) is { } claimError)
                    throw new ConflictException(claimError.Code, claimError.Message);
                // Passes the server watermark, which may be null, together with whether it was
                // actually checked.
                await AppHost.Run<EInvoiceRestoreService, ContinuityVerdict>(s => s.ContinueHereAsync(state.server, serverChecked));
            }))
            return;

        // Re-reads the device so the hold clears and step 4 shows.
        var d = await AppHost.Run<EInvoiceService, EInvoiceDeviceView?>(s => s.GetDeviceAsync());
        Apply(d);
        EInvoicingBackground.Kick();
        ErrorPresenter.Info("استُؤنف إصدار الفواتير الإلكترونية على هذا الجهاز ✓\nالمستندات المعلّقة تُختم وتُرسل الآن.");
    }

    /// <summary>
    /// إيقاف الجهاز الحالي تمهيداً لتسجيل جهاز جديد برمز OTP جديد من بوابة «فاتورة»،
    /// والترقيم للجهاز الجديد يبدأ بعد آخر فاتورة معروفة.
    /// </summary>
    private async Task NewDeviceAfterRestoreAsync()
    {
        // Here the user confirms before the license check, which is the reverse of
        // ContinueHereAsync.
        if (!ErrorPresenter.ConfirmDanger(
                "سيُوقف جهاز الفوترة الحالي نهائياً، وتسجّل جهازاً جديداً لدى الهيئة برمز OTP جديد من بوابة «فاتورة».\n" +
                "الجهاز الجديد يبدأ سلسلة جديدة، وأرقام الفواتير تُتابع بعد آخر رقم معروف (لا تكرار).\n" +
                "المستندات التي لم تُختم تُختم بعد تفعيل الجهاز الجديد. متابعة؟", "تسجيل جهاز فوترة جديد"))
            return;
        if (LicenseManager.Instance.Enforced && !EInvoiceChainClient.Available)
        {
            ErrorPresenter.Warn("فعّل الترخيص على هذا الجهاز أولاً (الإدارة ← الترخيص) لمعرفة آخر أرقام الفواتير الصادرة.", "تنبيه");
            return;
        }
        EInvoiceWatermark? server = null;
        var ok = false;
        // The server watermark is needed so numbering for the new device resumes after the last
        // known number.
        if (!await RunAsync(async () =>
            {
                (ok, _, server) = await ServerStateAsync();
            }) || !ok) return;

        // A null watermark is passed when no server check was possible.
        if (!await RunAsync(() => AppHost.Run<EInvoiceRestoreService>(s => s.RetireForNewDeviceAsync(server))))
            return;

        Checks.Clear();
        Apply(null);
        ErrorPresenter.Info("أُوقف الجهاز السابق ✓\nسجّل الآن جهاز الفوترة الجديد من الخطوة 1 في هذه الشاشة.");
    }

    /// <summary>يدفع كل ما له بالجهة الآن (إصدار + إرسال) ثم يحدّث الشاشة.</summary>
    private async Task SendNowAsync()
    {
        EInvoiceProcessResult? r = null;
        // Processes pending documents now, on top of kicking the background worker.
        if (!await RunAsync(async () => r = await AppHost.Run<EInvoiceService, EInvoiceProcessResult>(s => s.ProcessAsync())))
            return;
        EInvoicingBackground.Kick();
        // Summarizes the counts from the run and appends the returned error text when there is
        // one.
        var msg = $"خُتمت {r!.Issued} · قُبلت {r.Accepted} · بتحذيرات {r.Warnings} · مرفوضة {r.Rejected} · معلقة {r.StillPending}" +
                  (r.Error != null ? "\n\n" + r.Error : "");
        ErrorPresenter.Info(msg);
        // Re-reads the device so counters such as LastIcv in StatusText are up to date.
        var d = await AppHost.Run<EInvoiceService, EInvoiceDeviceView?>(s => s.GetDeviceAsync());
        Apply(d);
    }
}
