using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// A document screen (tab).
/// </summary>
public abstract class PageViewModel(INavigator navigator) : BusyViewModel
{
    protected INavigator Navigator { get; } = navigator;
    protected DesktopSession Session => AppHost.Session;

    public abstract string Title { get; }

    public virtual Task LoadAsync() => Task.CompletedTask;
    public virtual Task OnActivatedAsync() => Task.CompletedTask;

    /// <summary>
    /// nameof(PageTab.Title) and nameof(PageViewModel.Title) are both "Title", so the handler on
    /// PageTab picks this change up and refreshes the tab header.
    /// </summary>
    protected void RaiseTitleChanged() => OnPropertyChanged(nameof(PageTab.Title));

    /// <summary>
    /// Message shown when trying to close the page (or the app) while it has data entered
    /// that hasn't been saved yet. <c>null</c> (the default) means nothing to warn about.
    /// </summary>
    public virtual string? UnsavedChangesWarning => null;
}

/// <summary>A screen shortcut in the sidebar.</summary>
public sealed class NavItem(string key, string title, string icon, string? permission,
    Func<INavigator, PageViewModel> factory) : ObservableObject
{
    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Icon { get; } = icon;
    public string? Permission { get; } = permission;
    public Func<INavigator, PageViewModel> Factory { get; } = factory;
    /// <summary>
    /// This is assigned after construction and stays null until then, so it must be set before the
    /// item is bound.
    /// </summary>
    public RelayCommand Command { get; set; } = null!;
}

/// <summary>A group of sidebar screens.</summary>
public sealed class NavGroup(string title, string icon, IReadOnlyList<NavItem> items)
{
    public string Title { get; } = title;
    public string Icon { get; } = icon;
    public IReadOnlyList<NavItem> Items { get; } = items;
}

/// <summary>A document tab holding a page.</summary>
public sealed class PageTab : ObservableObject
{
    public PageTab(PageViewModel page, string key, bool isClosable, Action<PageTab> close)
    {
        Page = page;
        Key = key;
        IsClosable = isClosable;
        // The tab passes itself to the owner's callback, and the owner decides how to remove it.
        CloseCommand = new RelayCommand(() => close(this));
        // The handler is attached to the page, so it lives as long as the page does.
        page.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PageViewModel.Title)) OnPropertyChanged(nameof(Title)); };
    }

    public PageViewModel Page { get; }
    public string Key { get; }
    public bool IsClosable { get; }
    public bool IsLoaded { get; set; }
    public string Title => Page.Title;
    public RelayCommand CloseCommand { get; }
}
