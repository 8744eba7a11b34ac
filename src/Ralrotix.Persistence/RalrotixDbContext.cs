/*
 * Maps the ERP's domain entities onto database tables with Entity Framework Core and keeps each
 * signed-in user inside their own tenant. OnModelCreating registers the tenant-scoped types
 * through Tenanted, which adds the table name, a foreign key to Tenant and a query filter keyed on
 * the current user's tenant, then applies per-type precision, keys, collections and ignored
 * members. ApplySnakeCaseColumns runs last, after every entity type is in the model: it renames
 * default column names to snake_case, stops key generation and makes Version a concurrency token.
 * SaveChangesAsync then raises Version on modified entities so stale updates are rejected.
 */
using System.Text;
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Auditing;
using Ralrotix.Domain.Identity;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Fiscal;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Parties;
using Ralrotix.Domain.Tenancy;
using Ralrotix.Domain.Banking;
using Ralrotix.Domain.Assets;
using Ralrotix.Domain.EInvoicing;
using Ralrotix.Domain.Payroll;
using Ralrotix.Domain.Pos;
using Ralrotix.Domain.Workstations;
using Ralrotix.Domain.Printing;
using Ralrotix.Domain.Workshop;
using Ralrotix.Domain.Grocery;
using Ralrotix.Domain.FoodService;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Ralrotix.Persistence;

/// <summary>
/// Each instance is bound to one ICurrentUser, and the tenant filters read that user when a query
/// runs, so a context should not be shared across users.
/// </summary>
public sealed class RalrotixDbContext : DbContext
{
    /// <summary>
    /// Read by CurrentTenantId, which the query filters reference, so it decides which rows this
    /// context returns.
    /// </summary>
    private readonly ICurrentUser _currentUser;

    public RalrotixDbContext(DbContextOptions<RalrotixDbContext> options, ICurrentUser currentUser) : base(options)
    {
        this._currentUser = currentUser;
    }

    /// <summary>
    /// Null when the user is not authenticated, and the filter in Tenanted then lets rows from
    /// every tenant through, so unauthenticated code paths see all tenants' data.
    /// </summary>
    private Guid? CurrentTenantId => this._currentUser.IsAuthenticated ? this._currentUser.TenantId : null;

    /// <summary>
    /// Each set is resolved through Set&lt;T&gt;() on every access. Types such as SalesInvoiceLine,
    /// RolePermission and BankStatementLine are mapped in OnModelCreating without a set here and
    /// are reached through their parents or Set&lt;T&gt;().
    /// </summary>
    public DbSet<Tenant> Tenants => this.Set<Tenant>();
    public DbSet<Branch> Branches => this.Set<Branch>();
    public DbSet<Warehouse> Warehouses => this.Set<Warehouse>();
    public DbSet<User> Users => this.Set<User>();
    public DbSet<Role> Roles => this.Set<Role>();
    public DbSet<ApprovalRequest> ApprovalRequests => this.Set<ApprovalRequest>();
    public DbSet<FiscalYear> FiscalYears => this.Set<FiscalYear>();
    public DbSet<FiscalPeriod> FiscalPeriods => this.Set<FiscalPeriod>();
    public DbSet<Account> Accounts => this.Set<Account>();
    public DbSet<AccountMapping> AccountMappings => this.Set<AccountMapping>();
    public DbSet<CostCenter> CostCenters => this.Set<CostCenter>();
    public DbSet<Project> Projects => this.Set<Project>();
    public DbSet<TaxCode> TaxCodes => this.Set<TaxCode>();
    public DbSet<NumberSequence> NumberSequences => this.Set<NumberSequence>();
    public DbSet<JournalEntry> JournalEntries => this.Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => this.Set<JournalLine>();
    public DbSet<AuditLog> AuditLogs => this.Set<AuditLog>();
    public DbSet<Customer> Customers => this.Set<Customer>();
    public DbSet<Supplier> Suppliers => this.Set<Supplier>();
    public DbSet<Unit> Units => this.Set<Unit>();
    public DbSet<ProductCategory> ProductCategories => this.Set<ProductCategory>();
    public DbSet<Product> Products => this.Set<Product>();
    public DbSet<ProductBarcode> ProductBarcodes => this.Set<ProductBarcode>();
    public DbSet<ProductImage> ProductImages => this.Set<ProductImage>();
    public DbSet<ProductPackaging> ProductPackagings => this.Set<ProductPackaging>();
    public DbSet<StockBalance> StockBalances => this.Set<StockBalance>();
    public DbSet<StockMovement> StockMovements => this.Set<StockMovement>();
    public DbSet<SalesInvoice> SalesInvoices => this.Set<SalesInvoice>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => this.Set<PurchaseInvoice>();
    public DbSet<SalesReturn> SalesReturns => this.Set<SalesReturn>();
    public DbSet<SalesDebitNote> SalesDebitNotes => this.Set<SalesDebitNote>();
    public DbSet<StockTransfer> StockTransfers => this.Set<StockTransfer>();
    public DbSet<Quotation> Quotations => this.Set<Quotation>();
    public DbSet<SalesOrder> SalesOrders => this.Set<SalesOrder>();
    public DbSet<PurchaseOrder> PurchaseOrders => this.Set<PurchaseOrder>();
    public DbSet<PosShift> PosShifts => this.Set<PosShift>();
    public DbSet<PosCashMovement> PosCashMovements => this.Set<PosCashMovement>();
    public DbSet<BankAccount> BankAccounts => this.Set<BankAccount>();
    public DbSet<BankReconciliation> BankReconciliations => this.Set<BankReconciliation>();
    public DbSet<BankMatch> BankMatches => this.Set<BankMatch>();
    public DbSet<FixedAsset> FixedAssets => this.Set<FixedAsset>();
    public DbSet<DepreciationRun> DepreciationRuns => this.Set<DepreciationRun>();
    public DbSet<EInvoiceDevice> EInvoiceDevices => this.Set<EInvoiceDevice>();
    public DbSet<EInvoiceDocument> EInvoiceDocuments => this.Set<EInvoiceDocument>();
    public DbSet<Employee> Employees => this.Set<Employee>();
    public DbSet<PayrollRun> PayrollRuns => this.Set<PayrollRun>();
    public DbSet<StockCount> StockCounts => this.Set<StockCount>();
    public DbSet<PurchaseReturn> PurchaseReturns => this.Set<PurchaseReturn>();
    public DbSet<Voucher> Vouchers => this.Set<Voucher>();
    public DbSet<Workstation> Workstations => this.Set<Workstation>();
    public DbSet<PrintSettings> PrintSettings => this.Set<PrintSettings>();
    public DbSet<Vehicle> Vehicles => this.Set<Vehicle>();
    public DbSet<WorkOrder> WorkOrders => this.Set<WorkOrder>();
    public DbSet<GroceryProductSettings> GroceryProductSettings => this.Set<GroceryProductSettings>();
    public DbSet<ExpiryBatch> ExpiryBatches => this.Set<ExpiryBatch>();
    public DbSet<HeldCart> HeldCarts => this.Set<HeldCart>();
    public DbSet<FsBranchSettings> FsBranchSettings => this.Set<FsBranchSettings>();
    public DbSet<FsStation> FsStations => this.Set<FsStation>();
    public DbSet<FsTable> FsTables => this.Set<FsTable>();
    public DbSet<FsMenuItem> FsMenuItems => this.Set<FsMenuItem>();
    public DbSet<FsRecipeLine> FsRecipeLines => this.Set<FsRecipeLine>();
    public DbSet<FsModifierGroup> FsModifierGroups => this.Set<FsModifierGroup>();
    public DbSet<FsModifierOption> FsModifierOptions => this.Set<FsModifierOption>();
    public DbSet<FsOptionIngredient> FsOptionIngredients => this.Set<FsOptionIngredient>();
    public DbSet<FsItemModifierGroup> FsItemModifierGroups => this.Set<FsItemModifierGroup>();
    public DbSet<FsCategoryModifierGroup> FsCategoryModifierGroups => this.Set<FsCategoryModifierGroup>();
    public DbSet<FsOrder> FsOrders => this.Set<FsOrder>();
    public DbSet<FsOrderLine> FsOrderLines => this.Set<FsOrderLine>();
    public DbSet<FsOrderEvent> FsOrderEvents => this.Set<FsOrderEvent>();
    public DbSet<FsKitchenTicket> FsKitchenTickets => this.Set<FsKitchenTicket>();
    public DbSet<FsOrderPayment> FsOrderPayments => this.Set<FsOrderPayment>();
    public DbSet<FsProductionBatch> FsProductionBatches => this.Set<FsProductionBatch>();
    public DbSet<FsPreOrder> FsPreOrders => this.Set<FsPreOrder>();

    /// <summary>
    /// Tenant is configured with m.Entity directly rather than through Tenanted, so it gets no
    /// tenant query filter and no foreign key to itself. The order of the Tenanted calls does not
    /// matter, but ApplySnakeCaseColumns must stay the final step.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder m)
    {
        m.Entity<Tenant>(b =>
        {
            b.ToTable("tenants");
            // The address is stored in the tenants table itself, and its columns are named
            // explicitly because ApplySnakeCaseColumns skips owned types.
            b.OwnsOne(t => t.Address, a =>
            {
                a.Property(x => x.BuildingNumber).HasColumnName("address_building_number");
                a.Property(x => x.StreetName).HasColumnName("address_street_name");
                a.Property(x => x.District).HasColumnName("address_district");
                a.Property(x => x.City).HasColumnName("address_city");
                a.Property(x => x.PostalCode).HasColumnName("address_postal_code");
                a.Property(x => x.AdditionalNumber).HasColumnName("address_additional_number");
                a.Property(x => x.CountryCode).HasColumnName("address_country_code");
            });
            // Marks the owned address as required, so EF treats it as always present on a Tenant
            // instead of allowing a null address.
            b.Navigation(t => t.Address).IsRequired();
        });

        Tenanted<Branch>(m, "branches");
        Tenanted<Warehouse>(m, "warehouses");
        // Role permissions hang off Role by RoleId, and field access lets EF fill and track the
        // collection through its backing field, not through the property.
        Tenanted<Role>(m, "roles", b =>
        {
            b.HasMany(r => r.Permissions).WithOne().HasForeignKey(p => p.RoleId);
            b.Navigation(r => r.Permissions)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        // RolePermission is not registered through Tenanted, so it has no tenant column link or
        // query filter of its own. The composite key allows each permission at most once per role.
        m.Entity<RolePermission>(b =>
        {
            b.ToTable("role_permissions");
            b.HasKey(p => new { p.RoleId, p.Permission });
        });
        // Users reach their role links through UserId, loaded through the collection's backing
        // field.
        Tenanted<User>(m, "users", b =>
        {
            b.HasMany(u => u.Roles).WithOne().HasForeignKey(r => r.UserId);
            b.Navigation(u => u.Roles)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        // The composite key lets a user hold a given role only once. Like RolePermission, this
        // table carries no tenant filter.
        m.Entity<UserRole>(b =>
        {
            b.ToTable("user_roles");
            b.HasKey(r => new { r.UserId, r.RoleId });
        });
        Tenanted<ApprovalRequest>(m, "approval_requests");
        // Fiscal periods link to their year by FiscalYearId. FiscalPeriod is also mapped on its
        // own below, so it gets the tenant filter.
        Tenanted<FiscalYear>(m, "fiscal_years", b =>
        {
            b.HasMany(y => y.Periods).WithOne().HasForeignKey(p => p.FiscalYearId);
            b.Navigation(y => y.Periods)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<FiscalPeriod>(m, "fiscal_periods");

        Tenanted<Account>(m, "accounts");
        Tenanted<AccountMapping>(m, "account_mappings");
        Tenanted<CostCenter>(m, "cost_centers");
        Tenanted<Project>(m, "projects");
        Tenanted<TaxCode>(m, "tax_codes", b =>
        {
            // A precision of (9, 4) keeps four decimals and up to five integer digits, e.g.
            // 15.0000.
            b.Property(t => t.RatePercent).HasPrecision(9, 4);
        });
        Tenanted<NumberSequence>(m, "number_sequences", b =>
        {
            // Because this column name no longer equals the property name, ApplySnakeCaseColumns
            // leaves it as seq_key instead of producing "key".
            b.Property(s => s.Key).HasColumnName("seq_key");
        });
        Tenanted<JournalEntry>(m, "journal_entries", b =>
        {
            // Exchange rates keep six decimals, while the journal line amounts below keep two.
            b.Property(e => e.ExchangeRate).HasPrecision(18, 6);
            // Entries may be saved with no Number.
            b.Property(e => e.Number).IsRequired(false);
            b.HasMany(e => e.Lines).WithOne().HasForeignKey(l => l.JournalEntryId);
            b.Navigation(e => e.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<JournalLine>(m, "journal_lines", b =>
        {
            // All four line amounts, in both the plain and the Base variants, are stored with two
            // decimals.
            b.Property(l => l.Debit).HasPrecision(18, 2);
            b.Property(l => l.Credit).HasPrecision(18, 2);
            b.Property(l => l.DebitBase).HasPrecision(18, 2);
            b.Property(l => l.CreditBase).HasPrecision(18, 2);
        });
        Tenanted<AuditLog>(m, "audit_logs");
        Tenanted<Customer>(m, "customers", b =>
        {
            // OwnsAddress gives customers the same address column names that the tenants table
            // uses.
            OwnsAddress(b.OwnsOne(c => c.Address));
            b.Navigation(c => c.Address).IsRequired();
            // Only the credit limit gets an explicit precision. Other decimals on Customer keep
            // the provider's default.
            b.Property(c => c.CreditLimit).HasPrecision(18, 2);
        });
        Tenanted<Supplier>(m, "suppliers", b =>
        {
            OwnsAddress(b.OwnsOne(s => s.Address));
            b.Navigation(s => s.Address).IsRequired();
        });
        Tenanted<Unit>(m, "units");
        Tenanted<ProductCategory>(m, "product_categories");
        // Prices and reorder level keep four decimals. Barcodes hang off the product by ProductId.
        Tenanted<Product>(m, "products", b =>
        {
            b.Property(p => p.SalePrice).HasPrecision(18, 4);
            b.Property(p => p.WholesalePrice).HasPrecision(18, 4);
            b.Property(p => p.ReorderLevel).HasPrecision(18, 4);
            b.HasMany(p => p.Barcodes).WithOne().HasForeignKey(x => x.ProductId);
            b.Navigation(p => p.Barcodes)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        // The key (ProductId, Barcode) stops a product from repeating a barcode but does not stop
        // two products from sharing one. This type has no tenant filter.
        m.Entity<ProductBarcode>(b =>
        {
            b.ToTable("product_barcodes");
            b.HasKey(x => new { x.ProductId, x.Barcode });
        });
        Tenanted<ProductImage>(m, "product_images");
        Tenanted<ProductPackaging>(m, "product_packagings", b =>
        {
            b.Property(x => x.Factor).HasPrecision(18, 4);
            b.Property(x => x.SalePrice).HasPrecision(18, 4);
        });

        // The unique index allows only one balance row per tenant, product and warehouse.
        // Inserting a second row for the same trio fails at the database.
        Tenanted<StockBalance>(m, "stock_balances", b =>
        {
            b.Property(x => x.Quantity).HasPrecision(18, 4);
            b.Property(x => x.TotalValue).HasPrecision(18, 2);
            // Average cost keeps six decimals so that repeated averaging loses less than the
            // two-decimal total value would.
            b.Property(x => x.AverageCost).HasPrecision(18, 6);
            b.HasIndex(x => new { x.TenantId, x.ProductId, x.WarehouseId }).IsUnique();
        });
        // Movement quantities, unit cost, cost amount and running balance use the same scales as
        // StockBalance, except that CostAmount is stored at two decimals.
        Tenanted<StockMovement>(m, "stock_movements", b =>
        {
            b.Property(x => x.QuantityIn).HasPrecision(18, 4);
            b.Property(x => x.QuantityOut).HasPrecision(18, 4);
            b.Property(x => x.UnitCost).HasPrecision(18, 6);
            b.Property(x => x.CostAmount).HasPrecision(18, 2);
            b.Property(x => x.BalanceAfter).HasPrecision(18, 4);
        });
        // The document and line types that follow share one pattern: a parent with a Lines
        // collection keyed by DocumentId and loaded through its field, plus a Tenanted line type
        // with four-decimal quantity, factor and price and a (9, 4) tax rate.
        Tenanted<SalesInvoice>(m, "sales_invoices", b =>
        {
            b.HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(i => i.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<SalesInvoiceLine>(m, "sales_invoice_lines", b =>
        {
            b.Property(l => l.Quantity).HasPrecision(18, 4);
            b.Property(l => l.UnitFactor).HasPrecision(18, 4);
            b.Property(l => l.UnitPrice).HasPrecision(18, 4);
            b.Property(l => l.TaxRate).HasPrecision(9, 4);
        });
        Tenanted<PurchaseInvoice>(m, "purchase_invoices", b =>
        {
            b.HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(i => i.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<PurchaseInvoiceLine>(m, "purchase_invoice_lines", b =>
        {
            b.Property(l => l.Quantity).HasPrecision(18, 4);
            b.Property(l => l.UnitFactor).HasPrecision(18, 4);
            b.Property(l => l.UnitPrice).HasPrecision(18, 4);
            b.Property(l => l.TaxRate).HasPrecision(9, 4);
        });
        Tenanted<Voucher>(m, "vouchers");
        Tenanted<SalesReturn>(m, "sales_returns", b =>
        {
            b.HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(i => i.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<SalesReturnLine>(m, "sales_return_lines", b =>
        {
            b.Property(l => l.Quantity).HasPrecision(18, 4);
            b.Property(l => l.UnitFactor).HasPrecision(18, 4);
            b.Property(l => l.UnitPrice).HasPrecision(18, 4);
            b.Property(l => l.TaxRate).HasPrecision(9, 4);
        });
        // ZatcaReason is not persisted for debit notes, so any value set on it is lost on reload.
        Tenanted<SalesDebitNote>(m, "sales_debit_notes", b =>
        {
            b.Ignore(i => i.ZatcaReason);
            b.HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(i => i.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<SalesDebitNoteLine>(m, "sales_debit_note_lines", b =>
        {
            b.Property(l => l.TaxRate).HasPrecision(9, 4);
            b.Property(l => l.Quantity).HasPrecision(18, 4);
            // Debit note lines store UnitPrice at six decimals, unlike the four used by the other
            // document lines.
            b.Property(l => l.UnitPrice).HasPrecision(18, 6);
        });
        Tenanted<PurchaseReturn>(m, "purchase_returns", b =>
        {
            // PosShiftId is excluded from the purchase return table.
            b.Ignore(i => i.PosShiftId);
            b.HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(i => i.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<PurchaseReturnLine>(m, "purchase_return_lines", b =>
        {
            b.Property(l => l.Quantity).HasPrecision(18, 4);
            b.Property(l => l.UnitFactor).HasPrecision(18, 4);
            b.Property(l => l.UnitPrice).HasPrecision(18, 4);
            b.Property(l => l.TaxRate).HasPrecision(9, 4);
        });
        Tenanted<Quotation>(m, "quotations", b =>
        {
            b.HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(i => i.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<QuotationLine>(m, "quotation_lines", b =>
        {
            b.Property(l => l.Quantity).HasPrecision(18, 4);
            b.Property(l => l.UnitFactor).HasPrecision(18, 4);
            b.Property(l => l.UnitPrice).HasPrecision(18, 4);
            b.Property(l => l.TaxRate).HasPrecision(9, 4);
        });
        Tenanted<SalesOrder>(m, "sales_orders", b =>
        {
            b.HasMany(o => o.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(o => o.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<SalesOrderLine>(m, "sales_order_lines", b =>
        {
            b.Property(l => l.Quantity).HasPrecision(18, 4);
            b.Property(l => l.UnitFactor).HasPrecision(18, 4);
            b.Property(l => l.UnitPrice).HasPrecision(18, 4);
            b.Property(l => l.TaxRate).HasPrecision(9, 4);
        });
        Tenanted<PurchaseOrder>(m, "purchase_orders", b =>
        {
            b.HasMany(o => o.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(o => o.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<PurchaseOrderLine>(m, "purchase_order_lines", b =>
        {
            b.Property(l => l.Quantity).HasPrecision(18, 4);
            b.Property(l => l.UnitFactor).HasPrecision(18, 4);
            b.Property(l => l.UnitPrice).HasPrecision(18, 4);
            b.Property(l => l.TaxRate).HasPrecision(9, 4);
        });
        Tenanted<PosShift>(m, "pos_shifts");
        Tenanted<PosCashMovement>(m, "pos_cash_movements");
        Tenanted<BankAccount>(m, "bank_accounts");
        // A reconciliation owns two separate collections, statement lines and matches, each linked
        // back by its own ReconciliationId.
        Tenanted<BankReconciliation>(m, "bank_reconciliations", b =>
        {
            b.HasMany(r => r.Lines).WithOne().HasForeignKey(l => l.ReconciliationId);
            b.Navigation(r => r.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
            b.HasMany(r => r.Matches).WithOne().HasForeignKey(x => x.ReconciliationId);
            b.Navigation(r => r.Matches)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<BankStatementLine>(m, "bank_statement_lines");
        Tenanted<BankMatch>(m, "bank_matches");
        Tenanted<FixedAsset>(m, "fixed_assets");
        // Depreciation run lines link to their run by RunId, loaded through the collection's
        // field.
        Tenanted<DepreciationRun>(m, "depreciation_runs", b =>
        {
            b.HasMany(r => r.Lines).WithOne().HasForeignKey(l => l.RunId);
            b.Navigation(r => r.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<DepreciationRunLine>(m, "depreciation_run_lines");
        Tenanted<EInvoiceDevice>(m, "einvoice_devices");
        Tenanted<Workstation>(m, "workstations");
        Tenanted<PrintSettings>(m, "print_settings");
        Tenanted<Vehicle>(m, "vehicles", b =>
        {
            // DisplayName is not mapped, so it has no column and cannot be used in database-side
            // queries.
            b.Ignore(v => v.DisplayName);
        });
        // The three work order money totals are stored at two decimals. Part moves link back by
        // WorkOrderId.
        Tenanted<WorkOrder>(m, "work_orders", b =>
        {
            b.Property(w => w.ApprovedTotal).HasPrecision(18, 2);
            b.Property(w => w.InvoiceTotal).HasPrecision(18, 2);
            b.Property(w => w.PaidAmount).HasPrecision(18, 2);
            b.HasMany(w => w.PartMoves).WithOne().HasForeignKey(l => l.WorkOrderId);
            b.Navigation(w => w.PartMoves)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<WorkOrderPartMove>(m, "work_order_part_moves", b =>
        {
            b.Property(l => l.Quantity).HasPrecision(18, 4);
        });
        Tenanted<GroceryProductSettings>(m, "grocery_product_settings");
        // Grocery tables keep a grocery_ prefix that differs from their class names, which is why
        // these names are given explicitly.
        Tenanted<ExpiryBatch>(m, "grocery_expiry_batches", b =>
        {
            b.Property(x => x.Quantity).HasPrecision(18, 4);
        });
        Tenanted<HeldCart>(m, "grocery_held_carts", b =>
        {
            b.Property(x => x.Total).HasPrecision(18, 2);
        });
        Tenanted<FsBranchSettings>(m, "fs_branch_settings");
        Tenanted<FsStation>(m, "fs_stations");
        Tenanted<FsTable>(m, "fs_tables");
        Tenanted<FsMenuItem>(m, "fs_menu_items");
        Tenanted<FsRecipeLine>(m, "fs_recipe_lines", b =>
        {
            b.Property(x => x.Quantity).HasPrecision(18, 4);
        });
        Tenanted<FsModifierGroup>(m, "fs_modifier_groups");
        // PriceDelta keeps four decimals. SizeFactor uses (9, 4), for example 1.5000.
        Tenanted<FsModifierOption>(m, "fs_modifier_options", b =>
        {
            b.Property(x => x.PriceDelta).HasPrecision(18, 4);
            b.Property(x => x.SizeFactor).HasPrecision(9, 4);
        });
        Tenanted<FsOptionIngredient>(m, "fs_option_ingredients", b =>
        {
            b.Property(x => x.QuantityDelta).HasPrecision(18, 4);
        });
        Tenanted<FsItemModifierGroup>(m, "fs_item_modifier_groups");
        Tenanted<FsCategoryModifierGroup>(m, "fs_category_modifier_groups");
        // Order lines are linked by OrderId, not DocumentId. The four ignored members have no
        // columns, so queries cannot filter on them in SQL.
        Tenanted<FsOrder>(m, "fs_orders", b =>
        {
            b.Property(x => x.DocumentDiscount).HasPrecision(18, 2);
            b.Property(x => x.DiscountInvoiced).HasPrecision(18, 2);
            b.HasMany(x => x.Lines)
             .WithOne()
             .HasForeignKey(l => l.OrderId);
            b.Navigation(x => x.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
            b.Ignore(x => x.ActiveLines);
            b.Ignore(x => x.IsOpen);
            b.Ignore(x => x.LinesTotal);
            b.Ignore(x => x.FullyInvoiced);
        });
        Tenanted<FsOrderLine>(m, "fs_order_lines", b =>
        {
            // These line members are not persisted. The stored quantities, price, discount,
            // invoiced quantity and consumed cost are what reload them.
            b.Ignore(x => x.Amount);
            b.Ignore(x => x.UninvoicedQuantity);
            b.Ignore(x => x.IsSent);
            b.Ignore(x => x.PrepStarted);
            b.Property(x => x.Quantity).HasPrecision(18, 4);
            b.Property(x => x.UnitPrice).HasPrecision(18, 4);
            b.Property(x => x.Discount).HasPrecision(18, 2);
            b.Property(x => x.InvoicedQuantity).HasPrecision(18, 4);
            b.Property(x => x.ConsumedCost).HasPrecision(18, 2);
        });
        Tenanted<FsOrderEvent>(m, "fs_order_events");
        Tenanted<FsKitchenTicket>(m, "fs_kitchen_tickets");
        Tenanted<FsOrderPayment>(m, "fs_order_payments", b =>
        {
            b.Property(x => x.Amount).HasPrecision(18, 2);
            b.Property(x => x.Tendered).HasPrecision(18, 2);
        });
        Tenanted<FsProductionBatch>(m, "fs_production_batches", b =>
        {
            b.Property(x => x.Quantity).HasPrecision(18, 4);
            b.Property(x => x.Cost).HasPrecision(18, 2);
        });
        Tenanted<FsPreOrder>(m, "fs_pre_orders", b =>
        {
            b.Property(x => x.Total).HasPrecision(18, 2);
            b.Property(x => x.Paid).HasPrecision(18, 2);
            // Remaining is not stored. Only Total and Paid are persisted.
            b.Ignore(x => x.Remaining);
        });
        Tenanted<EInvoiceDocument>(m, "einvoice_documents", b =>
        {
            b.Property(d => d.Total).HasPrecision(18, 2);
            b.Property(d => d.Tax).HasPrecision(18, 2);
            // IsFinal and PrintQr are kept out of the schema.
            b.Ignore(d => d.IsFinal);
            b.Ignore(d => d.PrintQr);
        });
        Tenanted<Employee>(m, "employees");
        Tenanted<PayrollRun>(m, "payroll_runs", b =>
        {
            // Payroll lines link to their run by RunId, loaded through the collection's field.
            b.HasMany(r => r.Lines).WithOne().HasForeignKey(l => l.RunId);
            b.Navigation(r => r.Lines)
                .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<PayrollLine>(m, "payroll_lines");
        Tenanted<StockTransfer>(m, "stock_transfers", b =>
        {
            b.HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(i => i.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        Tenanted<StockTransferLine>(m, "stock_transfer_lines", b =>
        {
            b.Property(l => l.Quantity).HasPrecision(18, 4);
        });
        Tenanted<StockCount>(m, "stock_counts", b =>
        {
            b.HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.DocumentId);
            b.Navigation(i => i.Lines)
             .UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        // System, counted and difference quantities all keep four decimals. Difference is stored
        // as its own column.
        Tenanted<StockCountLine>(m, "stock_count_lines", b =>
        {
            b.Property(l => l.SystemQuantity).HasPrecision(18, 4);
            b.Property(l => l.CountedQuantity).HasPrecision(18, 4);
            b.Property(l => l.Difference).HasPrecision(18, 4);
        });

        // This must run after every entity is registered, because it walks the model as it stands
        // then: types added after this call would keep PascalCase columns, generated keys and no
        // concurrency token.
        ApplySnakeCaseColumns(m);
    }

    /// <summary>
    /// Owned address properties are skipped by ApplySnakeCaseColumns, so these explicit names are
    /// the only column names they get from this class.
    /// </summary>
    private static void OwnsAddress<TOwner>(OwnedNavigationBuilder<TOwner, Ralrotix.Domain.Tenancy.NationalAddress> a)
        where TOwner : class
    {
        a.Property(x => x.BuildingNumber).HasColumnName("address_building_number");
        a.Property(x => x.StreetName).HasColumnName("address_street_name");
        a.Property(x => x.District).HasColumnName("address_district");
        a.Property(x => x.City).HasColumnName("address_city");
        a.Property(x => x.PostalCode).HasColumnName("address_postal_code");
        a.Property(x => x.AdditionalNumber).HasColumnName("address_additional_number");
        a.Property(x => x.CountryCode).HasColumnName("address_country_code");
    }

    /// <summary>
    /// This is an instance method because the filter lambda reads CurrentTenantId on this context.
    /// EF Core re-evaluates that member for each query rather than fixing it at model build time.
    /// </summary>
    private void Tenanted<T>(ModelBuilder m, string table, Action<EntityTypeBuilder<T>>? configure = null)
        where T : Ralrotix.Domain.Common.TenantEntity
    {
        m.Entity<T>(b =>
        {
            b.ToTable(table);
            // Restrict means deleting a tenant that still has rows in this table fails instead of
            // cascading.
            b.HasOne<Tenant>().WithMany().HasForeignKey(e => e.TenantId).OnDelete(DeleteBehavior.Restrict);
            // When there is no current tenant the first condition is true and nothing is filtered.
            // Otherwise only rows whose TenantId equals the user's tenant are returned.
            b.HasQueryFilter(e => CurrentTenantId == null || e.TenantId == CurrentTenantId);
            // The per-type configuration runs after the defaults, so it can add to or override the
            // table, key and filter setup above.
            configure?.Invoke(b);
        });
    }

    /// <summary>
    /// Only properties whose column name still equals the property name are renamed, so explicit
    /// HasColumnName calls survive. Owned types are skipped for renaming, but only after the Entity
    /// rules, which apply to any type deriving from Entity directly or indirectly.
    /// </summary>
    private static void ApplySnakeCaseColumns(ModelBuilder m)
    {
        foreach (var et in m.Model.GetEntityTypes())
        {
            if (et.ClrType.IsSubclassOf(typeof(Ralrotix.Domain.Common.Entity)))
            {
                var id = et.FindProperty("Id");
                // Keys are never generated by the database or EF, so Ids must be assigned before
                // the entity is added.
                if (id != null) id.ValueGenerated = ValueGenerated.Never;
                var ver = et.FindProperty(nameof(Ralrotix.Domain.Common.Entity.Version));
                // As a concurrency token, Version's original value goes into the UPDATE and DELETE
                // WHERE clause. If no row matches, EF throws DbUpdateConcurrencyException.
                if (ver != null) ver.IsConcurrencyToken = true;
            }

            if (et.IsOwned()) continue;

            foreach (var p in et.GetProperties())
            {
                // Example: TenantId has column name TenantId, so it becomes tenant_id, while
                // NumberSequence.Key already maps to seq_key and is left alone.
                if (p.GetColumnName() == p.Name)
                    p.SetColumnName(ToSnakeCase(p.Name));
            }
        }
    }

    /// <summary>
    /// An underscore is inserted before an uppercase letter that follows a lowercase letter, or
    /// that starts a new word after a run of capitals. Every letter is lowered with the invariant
    /// culture. Example: "VATNumber" gives v, a, t (no underscores, since each neighbour is
    /// uppercase), then "_n" because the next letter u is lowercase, so the result is "vat_number".
    /// "DebitBase" gives "debit_base", and an empty name gives "".
    /// </summary>
    internal static string ToSnakeCase(string name)
    {
        // The extra eight characters only size the buffer for a few underscores. Longer results
        // still grow the builder.
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                // The first character never gets an underscore. The i + 1 bound check guards the
                // lookahead at the last character.
                if (i > 0 && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                    sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                // Lowercase letters, digits and other characters are copied unchanged.
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Every modified Entity has its Version raised by one before saving, unless the caller already
    /// changed Version. Example: an entity loaded with Version 3 and then edited is written with 4,
    /// with a WHERE clause on 3, so a second context still holding 3 fails its update.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Added and deleted entries are left as they are. Only entries in the Modified state get a
        // new version.
        foreach (var e in this.ChangeTracker.Entries<Ralrotix.Domain.Common.Entity>()
                     .Where(e => e.State == EntityState.Modified))
        {
            var ver = e.Property<int>(x => x.Version);
            // If calling code already set Version, that value is kept and no increment is added on
            // top.
            if (!ver.IsModified) ver.CurrentValue = ver.OriginalValue + 1;
        }
        // The increments are made before the base save, so they are part of the same UPDATE
        // statements.
        return base.SaveChangesAsync(cancellationToken);
    }
}
