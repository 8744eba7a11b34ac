/*
 * Registers the application layer in a service collection that the persistence registration has
 * already filled. IClock and IPasswordHasher are singletons bound to their implementations. Every
 * other listed service is scoped and registered under its own concrete type.
 */
using Microsoft.Extensions.DependencyInjection;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Approvals;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.EInvoicing;
using Ralrotix.Application.FoodService;
using Ralrotix.Application.Grocery;
using Ralrotix.Application.Identity;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Printing;
using Ralrotix.Application.Setup;
using Ralrotix.Application.Tax;
using Ralrotix.Application.Workshop;
using Ralrotix.Application.Workstations;

namespace Ralrotix.Application;

/// <summary>تسجيل خدمات التطبيق — يستدعيه البرنامج والاختبارات بعد AddRalrotixSqlite أو AddRalrotixPostgres.
/// كل الخدمات Scoped: خدمات الاستدعاء الواحد تتشارك سياق قاعدة البيانات نفسه.</summary>
public static class ServiceRegistration
{
    public static IServiceCollection AddRalrotixApplication(this IServiceCollection services)
    {
        // These two are bound to interfaces and live for the whole provider, unlike the scoped
        // services below.
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        // Each type is registered as itself, not behind an interface, so consumers resolve the
        // concrete class. A new service is reachable only once it is added to this array.
        Type[] scoped =
        [
            typeof(AuditService), typeof(PostingEngine), typeof(AutoPostingService), typeof(DocumentNumbering),
            typeof(StockEngine), typeof(TenantUpgradeService),
            typeof(AccountService), typeof(ApprovalService), typeof(AssetService), typeof(AuthService),
            typeof(BankService), typeof(CatalogService), typeof(CompanyService), typeof(EInvoiceRestoreService),
            typeof(EInvoiceService), typeof(FinancialStatementsService), typeof(FiscalService),
            typeof(FoodMenuService), typeof(FoodOrderService), typeof(FoodProductionService),
            typeof(FoodReportService), typeof(GroceryReportService), typeof(GroceryService), typeof(ImportService),
            typeof(InventoryService), typeof(InvoiceCorrectionService), typeof(InvoicePrintService),
            typeof(JournalService), typeof(LedgerQueryService), typeof(OpeningBalanceService), typeof(OrderService),
            typeof(PartyService), typeof(PayrollService), typeof(PosService), typeof(PrintSettingsService),
            typeof(PurchaseService), typeof(QuotationService), typeof(ReturnsService), typeof(SalesService),
            typeof(StockDocumentsService), typeof(TenantSetupService), typeof(UserAdminService),
            typeof(VatReturnService), typeof(VoucherService), typeof(WorkshopService), typeof(WorkstationService),
            typeof(YearEndClosingService),
        ];
        // AddScoped(Type) makes each type its own implementation. Listing a type twice would add a
        // second registration.
        foreach (var type in scoped) services.AddScoped(type);
        // Returns the same collection so calls can be chained.
        return services;
    }
}
