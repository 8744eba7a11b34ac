using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>نوع المستند الذي يعمل عليه المحرر أو القائمة.</summary>
public enum InvoiceMode { Sales, Purchase, Quotation, SalesOrder, PurchaseOrder, SalesReturn, PurchaseReturn, SalesDebitNote }

/// <summary>القائمة المالية المعروضة.</summary>
public enum StatementKind { Income, Balance, CashFlow }

/// <summary>سجل مستندات المخزون: التحويلات أو الجرد.</summary>
public enum StockDocKind { Transfers, Counts }

/// <summary>عمود المقارنة في القوائم المالية.</summary>
public enum CompareMode { None, PreviousPeriod, PreviousYear }

/// <summary>سطر في سجل التحويلات أو الجرد.</summary>
public sealed class StockDocRow(StockDocumentSummary data)
{
    public StockDocumentSummary Data { get; } = data;
    /// <summary>
    /// Every column reads straight from Data and the row keeps no state of its own. New data means
    /// building a new row.
    /// </summary>
    public Guid Id => Data.Id;
    public string Number => Data.Number;
    public string DateText => Display.Date(Data.Date);
    public string Description => Data.Description;
    public int Lines => Data.Lines;
    public string ValueText => Display.Money(Data.Value);
    public string GainText => Display.MoneyOrEmpty(Data.Gain);
    public string LossText => Display.MoneyOrEmpty(Data.Loss);
}
