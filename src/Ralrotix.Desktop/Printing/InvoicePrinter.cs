/*
 * Loads one invoice-type document by mode and id and shows it in a modal print preview. Preview
 * first fetches the print model from the service call matching the mode, then reads print
 * settings, falling back to defaults if that read fails, and only then opens the window owned by
 * the main window. Any other failure is passed to ErrorPresenter.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Application.Printing;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Printing;

public static class InvoicePrinter
{
    /// <summary>Reads the document for the given mode and opens the print preview window, owned
    /// by the main window.</summary>
    public static async void Preview(InvoiceMode mode, Guid id)
    {
        // The method is async void, so nothing upstream can catch its exceptions; this try block
        // is where load and window errors are reported.
        try
        {
            // Each mode maps to its own service getter; any mode not named here, including the
            // purchase return, is loaded through GetPurchaseReturnAsync.
            var model = mode switch
            {
                InvoiceMode.Sales => await AppHost.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetSalesAsync(id)),
                InvoiceMode.Purchase => await AppHost.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetPurchaseAsync(id)),
                InvoiceMode.SalesReturn => await AppHost.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetSalesReturnAsync(id)),
                InvoiceMode.SalesDebitNote => await AppHost.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetSalesDebitNoteAsync(id)),
                InvoiceMode.Quotation => await AppHost.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetQuotationAsync(id)),
                InvoiceMode.SalesOrder => await AppHost.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetOrderAsync(Ralrotix.Domain.Documents.OrderKind.Sales, id)),
                InvoiceMode.PurchaseOrder => await AppHost.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetOrderAsync(Ralrotix.Domain.Documents.OrderKind.Purchase, id)),
                _ => await AppHost.Run<InvoicePrintService, InvoicePrintModel>(s => s.GetPurchaseReturnAsync(id)),
            };

            // If the print settings can't be read, the preview falls back to the defaults.
            PrintSettingsView settings;
            try
            {
                settings = await AppHost.Run<PrintSettingsService, PrintSettingsView>(s => s.GetAsync());
            }
            catch
            {
                settings = PrintSettingsView.Default;
            }

            // ShowDialog blocks until the preview closes; setting Owner ties the window to the
            // main window.
            new PrintPreviewWindow(model, settings) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        }
        catch (Exception ex) { ErrorPresenter.Show(ex); }
    }
}
