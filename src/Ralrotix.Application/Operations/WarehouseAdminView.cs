namespace Ralrotix.Application.Operations;

/// <summary>عرض أعداد مستودعات المؤسّسة وإحصاءاتها للإدارة.</summary>
public sealed record WarehouseAdminView(
    Guid Id,
    string Code,
    string NameAr,
    string? NameEn,
    bool IsActive,
    decimal StockValue,
    decimal ItemsWithStock
);
