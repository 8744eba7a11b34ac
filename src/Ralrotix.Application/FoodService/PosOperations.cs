using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.FoodService;
using Ralrotix.Domain.Inventory;

namespace Ralrotix.Application.FoodService;

/// <summary>شطر مالي: اسمه نوع الدفع ومبلغه (لشق الفاتورة الجزئية).</summary>
public sealed record PaymentPart(bool IsCard, decimal Amount);

/// <summary>كمية بند لتسليم جزئي.</summary>
public sealed record LineQty(Guid LineId, decimal Quantity);
