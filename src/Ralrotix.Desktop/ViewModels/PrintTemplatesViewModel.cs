using Ralrotix.Application.Printing;
using Ralrotix.Desktop.Controls;
using Ralrotix.Desktop.Infrastructure;
using Microsoft.Win32;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>A brand-colour preset shown as a swatch; each names its Arabic colour.</summary>
public sealed record ColorSwatch(string Hex, string Name);

/// <summary>
/// Chooses the invoice template and the header artwork — the seller's logo plus an
/// accent colour. Settings are tenant-wide, so every device prints with the saved choice.
/// </summary>
public sealed class PrintTemplatesViewModel : PageViewModel
{
    public PrintTemplatesViewModel(INavigator navigator) : base(navigator)
    {
        // Save stays disabled until some setting differs from what was last loaded or saved.
        SaveCommand = new AsyncCommand(SaveAsync, () => CanManage && _dirty);
        PickLogoCommand = new RelayCommand(PickLogo, () => CanManage);
        // An empty array, unlike null, tells the save to delete the stored logo.
        RemoveLogoCommand = new RelayCommand(() => { _logoChange = Array.Empty<byte>(); Logo = null; },
            () => CanManage && _logo is not null);
        // Parameters that are not a ColorSwatch are ignored.
        PickColorCommand = new RelayCommand(p => { if (p is ColorSwatch s) AccentColor = s.Hex; });
    }

    public override string Title => "قوالب الفاتورة";

    /// <summary>Whether the user may change the print settings.</summary>
    public bool CanManage => Session.Can("settings.manage");

    /// <summary>The seller's legal name, as printed on the supplier block of the invoice.</summary>
    public string SellerName => Session.TenantName;

    /// <summary>The available layouts, in catalog order.</summary>
    public IReadOnlyList<InvoiceTemplateInfo> Templates => InvoiceTemplateInfo.All;

    private InvoiceTemplateInfo _template = InvoiceTemplateInfo.All[0];
    public InvoiceTemplateInfo Template
    {
        get => _template;
        // Null is ignored. Only a real change marks the page dirty.
        set { if (value is not null && Set(ref _template, value)) Changed(); }
    }

    /// <summary>Quick-pick brand colours.</summary>
    public IReadOnlyList<ColorSwatch> Swatches { get; } = new[]
    {
        new ColorSwatch("#0F8A4B", "أخضر الواحة"),
        new ColorSwatch("#1A5FB4", "أزرق"),
        new ColorSwatch("#0E7C86", "فيروزي"),
        new ColorSwatch("#6A3FA0", "بنفسجي"),
        new ColorSwatch("#B3261E", "عنابي"),
        new ColorSwatch("#C25E00", "برتقالي"),
        new ColorSwatch("#8C6D1F", "ذهبي"),
        new ColorSwatch("#37474F", "رمادي داكن"),
        new ColorSwatch("#1C2420", "أسود"),
    };

    private string _accent = PrintSettingsView.Default.AccentColor;
    /// <summary>Normalised to <c>#RRGGBB</c> (uppercase, with leading hash).</summary>
    public string AccentColor
    {
        get => _accent;
        set
        {
            // Input is kept even when invalid so typing can continue. For example " 0f8a4b "
            // becomes "#0F8A4B". Other lengths stay as typed and fail AccentValid.
            var v = (value ?? "").Trim().ToUpperInvariant();
            if (v.Length == 6 && !v.StartsWith('#')) v = "#" + v;
            if (Set(ref _accent, v)) Changed();
        }
    }

    /// <summary>Whether <see cref="AccentColor"/> is a usable <c>#RRGGBB</c> value.</summary>
    public bool AccentValid => _accent.Length == 7
        && _accent[0] == '#'
        && _accent.Substring(1).All(Uri.IsHexDigit);

    private byte[]? _logo;
    /// <summary>Current logo preview (png/jpeg). Null when none is set.</summary>
    public byte[]? Logo
    {
        get => _logo;
        private set
        {
            // HasLogo derives from the field, so it has to be raised here as well.
            if (Set(ref _logo, value)) { OnPropertyChanged(nameof(HasLogo)); Changed(); }
        }
    }

    public bool HasLogo => _logo is not null;

    // null = no new bytes to send; an empty array removes the logo.
    private byte[]? _logoChange;

    private string _footer = "";
    /// <summary>Free-text closing note.</summary>
    public string FooterText
    {
        get => _footer;
        set { if (Set(ref _footer, value ?? "")) Changed(); }
    }

    private string _bank = "";
    /// <summary>Bank / IBAN block for the footer. Blank shows nothing.</summary>
    public string BankDetails
    {
        get => _bank;
        set { if (Set(ref _bank, value ?? "")) Changed(); }
    }

    private bool _amountInWords = true;
    /// <summary>Reads the invoice total in Arabic below the grand total.</summary>
    public bool ShowAmountInWords
    {
        get => _amountInWords;
        set { if (Set(ref _amountInWords, value)) Changed(); }
    }

    private bool _signatures;
    /// <summary>Adds prepared-by / customer signature lines beneath the footer.</summary>
    public bool ShowSignatures
    {
        get => _signatures;
        set { if (Set(ref _signatures, value)) Changed(); }
    }

    private string? _saved;
    public string? SavedMessage { get => _saved; private set => Set(ref _saved, value); }
    private bool _dirty;

    /// <summary>
    /// Everything the printer draws in this configuration, as it stands, so the layout
    /// preview and the printed paper cannot disagree. Blank texts are passed as null.
    /// </summary>
    public PrintSettingsView Snapshot => new(
        _template.Value,
        AccentValid ? _accent : PrintSettingsView.Default.AccentColor,
        _logo,
        string.IsNullOrWhiteSpace(_footer) ? null : _footer.Trim(),
        string.IsNullOrWhiteSpace(_bank) ? null : _bank.Trim(),
        _amountInWords,
        _signatures);

    public AsyncCommand SaveCommand { get; }
    public RelayCommand PickLogoCommand { get; }
    public RelayCommand PickColorCommand { get; }

    public override string? UnsavedChangesWarning =>
        !_dirty ? null : "لم تُحفظ تغييرات قوالب الفاتورة.";
    public RelayCommand RemoveLogoCommand { get; }

    /// <summary>
    /// Any edit clears the saved notice. AccentValid and Snapshot derive from the fields, so both
    /// are re-raised.
    /// </summary>
    private void Changed()
    {
        _dirty = true;
        SavedMessage = null;
        OnPropertyChanged(nameof(AccentValid));
        OnPropertyChanged(nameof(Snapshot));
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Fields are written directly so loading does not go through Changed() and mark the page
        // dirty. Each property is raised once at the end.
        var s = await AppHost.Run((PrintSettingsService x) => x.GetAsync());
        // Snap to the catalog entry for the stored layout.
        _template = InvoiceTemplateInfo.Of(s.Template);
        // The stored colour is taken as is, without the setter's normalising.
        _accent = s.AccentColor;
        _logo = s.Logo;
        // Drops any logo picked before the reload so it is not sent on the next save.
        _logoChange = null;
        _footer = s.FooterText ?? "";
        _bank = s.BankDetails ?? "";
        _amountInWords = s.ShowAmountInWords;
        _signatures = s.ShowSignatures;
        _dirty = false;
        foreach (var p in new[] { nameof(Template), nameof(AccentColor), nameof(AccentValid), nameof(Logo),
                                   nameof(HasLogo), nameof(FooterText), nameof(BankDetails),
                                   nameof(ShowAmountInWords), nameof(ShowSignatures), nameof(Snapshot) })
            OnPropertyChanged(p);
    });

    private void PickLogo()
    {
        var dlg = new OpenFileDialog { Filter = "صور (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Downscaled at load: the header block is small and every preview repaints
            // from these bytes.
            var bytes = ImageTools.LoadThumbnail(dlg.FileName, 600, 307200);
            // Held as the pending upload. The Logo setter marks the page dirty.
            _logoChange = bytes;
            Logo = bytes;
        }
        catch (Exception ex)
        {
            // A file that cannot be read leaves the current logo and pending change untouched.
            ErrorPresenter.Warn("تعذر قراءة الصورة. اختر صورة PNG أو JPG سليمة.\n" + ex.Message, "تنبيه");
        }
    }

    private async Task SaveAsync()
    {
        // An invalid colour is never sent. The preview falls back to the default colour instead.
        if (!AccentValid)
        {
            ErrorPresenter.Warn("اللون غير صالح. اختر لوناً من اللوحة أو اكتبه بالصيغة \u200E#RRGGBB.", "تنبيه");
            return;
        }
        // Footer and bank text go untrimmed, unlike Snapshot, which trims them and turns blanks
        // into null.
        var input = new PrintSettingsInput(_template.Value, _accent, _footer, _bank,
            _amountInWords, _signatures);
        // Captured before the await so the call sends the logo state as of pressing Save.
        var logo = _logoChange;
        var ok = await RunAsync(() => AppHost.Run((PrintSettingsService s) => s.SaveAsync(input, logo)));
        // On failure the page stays dirty and the pending logo is kept, so Save can be retried.
        if (ok)
        {
            _logoChange = null;
            _dirty = false;
            SavedMessage = "حُفظت الإعدادات. ستُطبع كل الفواتير بهذا القالب على جميع الأجهزة.";
        }
    }
}
