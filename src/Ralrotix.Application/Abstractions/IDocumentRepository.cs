/*
 * Declares the persistence contract for business documents: sales and purchase invoices, vouchers,
 * debit notes, returns, quotations, orders, e-invoices, payroll, fixed assets, bank accounts and
 * point-of-sale shifts. Every read takes the tenant id first, so each lookup is confined to one
 * tenant. Several document families repeat one pattern: find by a string key, get by Guid id, and
 * list over a from/to date pair. Writes are synchronous Add overloads that take only the entity,
 * with no tenant id and no cancellation token. The overload that runs is picked by the entity's
 * compile-time type.
 */
using Ralrotix.Domain.Assets;
using Ralrotix.Domain.Banking;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.EInvoicing;
using Ralrotix.Domain.Payroll;
using Ralrotix.Domain.Pos;

namespace Ralrotix.Application.Abstractions;

public interface IDocumentRepository
{
    /// <summary>
    /// Looks an invoice up by a caller-supplied string key instead of its Guid id. Both paths
    /// return the same SalesInvoice type.
    /// </summary>
    Task<SalesInvoice> FindSalesByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);
    Task<SalesInvoice> GetSalesAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<SalesInvoice>> ListSalesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    Task<PurchaseInvoice> FindPurchaseByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);
    Task<PurchaseInvoice> GetPurchaseAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseInvoice>> ListPurchasesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);
    /// <summary>
    /// Scoped by both supplier id and the supplier's own invoice number. Number "100" from supplier
    /// A and "100" from supplier B are therefore two separate checks. It returns only a yes/no, not
    /// the matching invoice.
    /// </summary>
    Task<bool> SupplierInvoiceExistsAsync(Guid tenantId, Guid supplierId, string supplierInvoiceNumber, CancellationToken ct = default);

    Task<Voucher> FindVoucherByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);
    Task<IReadOnlyList<Voucher>> ListVouchersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>
    /// Add returns nothing and takes no tenant id or cancellation token, so the caller gets no
    /// generated id and nothing to await. Every Add overload in this interface has the same shape.
    /// </summary>
    void Add(SalesInvoice invoice);
    void Add(PurchaseInvoice invoice);

    Task<SalesInvoice> GetSalesForUpdateAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<PurchaseInvoice> GetPurchaseForUpdateAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    // For the daily/monthly summary reports: all the day's (or month's) invoices
    // with their lines, one round-trip per aggregate root (no N+1).
    Task<IReadOnlyList<SalesInvoice>> ListSalesWithLinesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseInvoice>> ListPurchasesWithLinesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);
    Task<IReadOnlyList<SalesReturn>> ListSalesReturnsWithLinesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseReturn>> ListPurchaseReturnsWithLinesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    // Duplicate detection by invoice number: exact number matches across
    // sales/purchase invoices, for the duplicate-warning check before an
    // invoice is booked.
    Task<SalesInvoice> FindSalesByNumberAsync(Guid tenantId, string number, CancellationToken ct = default);
    /// <summary>
    /// Unlike SupplierInvoiceExistsAsync, this match uses only the tenant and the number, not the
    /// supplier. It returns the invoice itself rather than a flag.
    /// </summary>
    Task<PurchaseInvoice> FindPurchaseByNumberAsync(Guid tenantId, string number, CancellationToken ct = default);

    // Sales debit notes.
    Task<SalesDebitNote> FindSalesDebitNoteByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);
    Task<SalesDebitNote> GetSalesDebitNoteAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<SalesDebitNote>> ListSalesDebitNotesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);
    // Debit notes already recorded against one base invoice.
    Task<IReadOnlyList<SalesDebitNote>> ListSalesDebitNotesForInvoiceAsync(Guid tenantId, Guid invoiceId, CancellationToken ct = default);
    void Add(SalesDebitNote note);

    // Sales & purchases returns.
    Task<SalesReturn> FindSalesReturnByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);
    Task<SalesReturn> GetSalesReturnAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<SalesReturn>> ListSalesReturnsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);
    /// <summary>
    /// Keyed by the base invoice id instead of a date range, the same way
    /// ListSalesDebitNotesForInvoiceAsync is.
    /// </summary>
    Task<IReadOnlyList<SalesReturn>> ListSalesReturnsForInvoiceAsync(Guid tenantId, Guid invoiceId, CancellationToken ct = default);
    Task<PurchaseReturn> FindPurchaseReturnByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);
    Task<PurchaseReturn> GetPurchaseReturnAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseReturn>> ListPurchaseReturnsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseReturn>> ListPurchaseReturnsForInvoiceAsync(Guid tenantId, Guid invoiceId, CancellationToken ct = default);
    void Add(SalesReturn document);
    void Add(PurchaseReturn document);

    // Quotations — a non-posting document.
    Task<Quotation> FindQuotationByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);
    Task<Quotation> GetQuotationAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Quotation>> ListQuotationsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);
    void Add(Quotation quotation);

    // Sales/purchase orders — polymorphic by order kind.
    Task<OrderDocument> FindOrderByKeyAsync(Guid tenantId, OrderKind kind, string key, CancellationToken ct = default);
    /// <summary>
    /// Every order read takes an OrderKind next to the key or id, so the same key under two kinds
    /// means two different lookups. Add(OrderDocument) takes no kind and accepts any OrderDocument
    /// subtype.
    /// </summary>
    Task<OrderDocument> GetOrderAsync(Guid tenantId, OrderKind kind, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<OrderDocument>> ListOrdersAsync(Guid tenantId, OrderKind kind, DateOnly from, DateOnly to, CancellationToken ct = default);
    void Add(OrderDocument order);

    // E-invoicing devices and submitted documents.
    Task<EInvoiceDevice> GetCurrentEInvoiceDeviceAsync(Guid tenantId, CancellationToken ct = default);
    void Add(EInvoiceDevice device);
    /// <summary>
    /// Keyed by kind plus documentId, while GetEInvoiceByIdAsync takes the e-invoice record's own
    /// id. The two ids are different values and must not be swapped.
    /// </summary>
    Task<EInvoiceDocument> GetEInvoiceAsync(Guid tenantId, EInvoiceKind kind, Guid documentId, CancellationToken ct = default);
    Task<EInvoiceDocument> GetEInvoiceByIdAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<EInvoiceDocument>> ListEInvoicesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);
    /// <summary>
    /// Has no date range, unlike ListEInvoicesAsync, so the result is not limited by date.
    /// </summary>
    Task<IReadOnlyList<EInvoiceDocument>> ListPendingEInvoicesAsync(Guid tenantId, CancellationToken ct = default);
    /// <summary>
    /// Has only a lower date bound and returns (kind, id) pairs rather than documents. The pairs
    /// match the kind-plus-documentId key of GetEInvoiceAsync, so a caller can test a document
    /// against this list.
    /// </summary>
    Task<IReadOnlyList<(EInvoiceKind, Guid)>> ListEInvoicedDocumentIdsAsync(Guid tenantId, DateOnly from, CancellationToken ct = default);
    void Add(EInvoiceDocument document);

    // Payroll.
    Task<IReadOnlyList<Employee>> ListEmployeesAsync(Guid tenantId, CancellationToken ct = default);
    Task<Employee> GetEmployeeAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    void Add(Employee employee);
    Task<IReadOnlyList<PayrollRun>> ListPayrollRunsAsync(Guid tenantId, CancellationToken ct = default);
    Task<PayrollRun> GetPayrollRunAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    void Add(PayrollRun run);

    // Fixed assets and depreciation.
    Task<IReadOnlyList<FixedAsset>> ListAssetsAsync(Guid tenantId, CancellationToken ct = default);
    Task<FixedAsset> GetAssetAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    void Add(FixedAsset asset);
    Task<IReadOnlyList<DepreciationRun>> ListDepreciationRunsAsync(Guid tenantId, CancellationToken ct = default);
    void Add(DepreciationRun run);

    // Bank accounts and reconciliations.
    Task<IReadOnlyList<BankAccount>> ListBankAccountsAsync(Guid tenantId, CancellationToken ct = default);
    Task<BankAccount> GetBankAccountAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    void Add(BankAccount bank);
    Task<BankReconciliation> GetReconciliationAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// bankAccountId is nullable, so the account filter is optional.
    /// </summary>
    Task<IReadOnlyList<BankReconciliation>> ListReconciliationsAsync(Guid tenantId, Guid? bankAccountId, CancellationToken ct = default);
    void Add(BankReconciliation reconciliation);
    /// <summary>
    /// Returns only journal-line ids for one account. It is a collection with no promised order, so
    /// it suits membership tests rather than display.
    /// </summary>
    Task<IReadOnlyCollection<Guid>> ListClearedJournalLinesAsync(Guid tenantId, Guid accountId, CancellationToken ct = default);

    // Point-of-sale shifts, their documents and cash movements.
    Task<PosShift> GetOpenShiftAsync(Guid tenantId, Guid userId, CancellationToken ct = default);
    Task<PosShift> GetShiftAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes DateTimeOffset bounds rather than DateOnly, so shifts are filtered to the instant, not
    /// the calendar day.
    /// </summary>
    Task<IReadOnlyList<PosShift>> ListShiftsAsync(Guid tenantId, DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default);
    void Add(PosShift shift);
    Task<IReadOnlyList<SalesInvoice>> ListSalesByShiftAsync(Guid tenantId, Guid shiftId, CancellationToken ct = default);
    Task<IReadOnlyList<SalesReturn>> ListSalesReturnsByShiftAsync(Guid tenantId, Guid shiftId, CancellationToken ct = default);
    /// <summary>
    /// The only voucher write, grouped with the shift members. Elsewhere vouchers are only found by
    /// key or listed by date.
    /// </summary>
    void Add(Voucher voucher);
    Task<IReadOnlyList<PosCashMovement>> ListCashMovementsAsync(Guid tenantId, Guid shiftId, CancellationToken ct = default);
    void Add(PosCashMovement movement);
}
