using System.Windows.Input;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>التنقل بين الشاشات (ينفّذه MainViewModel).</summary>
public interface INavigator
{
    void Navigate(PageViewModel page);
    void NavigateTo(string key);
    void Close(PageViewModel page);
}

/// <summary>شاشة تنفّذ أعمالاً غير متزامنة مع حالة انشغال ورسالة خطأ.</summary>
public abstract class BusyViewModel : ObservableObject
{
    public bool IsBusy
    {
        get;
        // Changing the busy state makes WPF re-query every command's CanExecute, so commands whose
        // predicate reads IsBusy switch on or off straight away.
        protected set { if (Set(ref field, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public string? Error { get; protected set => Set(ref field, value); }

    /// <summary>
    /// ينفّذ العمل ويرجع false عند الفشل.
    /// <paramref name="busy"/>: يظهر الانشغال (ويُعطّل الأوامر) أثناء التنفيذ.
    /// <paramref name="notify"/>: الخطأ يُعرض في نافذة؛ وإلا يبقى في <see cref="Error"/> داخل الشاشة.
    /// </summary>
    protected async Task<bool> RunAsync(Func<Task> action, bool busy = true, bool notify = true)
    {
        // Error is cleared before each run so a message from an earlier failure never stays on
        // screen after a later success.
        Error = null;
        if (busy) IsBusy = true;
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            if (notify)
                ErrorPresenter.Show(ex);
            else
            {
                // When notify is off, business errors go only to Error. Any other exception is
                // also written to the file log under this screen's type name.
                if (!ErrorPresenter.IsBusinessError(ex)) FileLog.Error(GetType().Name, ErrorPresenter.Unwrap(ex));
                Error = ErrorPresenter.MessageOf(ex);
            }
            return false;
        }
        finally
        {
            // This sits in finally so the busy state is reset whether the action succeeds or
            // throws.
            if (busy) IsBusy = false;
        }
    }
}
