using System.Globalization;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Fiscal;
using Ralrotix.Domain.Identity;

namespace Ralrotix.Desktop.Infrastructure
{
	/// <summary>
	/// أسماء العرض العربية والتواريخ والأرقام داخل الواجهات مشتركة لكل الشاشات بدل تكرارها أو استخدام أسماء الكود.
	/// </summary>
	public static class Display
	{
		// Separators and date formats are pinned to the invariant culture, so figures do not
		// depend on what the machine's regional settings resolve to.
		private static readonly CultureInfo Numbers = CultureInfo.InvariantCulture;

		/// <summary>يعرض المبلغ بفاصلة آلاف لاتينية، لتفادي خلل اتجاه الفاصلة في النظام المحلي العربي.</summary>
		public static string Money(decimal v) => v.ToString("#,##0.00", Numbers);

		/// <summary>المبلغ نفسه، أو خانة فارغة عندما يكون صفراً.</summary>
		public static string MoneyOrEmpty(decimal v) => v == 0m ? "" : Money(v);

		/// <summary>
		/// In a custom format '/' is the culture's date separator. The invariant culture fixes it
		/// to '/' whatever the machine's settings.
		/// </summary>
		public static string Date(DateOnly d) => d.ToString("yyyy/MM/dd", Numbers);
		/// <summary>
		/// Converted to the machine's local time first; shown to the minute only.
		/// </summary>
		public static string Stamp(DateTimeOffset d) => d.ToLocalTime().ToString("yyyy/MM/dd HH:mm", Numbers);

		/// <summary>
		/// A null date becomes today's local date.
		/// </summary>
		public static DateOnly ToDateOnly(DateTime? d) => DateOnly.FromDateTime(d ?? DateTime.Today);
		/// <summary>
		/// The result is midnight with an unspecified DateTimeKind.
		/// </summary>
		public static DateTime ToDateTime(DateOnly d) => d.ToDateTime(TimeOnly.MinValue);

		/// <summary>
		/// In this and the following switches, an unmapped member falls back to its code name. A
		/// newly added enum value shows untranslated until it is listed here.
		/// </summary>
		public static string Of(JournalStatus s) => s switch
		{
			JournalStatus.Draft => "مسودة",
			JournalStatus.Posted => "مرحّل",
			JournalStatus.Reversed => "معكوس",
			_ => s.ToString(),
		};

		public static string Of(JournalSource s) => s switch
		{
			JournalSource.Manual => "يدوي",
			JournalSource.OpeningBalance => "أرصدة افتتاحية",
			JournalSource.SalesInvoice => "فاتورة مبيعات",
			JournalSource.SalesReturn => "مرتجع مبيعات",
			JournalSource.PurchaseInvoice => "فاتورة مشتريات",
			JournalSource.PurchaseReturn => "مرتجع مشتريات",
			JournalSource.Receipt => "سند قبض",
			JournalSource.Payment => "سند صرف",
			JournalSource.Inventory => "مخزون",
			JournalSource.Pos => "نقاط البيع",
			JournalSource.Depreciation => "إهلاك",
			JournalSource.Payroll => "رواتب",
			JournalSource.Reversal => "قيد عكسي",
			JournalSource.YearEndClosing => "إقفال سنوي",
			JournalSource.FxRevaluation => "فروق عملة",
			JournalSource.CostOfSales => "تكلفة مبيعات",
			JournalSource.SalesDebitNote => "إشعار مدين مبيعات",
			_ => s.ToString(),
		};

		public static string Of(AccountType t) => t switch
		{
			AccountType.Asset => "أصول",
			AccountType.Liability => "خصوم",
			AccountType.Equity => "حقوق ملكية",
			AccountType.Revenue => "إيرادات",
			AccountType.Expense => "مصروفات",
			_ => t.ToString(),
		};

		/// <summary>
		/// Any status other than Open is shown as closed.
		/// </summary>
		public static string Of(FiscalStatus s) => s == FiscalStatus.Open ? "مفتوحة" : "مقفلة";

		/// <summary>تسمية عربية لمعرّف عملية في سجل التدقيق، أو المعرّف نفسه إن لم تكن له تسمية.</summary>
		public static string Operation(string op) => op switch
		{
			"journal.reverse" => "عكس قيد مرحّل",
			"period.reopen" => "إعادة فتح فترة مالية",
			"document.cancel" => "تعديل أو إلغاء فاتورة مرحّلة",
			_ => op,
		};

		public static string Of(Ralrotix.Domain.Accounting.Posting.SettlementType s) => s switch
		{
			Ralrotix.Domain.Accounting.Posting.SettlementType.Cash => "نقدي",
			Ralrotix.Domain.Accounting.Posting.SettlementType.Credit => "آجل",
			Ralrotix.Domain.Accounting.Posting.SettlementType.Card => "شبكة",
			Ralrotix.Domain.Accounting.Posting.SettlementType.Bank => "تحويل بنكي",
			Ralrotix.Domain.Accounting.Posting.SettlementType.Mixed => "مختلط (نقد + شبكة)",
			_ => s.ToString(),
		};

		/// <summary>
		/// Any direction other than Receipt is shown as payment.
		/// </summary>
		public static string Of(Ralrotix.Domain.Documents.VoucherDirection d) => d == Ralrotix.Domain.Documents.VoucherDirection.Receipt ? "قبض" : "صرف";

		public static string Of(Ralrotix.Domain.Inventory.StockMovementType t) => t switch
		{
			Ralrotix.Domain.Inventory.StockMovementType.Opening => "رصيد افتتاحي",
			Ralrotix.Domain.Inventory.StockMovementType.PurchaseReceipt => "مشتريات",
			Ralrotix.Domain.Inventory.StockMovementType.SaleIssue => "مبيعات",
			Ralrotix.Domain.Inventory.StockMovementType.AdjustmentIn => "تسوية زيادة",
			Ralrotix.Domain.Inventory.StockMovementType.AdjustmentOut => "تسوية نقص",
			Ralrotix.Domain.Inventory.StockMovementType.SaleReturnIn => "مرتجع مبيعات",
			Ralrotix.Domain.Inventory.StockMovementType.PurchaseReturnOut => "مرتجع مشتريات",
			Ralrotix.Domain.Inventory.StockMovementType.TransferIn => "تحويل وارد",
			Ralrotix.Domain.Inventory.StockMovementType.TransferOut => "تحويل صادر",
			Ralrotix.Domain.Inventory.StockMovementType.Damaged => "تالف",
			Ralrotix.Domain.Inventory.StockMovementType.CancelIn => "إلغاء فاتورة مبيعات",
			Ralrotix.Domain.Inventory.StockMovementType.CancelOut => "إلغاء فاتورة مشتريات",
			Ralrotix.Domain.Inventory.StockMovementType.Consumption => "استهلاك وصفة",
			Ralrotix.Domain.Inventory.StockMovementType.ProductionIn => "ناتج إنتاج",
			Ralrotix.Domain.Inventory.StockMovementType.ProductionOut => "صرف للإنتاج",
			_ => t.ToString(),
		};

		/// <summary>كمية بعرف العرض العربي نفسه: أربع منازل عشرية على الأكثر بلا أصفار زائدة.</summary>
		public static string Qty(decimal q) => q.ToString("#,##0.####", Numbers);

		/// <summary>
		/// الاسم العربي للدور من تعريفات أدوار النظام، أو الرمز نفسه إن لم يوجد له تعريف.
		/// </summary>
		public static string Role(string code) => SystemRoles.Definitions.FirstOrDefault(r => r.Code == code)?.NameAr ?? code;
	}
}
