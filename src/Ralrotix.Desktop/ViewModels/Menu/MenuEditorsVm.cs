/*
 * Row models for checkbox pickers that attach menu items or categories to a group. Each row keeps
 * its own checked flag and runs a callback supplied by its owner whenever that flag changes. The
 * preset record holds a group's name, mode, maximum and option names.
 */
using System.Windows;
using Ralrotix.Application.FoodService;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>Group preset for the builder: name, mode, maximum and options.</summary>
public sealed record FsGroupPreset(string Name, int Mode, int Max, params string[] Options);

/// <summary>One checkbox row for attaching a menu item to a group/value.</summary>
public sealed class FsLinkRow : ObservableObject
{
    public FsLinkRow(MenuItemView item, bool isChecked, Action changed)
    {
        _changed = changed;
        // Sets the field directly rather than through IsChecked, so the starting state does not
        // fire the change callback.
        _checked = isChecked;
        Item = item;
    }

    public MenuItemView Item { get; }
    public string Name => Item.Name;
    /// <summary>
    /// Adds an extra marker after the price only when the item is not on the menu.
    /// </summary>
    public string Info => $"{Item.Category} · {Display.Money(Item.Price)} ر.س"
        + (Item.OnMenu ? "" : " · مخفي");
    private readonly Action _changed;
    private bool _checked;
    public bool IsChecked
    {
        get => _checked;
        // The callback runs only when Set returns true, so assigning the current value again does
        // nothing.
        set { if (Set(ref _checked, value)) _changed(); }
    }
}

/// <summary>Category row for the category-link picker.</summary>
public sealed class FsCategoryLinkRow : ObservableObject
{
    private readonly Action _changed;
    private bool _checked;

    public FsCategoryLinkRow(Guid id, string name, int count, bool isChecked, Action changed)
    {
        Id = id;
        Name = name;
        // Built once here, so the text does not follow later changes to the count.
        CountText = $"{count} صنف";
        _checked = isChecked;
        _changed = changed;
    }

    public Guid Id { get; }
    public string Name { get; }
    public string CountText { get; }

    public bool IsChecked
    {
        get => _checked;
        set { if (Set(ref _checked, value)) _changed(); }
    }
}
