/*
 * Lists warehouses and edits them one at a time through a shared form. Selecting a row copies its
 * code and names into the editable fields, and clearing the selection switches the form to create
 * mode. Save and toggle call the stock documents service and then reload the list, which selects
 * the same warehouse again by id. Both actions are enabled only when the session has the
 * settings.manage permission.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>إدارة المستودعات (إنشاء / تعديل اسم الرمز / إيقاف / تفعيل) — الحذف غير متاح وسجلاته تبقى كما هي.</summary>
public sealed class WarehousesViewModel : PageViewModel
{
    WarehouseRow? _selected;
    string _code = "", _nameAr = "", _nameEn = "";

    public ObservableCollection<WarehouseRow> Rows { get; } = new();
    public WarehousesViewModel(INavigator navigator) : base(navigator)
    {
        SaveCommand = new AsyncCommand(SaveAsync, () => CanManage);
        // Clearing the selection puts the form into create mode; the setter empties the fields
        // when the selection actually changes.
        NewCommand = new RelayCommand(() => Selected = null);
        ToggleCommand = new AsyncCommand(ToggleAsync, () => CanManage && Selected is not null);
    }

    public override string Title => "المستودعات";
    public bool CanManage => Session.Can("settings.manage");

    public AsyncCommand SaveCommand { get; }
    public RelayCommand NewCommand { get; }
    public AsyncCommand ToggleCommand { get; }

    public string Code { get => _code; set => Set(ref _code, value); }
    public string NameAr { get => _nameAr; set => Set(ref _nameAr, value); }
    public string NameEn { get => _nameEn; set => Set(ref _nameEn, value); }
    public bool IsEditing => Selected is not null;
    public bool IsCreating => Selected is null;
    public string FormTitle => Selected is null ? "مستودع جديد" : "تعديل «" + Selected.Name + "»";
    /// <summary>
    /// Shows the activate label only when a selected warehouse is inactive; with no selection it
    /// shows the deactivate label.
    /// </summary>
    public string ToggleText => Selected?.Data.IsActive == false ? "تفعيل المستودع" : "إيقاف المستودع";

    public WarehouseRow? Selected
    {
        get => _selected;
        set
        {
            // Fields are overwritten only on a real change, so setting the same row again leaves
            // unsaved edits in the form.
            if (!Set(ref _selected, value)) return;
            Code = value?.Code ?? "";
            NameAr = value?.Name ?? "";
            NameEn = value?.Data.NameEn ?? "";
            OnPropertyChanged(nameof(IsEditing));
            OnPropertyChanged(nameof(IsCreating));
            OnPropertyChanged(nameof(FormTitle));
            OnPropertyChanged(nameof(ToggleText));
        }
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var keep = Selected?.Data.Id;
        Rows.Clear();
        foreach (var w in await AppHost.Run((StockDocumentsService s) => s.ListWarehousesAsync()))
            Rows.Add(new WarehouseRow(w));
        // Rows are rebuilt as new objects, so the selection is found again by id. If nothing was
        // selected or the id is gone, the selection becomes null.
        Selected = Rows.FirstOrDefault(r => r.Data.Id == keep);
    });

    async Task SaveAsync()
    {
        var id = Selected?.Data.Id;
        var code = Code.Trim();
        var ar = NameAr.Trim();
        // A blank English name is sent as null rather than as an empty string.
        var en = string.IsNullOrWhiteSpace(NameEn) ? null : NameEn.Trim();
        if (await RunAsync(() => AppHost.Run((StockDocumentsService s) => s.SaveWarehouseAsync(id, code, ar, en))))
        {
            ErrorPresenter.Info(id is null ? "تم إنشاء المستودع «" + ar + "»." : "تم حفظ المستودع.", "برنامج الحسابات");
            if (id is null) Selected = null;
            await LoadAsync();
        }
    }

    async Task ToggleAsync()
    {
        if (Selected is not { } row) return;
        // The action is the opposite of the current state, read from the row before the
        // confirmation prompt.
        var activate = !row.Data.IsActive;
        if (!ErrorPresenter.Confirm((activate ? "تفعيل" : "إيقاف") + " المستودع «" + row.Name + "»؟", "تأكيد")) return;
        // The list is reloaded only on success, so the label and state shown come from the service
        // rather than from a local flip.
        if (await RunAsync(() => AppHost.Run((StockDocumentsService s) => s.SetWarehouseActiveAsync(row.Data.Id, activate))))
            await LoadAsync();
    }
}
