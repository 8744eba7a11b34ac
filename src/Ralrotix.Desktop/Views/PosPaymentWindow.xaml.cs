using System.Windows;
using System.Windows.Controls;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.ViewModels;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Desktop.Views;

/// <summary>دفع فاتورة نقطة البيع: نقداً (المستلم والباقي)، بالشبكة، أو مختلط. null عند الإلغاء.</summary>
public partial class PosPaymentWindow : Window
{
    private decimal _total;
    private SettlementType _method;
    private PosPayment? _result;

    private PosPaymentWindow() => InitializeComponent();

    public static PosPayment? Ask(decimal total, SettlementType method)
    {
        var w = new PosPaymentWindow { Owner = RalrotixDialog.OwnerWindow(), _total = total, _method = method };
        w.TotalText.Text = "الإجمالي: " + Display.Money(total) + " ريال";
        w.CardPanel.Visibility = method == SettlementType.Mixed ? Visibility.Visible : Visibility.Collapsed;
        w.CashPanel.Visibility = method == SettlementType.Card ? Visibility.Collapsed : Visibility.Visible;
        w.Loaded += (_, _) => (method == SettlementType.Mixed ? w.CardInput : w.CashInput).Focus();
        if (method == SettlementType.Card) w.ChangeText.Text = "يُدفع كامل المبلغ بالشبكة.";
        return w.ShowDialog() == true ? w._result : null;
    }

    /// <summary>
    /// A blank field counts as zero. Unparsable or negative text gives null, which Compute reports
    /// as an invalid amount.
    /// </summary>
    private static decimal? Read(TextBox box) =>
        string.IsNullOrWhiteSpace(box.Text) ? 0m : Amount.TryParse(box.Text, out var v) && v >= 0 ? v : null;

    /// <summary>الباقي للعميل، أو رسالة خطأ.</summary>
    private (PosPayment? Payment, string? Error) Compute()
    {
        // Card pays the whole total, with no cash and no change.
        if (_method == SettlementType.Card) return (new PosPayment(_method, _total, 0m, 0m), null);
        if (Read(CardInput) is not { } card || Read(CashInput) is not { } cash) return (null, "أدخل مبلغاً صحيحاً.");
        // The card amount counts only in Mixed mode. In any other mode a typed value is ignored.
        if (_method != SettlementType.Mixed) card = 0m;
        if (card > _total) return (null, "مبلغ الشبكة أكبر من الإجمالي.");
        var due = _total - card;
        // In Cash mode a blank received field means exact payment: total 100 gives cash 100 and
        // change 0. In Mixed mode a blank field reads as 0, so it passes only if the card covers
        // the total.
        if (_method == SettlementType.Cash && string.IsNullOrWhiteSpace(CashInput.Text)) cash = due;
        if (cash < due) return (null, $"المستلم أقل من المطلوب نقداً ({Display.Money(due)}).");
        // Example: Mixed, total 100, card 30, cash 100 gives due 70 and change 30.
        return (new PosPayment(_method, card, cash, cash - due), null);
    }

    private void Input_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips text changes raised before the window has loaded, such as during initial setup.
        if (!IsLoaded) return;
        var (p, error) = Compute();
        ChangeText.Text = p is null ? "" : "الباقي: " + Display.Money(p.Change) + " ريال";
        ErrorText.Text = error ?? "";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var (p, error) = Compute();
        if (p is null) { ErrorText.Text = error; return; }
        _result = p;
        DialogResult = true;
    }
}
