/*
 * Drives the cashier return screen. FindAsync loads an invoice by number and lists each line that
 * still has a returnable quantity as a GroceryReturnRow. PostAsync validates the entered
 * quantities and damaged amounts and sends them as one GroceryReturnRequest. The key from NewKey
 * goes with the request; it is replaced on each successful lookup but kept across repeated post
 * attempts on the same invoice. After a successful post the page runs the e-invoicing background
 * step, shows the refund, opens a print preview and clears itself for the next return.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Grocery;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>مرتجع الكاشير: فاتورة ← اختيار الكميات (والمعطوب) ← مرتجع واحد.</summary>
public sealed class GroceryReturnViewModel : PageViewModel
{
    private string _number = "";
    private string _reason = "";
    private InvoiceForReturn? _invoice;
    private string _key = NewKey();

    /// <summary>
    /// A null Value stands for refunding by the invoice's original payment method, and that entry
    /// is the default.
    /// </summary>
    private Choice<SettlementType?> _refund;

    public ObservableCollection<GroceryReturnRow> Rows { get; } = new();
    public ObservableCollection<Choice<SettlementType?>> Refunds { get; } = new();

    public GroceryReturnViewModel(INavigator navigator) : base(navigator)
    {
        // Find needs a non-blank invoice number, and Post needs a loaded invoice.
        FindCommand = new AsyncCommand(FindAsync, () => _number.Trim().Length > 0);
        PostCommand = new AsyncCommand(PostAsync, () => _invoice is not null);
        Refunds.Add(new Choice<SettlementType?>(null, "طريقة الدفع الأصلية"));
        Refunds.Add(new Choice<SettlementType?>(SettlementType.Cash, "نقداً من الدرج"));
        Refunds.Add(new Choice<SettlementType?>(SettlementType.Card, "إلى بطاقة مدى"));
        _refund = Refunds[0];
    }

    private static string NewKey() => $"grocery-return:{Guid.NewGuid():N}";

    public override string Title => "مرتجع كاشير";

    public string InvoiceNumber
    {
        get => _number;
        set => Set(ref _number, value ?? "");
    }

    public string Reason
    {
        get => _reason;
        set => Set(ref _reason, value ?? "");
    }

    public Choice<SettlementType?> Refund
    {
        get => _refund;
        set => Set(ref _refund, value);
    }

    public bool HasInvoice => _invoice is not null;

    public string InvoiceInfo => _invoice is null
        ? "اكتب رقم الفاتورة من الإيصال ثم اضغط «بحث»."
        : $"الفاتورة {_invoice.Number} · {Display.Date(_invoice.Date)} · {_invoice.PartyName} · " +
          $"الإجمالي {Display.Money(_invoice.GrandTotal)} · أُرجع سابقاً {Display.Money(_invoice.ReturnedTotal)}";

    public AsyncCommand FindCommand { get; }
    public AsyncCommand PostCommand { get; }

    private async Task FindAsync()
    {
        // The number is copied first, so the lookup uses the text present when Find started.
        string number = _number;
        InvoiceForReturn? inv = null;
        if (!await RunAsync(async () =>
            inv = await AppHost.Run<GroceryService, InvoiceForReturn?>(s => s.FindInvoiceForReturnAsync(number))))
        {
            return;
        }

        // A cancelled invoice is refused, and the previously loaded invoice and rows stay as they
        // were.
        if (inv!.IsCancelled)
        {
            ErrorPresenter.Warn($"الفاتورة {inv.Number} ملغاة.", "تنبيه");
            return;
        }

        _invoice = inv;
        Rows.Clear();
        // Fully returned lines are left out; if none remain, the invoice still loads with an empty
        // grid and a notice.
        foreach (ReturnableLine l in inv.Lines.Where(l => l.Remaining > 0))
        {
            Rows.Add(new GroceryReturnRow(l));
        }

        // Each loaded invoice gets a new key, so a post on a different invoice never reuses the
        // previous key.
        _key = NewKey();
        // HasInvoice and InvoiceInfo are computed from _invoice and raise no notification of their
        // own.
        OnPropertyChanged(nameof(HasInvoice));
        OnPropertyChanged(nameof(InvoiceInfo));
        if (Rows.Count == 0)
        {
            ErrorPresenter.Info("كل كميات هذه الفاتورة أُرجعت مسبقاً.");
        }
    }

    private async Task PostAsync()
    {
        InvoiceForReturn? inv = _invoice;
        if (inv is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Reason))
        {
            ErrorPresenter.Warn("اكتب سبب المرتجع.", "تنبيه");
            return;
        }

        var lines = new List<GroceryReturnLine>();
        // Any invalid row stops the whole post, so nothing is sent even for the valid rows.
        foreach (GroceryReturnRow r in Rows)
        {
            // A null Quantity or Damaged means the row's entry is not a usable number.
            if (r.Quantity is not decimal q || r.Damaged is not decimal d)
            {
                ErrorPresenter.Warn($"«{r.Description}»: الكمية غير صالحة.", "تنبيه");
                return;
            }

            // Rows left at zero are skipped, along with any damaged amount typed on them.
            if (q == 0)
            {
                continue;
            }

            if (q > r.Line.Remaining)
            {
                ErrorPresenter.Warn($"«{r.Description}»: المتبقي القابل للإرجاع {r.RemainingText}.", "تنبيه");
                return;
            }

            // Example: with 5 remaining, quantity 3 and damaged 1 pass and become the line
            // (LineNo, 3, 1), while damaged 4 is refused.
            if (d > q)
            {
                ErrorPresenter.Warn($"«{r.Description}»: التالف لا يزيد على كمية المرتجع.", "تنبيه");
                return;
            }

            lines.Add(new GroceryReturnLine(r.Line.LineNo, q, d));
        }

        if (lines.Count == 0)
        {
            ErrorPresenter.Warn("أدخل كمية المرتجع لسطر واحد على الأقل.", "تنبيه");
            return;
        }

        if (!ErrorPresenter.Confirm($"إصدار مرتجع (إشعار دائن) على الفاتورة {inv.Number}؟", "تأكيد"))
        {
            return;
        }

        // Refund?.Value sends null when the original-payment-method entry is chosen.
        var request = new GroceryReturnRequest(
            inv.Id, lines, Reason.Trim(), _key, Refund?.Value, null);

        GroceryReturnResult? result = null;
        if (!await RunAsync(async () =>
            result = await AppHost.Run<GroceryService, GroceryReturnResult>(s => s.ReturnAsync(request)), false))
        {
            return;
        }

        await EInvoicingBackground.AfterPostAsync();
        // The label follows the method the result reports, which can be Credit although Refunds
        // does not offer it; any other value shows its enum name.
        string refundText = result!.Refund switch
        {
            SettlementType.Cash => "نقداً من الدرج",
            SettlementType.Card => "إلى بطاقة مدى",
            SettlementType.Credit => "خصماً من رصيد العميل",
            _ => result.Refund.ToString()
        };
        ErrorPresenter.Info(
            $"صدر المرتجع {result.Number}\nالمبلغ المردود: {Display.Money(result.GrandTotal)} ريال ({refundText})" +
            (result.DamagedQuantity > 0
                ? $"\nالتالف: {result.DamagedQuantity:0.###} بقيمة {Display.Money(result.DamagedValue)} (حركة تالف مستقلة)"
                : ""));
        InvoicePrinter.Preview(InvoiceMode.SalesReturn, result.ReturnId);

        _invoice = null;
        Rows.Clear();
        // Clearing through the setters raises their change notifications; _key is renewed only at
        // the next successful Find.
        InvoiceNumber = Reason = "";
        OnPropertyChanged(nameof(HasInvoice));
        OnPropertyChanged(nameof(InvoiceInfo));
    }
}
