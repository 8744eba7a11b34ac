/*
 * Shows the chart of accounts as a tree and lets the user add, rename or deactivate accounts
 * through AccountService. LoadAsync fetches a flat list and links each account under its ParentId,
 * ordered by code. It keeps the flat list in _all so child codes can be suggested. Selecting a
 * node fills the rename fields, sets the parent for a new account, and proposes the next child
 * code. Every change goes through the service and then reloads the whole tree. All commands except
 * refresh need the "accounts.manage" permission.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Accounting;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Fiscal;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// دليل الحسابات شجرةً من حسابات رئيسية وفرعية: إضافة حساب تحت رئيسٍ محدد أو في المستوى
/// الأول، وإعادة تسمية الحساب المحدد أو إيقافه.
/// </summary>
public sealed class AccountsViewModel : PageViewModel
{
    private AccountNode? _selected;
    private bool _asRoot;
    private AccountTypeOption _newType;
    private string _newCode = "";
    private string _newNameAr = "", _newNameEn = "";
    private string _editNameAr = "", _editNameEn = "";
    private string _summary = "";
    private bool _newIsPostable = true;
    /// <summary>
    /// Flat list from the last load. SuggestChildCode finds siblings here, so a suggestion is only
    /// as fresh as the last LoadAsync.
    /// </summary>
    private List<AccountView> _all = [];

    public ObservableCollection<AccountNode> Roots { get; } = new();

    public AccountsViewModel(INavigator navigator) : base(navigator)
    {
        // Types is assigned by its initializer before this body runs, so the first enum value
        // becomes the default type for new root accounts.
        _newType = Types[0];
        AddCommand = new AsyncCommand(AddAsync, () => CanManage);
        RenameCommand = new AsyncCommand(RenameAsync, () => CanManage && Selected != null);
        // Deactivation is offered only for an active account that is not a system account.
        DeactivateCommand = new AsyncCommand(DeactivateAsync,
            () => CanManage && Selected is { Data: { IsActive: true, IsSystem: false } });
        RefreshCommand = new AsyncCommand(LoadAsync);
    }

    public override string Title => "دليل الحسابات";
    public bool CanManage => Session.Can("accounts.manage");

    public IReadOnlyList<AccountTypeOption> Types { get; } =
        [.. Enum.GetValues<AccountType>().Select(t => new AccountTypeOption(t, Display.Of(t)))];

    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public AsyncCommand AddCommand { get; }
    public AsyncCommand RenameCommand { get; }
    public AsyncCommand DeactivateCommand { get; }
    public AsyncCommand RefreshCommand { get; }

    public AccountNode? Selected
    {
        get => _selected;
        set
        {
            // When Set reports no change, the edit fields and the suggested code are left as the
            // user typed them.
            if (!Set(ref _selected, value)) return;
            EditNameAr = value?.Data.NameAr ?? "";
            EditNameEn = value?.Data.NameEn ?? "";
            // الترقيم يقترح تحت الحساب الرئيسي المحدد مباشرة.
            if (value is { Data.IsPostable: false } && !AsRoot) NewCode = SuggestChildCode(value.Data);
            OnPropertyChanged(nameof(ParentText));
            OnPropertyChanged(nameof(SelectedDetails));
        }
    }

    /// <summary>أين سيُضاف الحساب الجديد، ليعرف المحاسب أعلى أي بند ترقّمه.</summary>
    public string ParentText => AsRoot ? "حساب رئيسي في المستوى الأول"
        : Selected is { Data.IsPostable: false } s ? $"تحت: {s.Display}"
        : Selected is null ? "اختر حساباً رئيسياً من الشجرة"
        : "الحساب المحدد فرعي ولا يقبل حسابات تحته";

    /// <summary>
    /// Example: an active non-system header account at level 2 gives "النوع: &lt;type&gt; · رئيسي ·
    /// المستوى 2" with no extra suffixes.
    /// </summary>
    public string SelectedDetails =>
        Selected is { } s ? $"النوع: {Display.Of(s.Data.Type)} · {s.Kind} · المستوى {s.Data.Level}"
                           + (s.Data.IsSystem ? " · مرتبط بعمليات آلية" : "")
                           + (s.Data.IsActive ? "" : " · موقوف") : "";

    /// <summary>حساب جديد في المستوى الأول بدلاً من فرعٍ تحت المحدد.</summary>
    public bool AsRoot { get => _asRoot; set { if (Set(ref _asRoot, value)) { OnPropertyChanged(nameof(ParentText)); if (value) NewCode = ""; } } }

    public string NewCode { get => _newCode; set => Set(ref _newCode, value); }
    public string NewNameAr { get => _newNameAr; set => Set(ref _newNameAr, value); }
    public string NewNameEn { get => _newNameEn; set => Set(ref _newNameEn, value); }
    public bool NewIsPostable { get => _newIsPostable; set => Set(ref _newIsPostable, value); }
    public AccountTypeOption NewType { get => _newType; set => Set(ref _newType, value); }

    public string EditNameAr { get => _editNameAr; set => Set(ref _editNameAr, value); }
    public string EditNameEn { get => _editNameEn; set => Set(ref _editNameEn, value); }

    /// <summary>
    /// Nodes are rebuilt from scratch, so the selection is remembered by Id and mapped to the new
    /// node afterwards.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        var selectedId = Selected?.Data.Id;
        var views = await AppHost.Run<AccountService, IReadOnlyList<AccountView>>(s => s.ListAsync());
        _all = [.. views];

        // Every account gets its node first, so a child can be attached even when its parent is
        // visited later.
        var nodes = _all.ToDictionary(a => a.Id, a => new AccountNode(a));
        Roots.Clear();
        // الترتيب بالكود يُبقي الحساب و أبناءه متجاورين، فلا حاجة لترتيبٍ بعد بناء الشجرة.
        foreach (var a in _all.OrderBy(a => a.Code, StringComparer.Ordinal))
        {
            var node = nodes[a.Id];
            // An account whose parent is missing from the list is shown at the top level instead
            // of being dropped.
            if (a.ParentId is { } pid && nodes.TryGetValue(pid, out var parent)) parent.Children.Add(node);
            else Roots.Add(node);
        }
        // Only the first level is expanded, because nodes start collapsed.
        foreach (var r in Roots) r.IsExpanded = true;

        // Re-selecting the new node runs the Selected setter again, which refreshes the edit
        // fields and the suggested code from the reloaded data.
        if (selectedId is { } sid && nodes.TryGetValue(sid, out var again)) Selected = again;
        Summary = $"{_all.Count} حساباً · {_all.Count(a => a.IsPostable)} قابل للترحيل";
    });

    /// <summary>
    /// كود الفرع المقترح تحت رئيسٍ معيّن: التالي لأعلى كود شقيقٍ موجود، أو «رقم الأب + 01»
    /// إن لم يكن له أبناء.
    /// </summary>
    private string SuggestChildCode(AccountView parent)
    {
        // Siblings include deactivated accounts, so their codes are never suggested again.
        var siblingCodes = _all.Where(a => a.ParentId == parent.Id).Select(a => a.Code).ToList();
        // Width is the suffix length of the longest sibling. Example: parent "11" with siblings
        // "1101" and "1102" gives width 2.
        var width = siblingCodes.Count > 0 ? siblingCodes.Max(c => c.Length) - parent.Code.Length : 2;
        if (width <= 0) width = 2;

        // A suffix that is not plain digits counts as 0. NumberStyles.None rejects signs and
        // spaces. Example: suffixes "01" and "02" give next = 3, so the result is "1103".
        var next = (siblingCodes.Select(c => long.TryParse(c[parent.Code.Length..], System.Globalization.NumberStyles.None,
                                                            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0).DefaultIfEmpty(0).Max()) + 1;
        // PadLeft never truncates. After "1199" the suggestion is "11100", which is longer than
        // its siblings.
        return parent.Code + next.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(width, '0');
    }

    private async Task AddAsync()
    {
        // A root account has no parent code. Only a root sends a type; a child sends null.
        string? parentCode = AsRoot ? null : Selected?.Code;
        if (!AsRoot && Selected is null)
        {
            ErrorPresenter.Warn("اختر الحساب الرئيسي من الشجرة أولاً، أو فعّل «حساب في المستوى الأول».", "تنبيه");
            return;
        }
        // The code is trimmed, and a blank English name is sent as null.
        var cmd = new CreateAccountCommand(NewCode.Trim(), NewNameAr, string.IsNullOrWhiteSpace(NewNameEn) ? null : NewNameEn,
                                           parentCode, AsRoot ? NewType.Type : null, NewIsPostable, null);
        // When the create fails, the form keeps its values so the user can correct them.
        if (!await RunAsync(() => AppHost.Run<AccountService, Guid>(s => s.CreateAsync(cmd)))) return;
        // The code field is not cleared here. It is replaced below with the next suggestion once
        // the reload includes the new account.
        NewNameAr = NewNameEn = "";
        await LoadAsync();
        if (Selected is { Data.IsPostable: false }) NewCode = SuggestChildCode(Selected.Data);
    }

    private async Task RenameAsync()
    {
        if (Selected is null) return;
        // The values are copied before the async call, so edits made while it runs do not change
        // the request.
        var id = Selected.Data.Id; var ar = EditNameAr; var en = string.IsNullOrWhiteSpace(EditNameEn) ? null : EditNameEn;
        if (await RunAsync(() => AppHost.Run<AccountService>(s => s.RenameAsync(id, ar, en)))) await LoadAsync();
    }

    private async Task DeactivateAsync()
    {
        if (Selected is null) return;
        if (!ErrorPresenter.Confirm($"إيقاف الحساب «{Selected.Display}»؟ لن يقبل ترحيلات جديدة، وتبقى أرصدته في التقارير.", "تأكيد")) return;
        var id = Selected.Data.Id;
        if (await RunAsync(() => AppHost.Run<AccountService>(s => s.DeactivateAsync(id)))) await LoadAsync();
    }
}

/// <summary>عقدة في شجرة الحسابات، قابلة للطي والتمديد.</summary>
public sealed class AccountNode(AccountView data) : ObservableObject
{
    /// <summary>
    /// Nodes start collapsed. LoadAsync expands only the roots.
    /// </summary>
    private bool _isExpanded;

    public AccountView Data { get; } = data;
    public string Code => Data.Code;
    public string Display => $"{Data.Code}   {Data.NameAr}";
    public string Kind => Data.IsPostable ? "فرعي" : "رئيسي";
    public string Status => Data.IsActive ? "" : "موقوف";
    public ObservableCollection<AccountNode> Children { get; } = new();

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
}

/// <summary>
/// Pairs each account type with its display name for the type picker.
/// </summary>
public sealed record AccountTypeOption(AccountType Type, string Name);

/// <summary>صف فترة مالية ضمن سنتها، للعرض.</summary>
public sealed record PeriodRow(Guid Id, Guid YearId, string YearName, int Number,
                               DateOnly Start, DateOnly End, FiscalStatus Status)
{
    /// <summary>
    /// Start and end dates are formatted through the shared Display helper.
    /// </summary>
    public string Range => $"{Display.Date(Start)} — {Display.Date(End)}";
    public string StatusText => Display.Of(Status);
    /// <summary>
    /// True only for the Open status. Every other fiscal status counts as not open.
    /// </summary>
    public bool IsOpen => Status == FiscalStatus.Open;
}
