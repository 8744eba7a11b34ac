/*
 * Editable grid rows for kitchen stations and dining tables. Each setter goes through Set, so the
 * grid is notified of edits. Sort and Seats are held as strings so the user can type freely; they
 * start at "0" and "4", and new rows start active.
 */
using Ralrotix.Application.FoodService;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>صف في جدول المحطات.</summary>
public sealed class FsStationRow : ObservableObject
{
    public Guid? Id { get; init; }
    public string Code { get => _code; set => Set(ref _code, value); }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Sort { get => _sort; set => Set(ref _sort, value); }
    public bool IsActive { get => _active; set => Set(ref _active, value); }
    /// <summary>
    /// A row with no Id has not been saved yet.
    /// </summary>
    public bool IsNew => Id is null;
    private string _code = "", _name = "", _sort = "0";
    private bool _active = true;
}

/// <summary>صف في جدول الطاولات.</summary>
public sealed class FsTableRow : ObservableObject
{
    public Guid? Id { get; init; }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Area { get => _area; set => Set(ref _area, value); }
    public string Seats { get => _seats; set => Set(ref _seats, value); }
    public string Sort { get => _sort; set => Set(ref _sort, value); }
    public bool IsActive { get => _active; set => Set(ref _active, value); }
    private string _name = "", _area = "", _seats = "4", _sort = "0";
    private bool _active = true;
}
