// Interfaces of another product that came mixed into Abstractions.cs (Spanish comments, types that exist
// nowhere in Ralrotix). Nothing uses or implements them; this file stays out of the build (see README).
using System.Linq.Expressions;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Auditing;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Delivery;
using Ralrotix.Domain.Identity;
using Ralrotix.Domain.Contacts;
using Ralrotix.Domain.GeneralLedger;
using Ralrotix.Domain.GeneralLedger.Periods;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Ordering;
using Ralrotix.Domain.Taxation;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Purchasing;
using Ralrotix.Domain.Payments;
using Ralrotix.Domain.Sales;

namespace Ralrotix.Application.Abstractions;

/// <summary>
/// All lookups take the tenant id first, and single gets return null when not found.
/// </summary>
public interface IPartyRepository
{
    Task<IReadOnlyList<Party>> ListAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<Party>> GetManyAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    Task<Party?> GetAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    void Add(Party party);
    // Template account copied into each sub-account created.
    Task<Account?> GetTemplateAccountAsync(Guid tenantId, PartyRole role, CancellationToken ct = default);
    // True when any account references the party's existing subcuenta (the number is then frozen).
    Task<bool> AccountAlreadyUsedAsync(Guid tenantId, string accountNumber, CancellationToken ct = default);
}

public interface IPartyAddressRepository
{
    Task<IReadOnlyList<PartyAddress>> ListForPartyAsync(Guid tenantId, Guid partyId, CancellationToken ct = default);
    Task<IReadOnlyList<PartyAddress>> GetManyAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    Task<PartyAddress?> GetAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    void Add(PartyAddress address);
    void Remove(PartyAddress address);
}

public interface IWarehouseRepository
{
    Task<IReadOnlyList<Warehouse>> ListAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<Warehouse>> GetManyAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    Task<Warehouse?> GetAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    void Add(Warehouse warehouse);
}

public interface IInventoryRepository
{
    Task<IReadOnlyList<StockMovement>> ListMovementsAsync(Guid tenantId, Guid productId, CancellationToken ct = default);
    Task<CurrentStock?> GetCurrentStockAsync(Guid tenantId, Guid productId, CancellationToken ct = default);
    Task<IReadOnlyList<CurrentStockLot>> ListCurrentLotsAsync(Guid tenantId, Guid productId, CancellationToken ct = default);
    /// <summary>
    /// A lot is looked up by lot code and warehouse together, so the same code in two warehouses
    /// gives two separate histories.
    /// </summary>
    Task<IReadOnlyList<StockMovement>> ListMovementsForLotAsync(Guid tenantId, Guid productId, string lotCode, Guid warehouseId, CancellationToken ct = default);
    void Add(StockMovement movement);
}

public interface IFiscalRepository
{
    Task<IReadOnlyList<TaxComponent>> ListTaxComponentsAsync(Guid tenantId, CancellationToken ct = default);
    Task<TaxComponent?> GetTaxComponentAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<TaxComponent?> GetTaxComponentByCodeAsync(Guid tenantId, string code, CancellationToken ct = default);
    Task<IReadOnlyList<TaxComponent>> GetTaxComponentsAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    Task<bool> TaxComponentCodeExistsAsync(Guid tenantId, string code, Guid? exceptId, CancellationToken ct = default);
    Task<IReadOnlyList<TaxGroup>> ListTaxGroupsAsync(Guid tenantId, CancellationToken ct = default);
    Task<TaxGroup?> GetTaxGroupAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// Lookup by type returns at most one group.
    /// </summary>
    Task<TaxGroup?> GetTaxGroupByTypeAsync(Guid tenantId, TaxGroupType type, CancellationToken ct = default);
    Task<IReadOnlyList<TaxGroup>> GetTaxGroupsAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    /// <summary>
    /// With exceptId, a group can be checked against every other group of the tenant, for example
    /// while it is being changed.
    /// </summary>
    Task<bool> TaxGroupTypeExistsAsync(Guid tenantId, TaxGroupType type, Guid? exceptId, CancellationToken ct = default);
    Task<FiscalConfiguration?> GetFiscalConfigurationAsync(Guid tenantId, CancellationToken ct = default);
    void Add(TaxComponent component);
    void Add(TaxGroup group);
    void Add(FiscalConfiguration configuration);
}

public interface IContactsRepository
{
    Task<IReadOnlyList<Person>> ListPersonsAsync(Guid tenantId, CancellationToken ct = default);
    Task<Person?> GetPersonAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Area>> ListAreasAsync(Guid tenantId, CancellationToken ct = default);
    Task<Area?> GetAreaAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// partyId is optional on these lists.
    /// </summary>
    Task<IReadOnlyList<Phone>> ListPhonesAsync(Guid tenantId, Guid? partyId, CancellationToken ct = default);
    Task<IReadOnlyList<ContactDetail>> ListContactDetailsAsync(Guid tenantId, Guid? partyId, CancellationToken ct = default);
    Task<IReadOnlyList<ContactReference>> ListReferencesAsync(Guid tenantId, Guid? partyId, CancellationToken ct = default);
    Task<IReadOnlyList<Email>> ListEmailsAsync(Guid tenantId, Guid? partyId, CancellationToken ct = default);
    Task<IReadOnlyList<Website>> ListWebsitesAsync(Guid tenantId, Guid? partyId, CancellationToken ct = default);
    Task<IReadOnlyList<SocialNetwork>> ListSocialNetworksAsync(Guid tenantId, Guid? partyId, CancellationToken ct = default);
    Task<IReadOnlyList<Catalog.PhoneType>> ListPhoneTypesAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<Catalog.SocialNetworkType>> ListSocialNetworkTypesAsync(Guid tenantId, CancellationToken ct = default);
    void Add(Person person);
    void Add(Area area);
    void Add(Phone phone);
    void Add(ContactDetail detail);
    void Add(ContactReference reference);
    void Add(Email email);
    void Add(Website website);
    void Add(SocialNetwork socialNetwork);
}

public interface ISalesRepository
{
    Task<IReadOnlyList<Customer>> ListCustomersAsync(Guid tenantId, CancellationToken ct = default);
    Task<Customer?> GetCustomerAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Quote>> ListQuotesAsync(Guid tenantId, CancellationToken ct = default);
    Task<Quote?> GetQuoteAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// Document numbers come back as strings per tenant, and each kind of document has its own
    /// method.
    /// </summary>
    Task<string> NextQuoteDocumentNumberAsync(Guid tenantId, CancellationToken ct = default);
    Task<string> NextSalesOrderDocumentNumberAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<SalesOrder>> ListSalesOrdersAsync(Guid tenantId, CancellationToken ct = default);
    Task<SalesOrder?> GetSalesOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<SalesInvoice>> ListSalesInvoicesAsync(Guid tenantId, CancellationToken ct = default);
    Task<SalesInvoice?> GetSalesInvoiceAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<string> NextSalesInvoiceDocumentNumberAsync(Guid tenantId, CancellationToken ct = default);
    Task<IncomingPayment?> GetIncomingPaymentAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<IncomingPayment>> ListIncomingPaymentsAsync(Guid tenantId, CancellationToken ct = default);
    void Add(Customer customer);
    void Add(Quote quote);
    void Add(SalesOrder salesOrder);
    void Add(SalesInvoice salesInvoice);
    void Add(IncomingPayment incomingPayment);
}

public interface IPurchasingRepository
{
    Task<IReadOnlyList<Bill>> ListBillsAsync(Guid tenantId, CancellationToken ct = default);
    Task<Bill?> GetBillAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<string> NextBillInternalNumberAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseOrder>> ListPurchaseOrdersAsync(Guid tenantId, CancellationToken ct = default);
    Task<PurchaseOrder?> GetPurchaseOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseInvoice>> ListPurchaseInvoicesAsync(Guid tenantId, CancellationToken ct = default);
    Task<PurchaseInvoice?> GetPurchaseInvoiceAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<string> NextPurchaseInvoiceDocumentNumberAsync(Guid tenantId, CancellationToken ct = default);
    Task<OutgoingPayment?> GetOutgoingPaymentAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<OutgoingPayment>> ListOutgoingPaymentsAsync(Guid tenantId, CancellationToken ct = default);
    void Add(Bill bill);
    void Add(PurchaseOrder purchaseOrder);
    void Add(PurchaseInvoice purchaseInvoice);
    void Add(OutgoingPayment outgoingPayment);
}

public interface IOrderingRepository
{
    Task<IReadOnlyList<ProductSupplier>> ListProductSuppliersAsync(Guid tenantId, Guid? productId, CancellationToken ct = default);
    Task<IReadOnlyList<SupplierRequest>> ListSupplierRequestsAsync(Guid tenantId, CancellationToken ct = default);
    Task<SupplierRequest?> GetSupplierRequestAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// Tested on the product and party pair.
    /// </summary>
    Task<bool> ManagedPurchaseExistsAsync(Guid tenantId, Guid productId, Guid partyId, CancellationToken ct = default);
    void Add(SupplierRequest request);
    void Add(ManagedPurchase purchase);
}

