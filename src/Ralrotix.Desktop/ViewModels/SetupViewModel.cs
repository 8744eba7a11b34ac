/*
 * Collects a new business's details across three wizard steps, indexed by Step from 0 to 2, and
 * turns them into one setup request. Next validates only the current step and advances when
 * ValidateStep finds no error, while Back clears the error and steps back. FinishAsync checks the
 * owner step and the password pair, trims or nulls each text field through N, and calls the setup
 * service inside RunAsync. Once the service returns, the result is kept in Result and the tenant
 * code and lower-cased owner user name are saved to the app settings.
 */
using Ralrotix.Application.Setup;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// New tenant onboarding wizard: business identity → address, branch &amp; fiscal year → owner account.
/// On success the business and its owner account exist and the sign-in details are remembered.
/// </summary>
public sealed class SetupViewModel : BusyViewModel
{
    public SetupViewModel()
    {
        Languages = [new LanguageOption("ar", "العربية"), new LanguageOption("en", "English")];
        // Arabic is first in Languages, so it becomes the preselected language.
        _language = Languages[0];

        // Next is enabled only on steps 0 and 1, because the last step ends through FinishAsync
        // instead. Back needs Step above 0, and both commands are disabled while IsBusy.
        NextCommand = new RelayCommand(Next, () => !IsBusy && Step < 2);
        BackCommand = new RelayCommand(() => { Error = null; Step--; }, () => !IsBusy && Step > 0);
    }

    public IReadOnlyList<LanguageOption> Languages { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public TenantSetupResult? Result { get; private set; }

    // --- wizard step ---
    private int _step;
    public int Step
    {
        get => _step;
        // The step-dependent flags and the title are raised only when the value actually changed.
        set { if (!Set(ref _step, value)) return; OnPropertyChanged(nameof(IsStep1)); OnPropertyChanged(nameof(IsStep2)); OnPropertyChanged(nameof(IsStep3)); OnPropertyChanged(nameof(StepTitle)); OnPropertyChanged(nameof(ShowNext)); }
    }
    public bool IsStep1 => Step == 0;
    public bool IsStep2 => Step == 1;
    public bool IsStep3 => Step == 2;
    public bool ShowNext => Step < 2;
    /// <summary>
    /// Any step other than 0 or 1 gets the third title.
    /// </summary>
    public string StepTitle => Step switch { 0 => "الخطوة 1 من 3 — بيانات المنشأة", 1 => "الخطوة 2 من 3 — العنوان الوطني والسنة المالية", _ => "الخطوة 3 من 3 — حساب المالك" };

    // --- step 1: business identity ---
    private string _legalNameAr = "";
    public string LegalNameAr { get => _legalNameAr; set => Set(ref _legalNameAr, value); }
    private string _legalNameEn = "";
    public string LegalNameEn { get => _legalNameEn; set => Set(ref _legalNameEn, value); }
    private string _tradeName = "";
    public string TradeName { get => _tradeName; set => Set(ref _tradeName, value); }
    private string _cr = "";
    public string CommercialRegistration { get => _cr; set => Set(ref _cr, value); }
    private bool _vatRegistered = true;
    public bool VatRegistered { get => _vatRegistered; set => Set(ref _vatRegistered, value); }
    private string _vatNumber = "";
    public string VatNumber { get => _vatNumber; set => Set(ref _vatNumber, value); }
    private LanguageOption _language;
    public LanguageOption Language { get => _language; set => Set(ref _language, value); }

    // --- step 2: address + branch + fiscal year ---
    private string _building = "", _street = "", _district = "", _city = "", _postal = "", _additional = "";
    public string BuildingNumber { get => _building; set => Set(ref _building, value); }
    public string StreetName { get => _street; set => Set(ref _street, value); }
    public string District { get => _district; set => Set(ref _district, value); }
    public string City { get => _city; set => Set(ref _city, value); }
    public string PostalCode { get => _postal; set => Set(ref _postal, value); }
    public string AdditionalNumber { get => _additional; set => Set(ref _additional, value); }

    private string _branchName = "الفرع الرئيسي";
    public string BranchName { get => _branchName; set => Set(ref _branchName, value); }

    /// <summary>
    /// Defaults the fiscal year start to January 1 of the current year.
    /// </summary>
    private DateTime? _fiscalStart = new(DateTime.Today.Year, 1, 1);
    public DateTime? FiscalYearStart { get => _fiscalStart; set => Set(ref _fiscalStart, value); }

    // --- step 3: owner ---
    private string _ownerUser = "", _ownerName = "", _ownerEmail = "", _ownerPhone = "";
    public string OwnerUserName { get => _ownerUser; set => Set(ref _ownerUser, value); }
    public string OwnerDisplayName { get => _ownerName; set => Set(ref _ownerName, value); }
    public string OwnerEmail { get => _ownerEmail; set => Set(ref _ownerEmail, value); }
    public string OwnerPhone { get => _ownerPhone; set => Set(ref _ownerPhone, value); }

    /// <summary>
    /// Trims the text and turns empty or whitespace-only input into null. For example, "  12 "
    /// becomes "12" and "   " becomes null, so optional fields are sent as missing rather than
    /// blank.
    /// </summary>
    private static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private void Next()
    {
        // Only the step being left is checked. A failing check keeps Step unchanged and shows its
        // message.
        Error = ValidateStep(Step);
        if (Error is null) Step++;
    }

    /// <summary>
    /// Each arm returns the message of the first failing check, in the order written, or null when
    /// the step passes. The commercial registration, building, postal and additional numbers are
    /// optional but are checked when filled. The VAT number and the full national address become
    /// required only when VatRegistered is set.
    /// </summary>
    private string? ValidateStep(int step) => step switch
    {
        0 =>
            N(LegalNameAr) is null ? "أدخل الاسم النظامي للمنشأة بالعربية."
            : N(TradeName) is null ? "أدخل الاسم التجاري."
            : N(CommercialRegistration) is { } cr && !SaudiIdentifiers.IsValidCommercialRegistration(cr) ? "رقم السجل التجاري يجب أن يكون 10 أرقام."
            : VatRegistered && !SaudiIdentifiers.IsValidVatNumber(N(VatNumber)) ? "الرقم الضريبي يجب أن يكون 15 رقماً يبدأ وينتهي بالرقم 3."
            : null,
        1 =>
            N(BuildingNumber) is { } bn && !SaudiIdentifiers.IsDigits(bn, 4) ? "رقم المبنى 4 أرقام."
            : N(PostalCode) is { } pc && !SaudiIdentifiers.IsDigits(pc, 5) ? "الرمز البريدي 5 أرقام."
            : N(AdditionalNumber) is { } an && !SaudiIdentifiers.IsDigits(an, 4) ? "الرقم الإضافي 4 أرقام."
            : VatRegistered && (N(BuildingNumber) is null || N(StreetName) is null || N(District) is null || N(City) is null || N(PostalCode) is null)
                ? "للمنشأة المسجلة في الضريبة: أكمل العنوان الوطني (المبنى، الشارع، الحي، المدينة، الرمز البريدي) لأنه مطلوب في الفواتير الضريبية."
            : FiscalYearStart is null ? "اختر تاريخ بداية السنة المالية."
            : N(BranchName) is null ? "أدخل اسم الفرع الرئيسي."
            : null,
        _ =>
            N(OwnerDisplayName) is null ? "أدخل اسم المالك."
            : N(OwnerUserName) is null ? "أدخل اسم مستخدم للدخول (حروف لاتينية وأرقام)."
            : null,
    };

    /// <summary>
    /// Only the owner step is rechecked here. Steps 0 and 1 rely on having passed through Next.
    /// </summary>
    public async Task<bool> FinishAsync(string password, string confirm)
    {
        Error = ValidateStep(2);
        if (Error is not null) return false;
        // The two passwords must match exactly, with an ordinal string comparison, before any
        // request is built.
        if (password != confirm) { Error = "كلمتا المرور غير متطابقتين."; return false; }

        // AddressInput's fields are optional — N drops empty/whitespace ("" vs null).
        var request = new TenantSetupRequest(
            LegalNameAr.Trim(),
            N(LegalNameEn),
            TradeName.Trim(),
            N(CommercialRegistration),
            VatRegistered,
            VatRegistered ? N(VatNumber) : null,
            new AddressInput(N(BuildingNumber), N(StreetName), N(District), N(City), N(PostalCode), N(AdditionalNumber)),
            BranchName.Trim(),
            Display.ToDateOnly(FiscalYearStart),
            OwnerUserName.Trim(),
            OwnerDisplayName.Trim(),
            N(OwnerEmail),
            N(OwnerPhone),
            password,
            "SAR",
            Language.Code);

        var ok = await RunAsync(async () =>
        {
            // If SetupAsync throws, the settings lines below are skipped, so no sign-in details
            // are saved for a failed setup.
            Result = await AppHost.Run((TenantSetupService s) => s.SetupAsync(request));
            // Remember where to sign in next time.
            App.Settings.LastTenantCode = Result.TenantCode;
            // The user name is stored lower-cased with invariant culture rules.
            App.Settings.LastUserName = OwnerUserName.Trim().ToLowerInvariant();
            App.Settings.Save();
        });
        // Returns whatever RunAsync reports for the whole block.
        return ok;
    }
}
