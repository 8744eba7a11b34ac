/*
 * Drives the food-service features through FoodMenuService, FoodOrderService,
 * FoodProductionService and FoodReportService on a fresh TestApp per test, then checks the results
 * against stock balances and the day's journals. ShopAsync builds the shared fixture: a restaurant
 * branch with two tables and the KITCHEN and BAR stations, six stocked ingredients at known costs,
 * two recipe items, one ready-made item, a size group and an extras group. Each test traces one
 * flow and asserts money, cost of goods sold and remaining stock as sums worked from those costs.
 * LedgerAsync also fails a test if any journal of the day is unbalanced.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Common;
using Ralrotix.Application.FoodService;
using Ralrotix.Application.Operations;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Tests;

/// <summary>Food service through the services as the Fs* view models call them.</summary>
public class FoodServiceJobTests
{
    /// <summary>
    /// 20 buns at 1, 10 meat at 40, 5 cheese at 30, 2 beans at 80, 10 milk at 5 and 50 water at 0.5
    /// give 805. Tests add or subtract this to take the opening stock out of ledger nets.
    /// </summary>
    private const decimal Opening = 20m + 400m + 150m + 160m + 50m + 25m;   // the stock ShopAsync takes in

    /// <summary>A restaurant branch: ingredients in stock, burger and coffee made to order from
    /// recipes, water ready-made from stock; coffee has a size group (large = ×1.5), burger an extras group.</summary>
    private sealed record Shop(Guid Branch, Guid Wh, Guid Kitchen, Guid Bar, Guid T1, Guid T2,
        Guid Bun, Guid Meat, Guid Cheese, Guid Beans, Guid Milk, Guid Water, Guid Burger, Guid Coffee,
        Guid Small, Guid Large, Guid ExtraCheese);

    /// <summary>
    /// Creates a product under the next suggested code, with the first unit and the first 15% tax
    /// code. Type is Stock for ingredients and water, Service for burger and coffee.
    /// </summary>
    private static async Task<Guid> ProductAsync(TestApp app, string name, ProductType type, decimal price)
    {
        var code = await app.Run<CatalogService, string>(s => s.SuggestProductCodeAsync());
        var unit = (await app.Run<CatalogService, IReadOnlyList<LookupItem>>(s => s.ListUnitsAsync()))[0];
        var tax = (await app.Run<CatalogService, IReadOnlyList<TaxCodeView>>(s => s.ListTaxCodesAsync())).First(t => t.RatePercent == 15m);
        return await app.Run<CatalogService, Guid>(s => s.SaveProductAsync(null, new ProductInput(
            code, name, null, type, null, unit.Id, price, null, true, tax.Id, null, null, [])));
    }

    /// <summary>
    /// Creates a Stock product and posts an opening adjustment into the company warehouse at the
    /// given unit cost. That cost is what recipe and cost-of-goods figures below are worked from.
    /// </summary>
    private static async Task<Guid> StockedAsync(TestApp app, string name, decimal qty, decimal cost, decimal price = 0m)
    {
        var id = await ProductAsync(app, name, ProductType.Stock, price);
        await app.Run<InventoryService, DocumentPostResult>(s => s.AdjustAsync(new StockAdjustmentRequest(
            id, app.Company.WarehouseId, Today, qty, true, "رصيد افتتاحي", Key(), cost)));
        return id;
    }

    /// <summary>
    /// kitchen is passed as the second settings flag. The cashier and report tests turn it off,
    /// while the kitchen and pickup tests keep it on.
    /// </summary>
    private static async Task<Shop> ShopAsync(TestApp app, bool kitchen = true)
    {
        var branch = app.Company.BranchId;
        // Setting up a Restaurant with 2 creates the two tables and the KITCHEN and BAR stations
        // read below.
        await app.Run<FoodMenuService, BranchSettingsView>(s => s.SetupBranchAsync(branch, BusinessType.Restaurant, 2));
        await app.Run<FoodMenuService>(s => s.SaveBranchSettingsAsync(branch,
            new BranchSettingsInput(true, kitchen, true, true, PayTiming.OnClose, "مطعم الاختبار")));
        var stations = await app.Run<FoodMenuService, IReadOnlyList<StationView>>(s => s.ListStationsAsync());
        var tables = await app.Run<FoodMenuService, IReadOnlyList<TableView>>(s => s.ListTablesAsync(branch));
        // Single throws if setup made either station code more than once or not at all.
        Guid kit = stations.Single(x => x.Code == "KITCHEN").Id, bar = stations.Single(x => x.Code == "BAR").Id;

        var bun = await StockedAsync(app, "خبز برجر", 20, 1m);
        var meat = await StockedAsync(app, "لحم مفروم", 10, 40m);
        var cheese = await StockedAsync(app, "جبن شيدر", 5, 30m);
        var beans = await StockedAsync(app, "بن", 2, 80m);
        var milk = await StockedAsync(app, "حليب", 10, 5m);
        // Water is the one stocked item with a sale price: it sells at 2 and costs 0.5 a unit.
        var water = await StockedAsync(app, "ماء", 50, 0.5m, 2m);
        var burger = await ProductAsync(app, "برجر", ProductType.Service, 25m);
        var coffee = await ProductAsync(app, "قهوة لاتيه", ProductType.Service, 12m);

        // Burger goes to the kitchen and coffee to the bar, both made to order. Water has no
        // station and sells from stock.
        await app.Run<FoodMenuService>(s => s.SaveMenuItemAsync(burger, new MenuItemInput(kit, PrepMode.MadeToOrder)));
        await app.Run<FoodMenuService>(s => s.SaveMenuItemAsync(coffee, new MenuItemInput(bar, PrepMode.MadeToOrder)));
        await app.Run<FoodMenuService>(s => s.SaveMenuItemAsync(water, new MenuItemInput(null, PrepMode.ReadyMade)));
        // Burger costs 1 × 1 + 0.15 × 40 = 7, and coffee costs 0.02 × 80 + 0.1 × 5 = 2.1.
        await app.Run<FoodMenuService>(s => s.SaveRecipeAsync(burger, [new(bun, 1m), new(meat, 0.15m)]));
        await app.Run<FoodMenuService>(s => s.SaveRecipeAsync(coffee, [new(beans, 0.02m), new(milk, 0.1m)]));
        // The size group takes exactly one option. Small adds 0 with factor 1, while large adds 3
        // with factor 1.5, so a large coffee sells at 15 and uses 1.5 times the recipe, costing
        // 3.15.
        await app.Run<FoodMenuService, Guid>(s => s.SaveGroupAsync(new GroupInput(null, "الحجم", 1, 1,
            [new(null, "صغير", 0m, 1m, true, []), new(null, "كبير", 3m, 1.5m, true, [])], [coffee])));
        // Extras take none or one option. Extra cheese adds 2 to the price and 0.03 × 30 = 0.9 of
        // cost, giving a 27 burger that costs 7.9.
        await app.Run<FoodMenuService, Guid>(s => s.SaveGroupAsync(new GroupInput(null, "الإضافات", 0, 1,
            [new(null, "جبن إضافي", 2m, 1m, true, [new(cheese, 0.03m)])], [burger])));
        // Option ids are looked up by name, so the three option names must stay distinct or
        // ToDictionary throws.
        var options = (await app.Run<FoodMenuService, MenuView>(s => s.GetMenuAsync(null, false))).Groups
            .SelectMany(g => g.Options).ToDictionary(o => o.Name, o => o.Id);
        return new Shop(branch, app.Company.WarehouseId, kit, bar, tables[0].Id, tables[1].Id, bun, meat, cheese, beans, milk,
            water, burger, coffee, options["صغير"], options["كبير"], options["جبن إضافي"]);
    }

    /// <summary>
    /// Maps each product id to its quantity in the company warehouse.
    /// </summary>
    private static async Task<Dictionary<Guid, decimal>> StockAsync(TestApp app) =>
        (await app.Run<InventoryService, IReadOnlyList<StockBalanceView>>(s => s.ListBalancesAsync(app.Company.WarehouseId)))
            .ToDictionary(b => b.ProductId, b => b.Quantity);

    /// <summary>Every entry of the day balanced; net debit of a role's account over all of them.</summary>
    private static async Task<Func<AccountRole, decimal>> LedgerAsync(TestApp app)
    {
        // Translates each AccountRole to the tenant's account id.
        var roles = await app.Run<IAccountRepository, IReadOnlyDictionary<AccountRole, Guid>>(r => r.GetMappingsAsync(app.Company.TenantId));
        var lines = new List<JournalLineView>();
        foreach (var e in await app.Run<JournalService, IReadOnlyList<JournalSummary>>(s => s.ListAsync(Today, Today)))
        {
            var j = await app.Run<JournalService, JournalView>(s => s.GetAsync(e.Id));
            // Each journal dated today must balance in base currency, or the helper fails the
            // test.
            Assert.Equal(j.Lines.Sum(l => l.DebitBase), j.Lines.Sum(l => l.CreditBase));
            lines.AddRange(j.Lines);
        }
        // Returns debit minus credit, so cash comes out positive and OutputVat negative.
        return role => lines.Where(l => l.AccountId == roles[role]).Sum(l => l.DebitBase - l.CreditBase);
    }

    /// <summary>
    /// Each order gets a fresh key. The shift is optional and left out when no cashier shift is
    /// involved.
    /// </summary>
    private static Task<OrderView> OrderAsync(TestApp app, Shop s, ServiceType service, Guid? table, Guid? shift = null) =>
        app.Run<FoodOrderService, OrderView>(o => o.CreateAsync(new NewOrderRequest(s.Branch, service, table, shift, Key())));

    /// <summary>
    /// options are modifier option ids applied to this one line.
    /// </summary>
    private static Task<OrderView> AddAsync(TestApp app, Guid order, Guid product, decimal qty, params Guid[] options) =>
        app.Run<FoodOrderService, OrderView>(o => o.AddItemAsync(order, new AddItemRequest(product, qty, options)));

    [Fact]
    public async Task BranchSetup_TypeSettingsStationsTables()
    {
        await using var app = await TestApp.NewAsync();
        var branch = app.Company.BranchId;
        // Before setup, the single branch is listed as not configured.
        Assert.False((await app.Run<FoodMenuService, IReadOnlyList<BranchSettingsView>>(s => s.ListBranchesAsync())).Single().Configured);
        // Saving settings before SetupBranchAsync is refused.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FoodMenuService>(s => s.SaveBranchSettingsAsync(branch,
            new BranchSettingsInput(true, true, false, false, PayTiming.OnOrder, null))));

        // Setting up a Restaurant turns on tables, kitchen and delivery but not pre-orders, and it
        // takes the company warehouse.
        var set = await app.Run<FoodMenuService, BranchSettingsView>(s => s.SetupBranchAsync(branch, BusinessType.Restaurant, 3));
        Assert.True(set is { Configured: true, TablesEnabled: true, KitchenEnabled: true, DeliveryEnabled: true, PreOrdersEnabled: false });
        Assert.Equal(app.Company.WarehouseId, set.WarehouseId);
        // These settings switch pre-orders on and delivery off, as the listing below confirms.
        await app.Run<FoodMenuService>(s => s.SaveBranchSettingsAsync(branch,
            new BranchSettingsInput(true, true, true, false, PayTiming.OnOrder, "أهلاً بكم")));
        await app.Run<FoodMenuService, Guid>(s => s.SaveStationAsync(null, "grill", "الشواية", 3, true));
        // Station codes clash regardless of case: grill was already saved, and the listing shows
        // it stored as GRILL.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<FoodMenuService, Guid>(s => s.SaveStationAsync(null, "GRILL", "مكرر", 4, true)));
        var terrace = await app.Run<FoodMenuService, Guid>(s => s.SaveTableAsync(null, new TableInput(branch, "تراس 1", "التراس", 2, 10)));
        // Setup already made a table with this name, so a second one is a conflict.
        await Assert.ThrowsAsync<ConflictException>(() => app.Run<FoodMenuService, Guid>(s => s.SaveTableAsync(null, new TableInput(branch, "طاولة 1", null, 4, 11))));

        var b = (await app.Run<FoodMenuService, IReadOnlyList<BranchSettingsView>>(s => s.ListBranchesAsync())).Single();
        Assert.True(b is { PreOrdersEnabled: true, DeliveryEnabled: false, DineInPayTiming: PayTiming.OnOrder, ReceiptHeader: "أهلاً بكم" });
        Assert.Equal(new[] { "KITCHEN", "BAR", "GRILL" }, (await app.Run<FoodMenuService, IReadOnlyList<StationView>>(s => s.ListStationsAsync())).Select(x => x.Code));
        var tables = await app.Run<FoodMenuService, IReadOnlyList<TableView>>(s => s.ListTablesAsync(branch));
        // Three tables come from setup, plus the terrace.
        Assert.Equal(4, tables.Count);
        Assert.Contains(tables, t => t.Id == terrace && t.Area == "التراس" && t.Seats == 2);
    }

    [Fact]
    public async Task Menu_RecipesAndModifierGroups()
    {
        await using var app = await TestApp.NewAsync();
        var s = await ShopAsync(app);
        var menu = await app.Run<FoodMenuService, MenuView>(m => m.GetMenuAsync(s.Wh, false));
        // Only burger, coffee and water are menu items; the six ingredients are not.
        Assert.Equal(3, menu.Items.Count);
        var burger = menu.Items.Single(i => i.ProductId == s.Burger);
        // A made-to-order item has no on-hand figure, while water shows its 50 in stock.
        Assert.True(burger is { HasRecipe: true, StationName: "المطبخ", Price: 25m, OnHand: null });
        Assert.Equal(50m, menu.Items.Single(i => i.ProductId == s.Water).OnHand);
        Assert.Single(menu.Items.Single(i => i.ProductId == s.Coffee).ModifierGroupIds);
        var recipe = await app.Run<FoodMenuService, RecipeView>(m => m.GetRecipeAsync(s.Burger, null));
        Assert.Equal(7m, recipe.Cost);                                   // 1 × 1.00 + 0.15 × 40.00
        var details = await app.Run<FoodMenuService, IReadOnlyList<GroupDetailView>>(m => m.ListGroupDetailsAsync());
        Assert.Equal([s.Coffee], details.Single(d => d.Group.Name == "الحجم").ProductIds);
        Assert.Equal(0.03m, details.Single(d => d.Group.Name == "الإضافات").Group.Options.Single().Ingredients.Single().Quantity);

        // Both saves are refused: the burger as an ingredient of coffee, and switching the burger
        // to ready-made.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FoodMenuService>(m => m.SaveRecipeAsync(s.Coffee, [new(s.Burger, 1m)])));
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FoodMenuService>(m => m.SaveMenuItemAsync(s.Burger, new MenuItemInput(null, PrepMode.ReadyMade))));
        // Hiding water and clearing the burger's groups both show up in the next menu read.
        await app.Run<FoodMenuService>(m => m.SetAvailableAsync(s.Water, false));
        await app.Run<FoodMenuService>(m => m.SetItemGroupsAsync(s.Burger, []));
        menu = await app.Run<FoodMenuService, MenuView>(m => m.GetMenuAsync(null, false));
        Assert.False(menu.Items.Single(i => i.ProductId == s.Water).IsAvailable);
        Assert.Empty(menu.Items.Single(i => i.ProductId == s.Burger).ModifierGroupIds);
    }

    [Fact]
    public async Task Cashier_OrderCheckoutMoveCancelShift()
    {
        await using var app = await TestApp.NewAsync();
        var s = await ShopAsync(app, kitchen: false);
        // The shift opens with 100 in the drawer, which the close adds to cash sales.
        var shift = await app.Run<FoodOrderService, ShiftView>(o => o.OpenShiftAsync(s.Wh, 100m));
        var order = await OrderAsync(app, s, ServiceType.DineIn, s.T1, shift.Id);
        await AddAsync(app, order.Id, s.Burger, 2, s.ExtraCheese);              // 2 × 27
        await AddAsync(app, order.Id, s.Coffee, 1, s.Large);                    // 15
        await AddAsync(app, order.Id, s.Water, 2);                              // 2 × 2
        await Assert.ThrowsAsync<ValidationException>(() => AddAsync(app, order.Id, s.Coffee, 1));   // the size is required
        // A small coffee at 12 is added so it can be cancelled after sending; Lines.Last() is its
        // line.
        var extra = (await AddAsync(app, order.Id, s.Coffee, 1, s.Small)).Lines.Last();
        // A discount of 5 brings 54 + 15 + 4 = 73 down to 68, with the extra coffee left out.
        await app.Run<FoodOrderService, OrderView>(o => o.SetDiscountAsync(order.Id, 5m, null, 0));
        await app.Run<FoodOrderService, OrderView>(o => o.SendAsync(order.Id));
        // After the move T2 is occupied, so opening a second dine-in order there is a conflict.
        await app.Run<FoodOrderService, OrderView>(o => o.MoveTableAsync(order.Id, s.T2));
        await Assert.ThrowsAsync<ConflictException>(() => OrderAsync(app, s, ServiceType.DineIn, s.T2, shift.Id));
        order = await app.Run<FoodOrderService, OrderView>(o => o.CancelItemAsync(order.Id, extra.Id, "طلب العميل"));
        // 68 = 73 − 5, so the cancelled 12 coffee is not in the total.
        Assert.Equal((s.T2, 68m), (order.TableId!.Value, order.Total));
        var tables = await app.Run<FoodOrderService, IReadOnlyList<TableStatusView>>(o => o.TablesAsync(s.Branch));
        Assert.Equal(TableState.Free, tables.Single(t => t.TableId == s.T1).State);
        Assert.Equal(order.Id, tables.Single(t => t.TableId == s.T2).OrderId);

        // Card 20 and 50 cash are tendered against 68: 48 of the cash is applied and 2 is given
        // back as change.
        var paid = await app.Run<FoodOrderService, CheckoutResult>(o => o.CheckoutAsync(new CheckoutRequest(order.Id, shift.Id,
            [new PaymentPart(true, 20m), new PaymentPart(false, 50m)], Key())));
        Assert.Equal((68m, 20m, 48m, 2m, true), (paid.GrandTotal, paid.Card, paid.Cash, paid.Change, paid.OrderClosed));
        var invoice = await app.Run<SalesService, Ralrotix.Domain.Documents.SalesInvoice>(x => x.GetAsync(paid.InvoiceId));
        var net = await LedgerAsync(app);
        // Cash and bank nets follow the applied amounts, not the 50 tendered. OutputVat is
        // credited with the invoice's tax.
        Assert.Equal((48m, 20m, -invoice.TotalTax), (net(AccountRole.Cash), net(AccountRole.Bank), net(AccountRole.OutputVat)));
        Assert.Equal(2 * 7.9m + 3.15m + 2 * 0.5m, net(AccountRole.CostOfGoodsSold)); // burgers with cheese, large coffee, water
        // Remaining stock is buns 20 − 2, meat 10 − 0.3, cheese 5 − 0.06, beans 2 − 0.03 for the
        // large size, milk 10 − 0.15 and water 50 − 2. The cancelled small coffee used nothing.
        var stock = await StockAsync(app);
        Assert.Equal((18m, 9.7m, 4.94m, 1.97m, 9.85m, 48m),
            (stock[s.Bun], stock[s.Meat], stock[s.Cheese], stock[s.Beans], stock[s.Milk], stock[s.Water]));

        // Expected cash is the 100 float + 48 = 148. Counted cash is 147, so the difference is −1.
        var closed = await app.Run<FoodOrderService, FsShiftSummary>(o => o.CloseShiftAsync(shift.Id, 147m, "نقص ريال"));
        Assert.Equal((48m, 20m), (closed.CashSales, closed.CardSales));
        Assert.True(closed.Shift is { IsOpen: false, ExpectedCash: 148m, CountedCash: 147m, Difference: -1m, Notes: "نقص ريال" });
        // Checks again that the shift close left every journal balanced.
        await LedgerAsync(app);
    }

    [Fact]
    public async Task KitchenDisplay_AckStartReadyServe()
    {
        await using var app = await TestApp.NewAsync();
        var s = await ShopAsync(app);
        var order = await OrderAsync(app, s, ServiceType.DineIn, s.T1);
        await AddAsync(app, order.Id, s.Burger, 1);
        await AddAsync(app, order.Id, s.Burger, 1, s.ExtraCheese);
        order = await AddAsync(app, order.Id, s.Coffee, 1, s.Small);
        // Line ids in the order they were added: plain burger, burger with cheese, small coffee.
        Guid b1 = order.Lines[0].Id, b2 = order.Lines[1].Id, coffee = order.Lines[2].Id;
        await app.Run<FoodOrderService, OrderView>(o => o.SendAsync(order.Id));
        var kds = await app.Run<FoodOrderService, KitchenView>(o => o.KitchenAsync(s.Branch, null));
        // After sending, all three lines are Sent, and the bar filter sees only the coffee.
        Assert.Equal(3, kds.Lines.Count(l => l.Status == LineStatus.Sent));
        Assert.Single((await app.Run<FoodOrderService, KitchenView>(o => o.KitchenAsync(s.Branch, s.Bar))).Lines);

        // Cancelling a sent line raises a Cancelled change at its station, which stays until
        // AcknowledgeTicketAsync clears it.
        await app.Run<FoodOrderService, OrderView>(o => o.CancelItemAsync(order.Id, coffee, "نفد الحليب"));
        var change = Assert.Single((await app.Run<FoodOrderService, KitchenView>(o => o.KitchenAsync(s.Branch, s.Bar))).Changes);
        Assert.Equal(TicketKind.Cancelled, change.Kind);
        await app.Run<FoodOrderService>(o => o.AcknowledgeTicketAsync(change.Id));
        Assert.Empty((await app.Run<FoodOrderService, KitchenView>(o => o.KitchenAsync(s.Branch, null))).Changes);

        await app.Run<FoodOrderService>(o => o.StartAsync([b1, b2]));                            // ingredients consumed
        // Serving a line that is not yet ready throws a DomainException.
        await Assert.ThrowsAsync<DomainException>(() => app.Run<FoodOrderService>(o => o.ServeAsync([b1])));
        await app.Run<FoodOrderService, OrderView>(o => o.CancelItemAsync(order.Id, b2, "سقط"));  // started → waste
        await app.Run<FoodOrderService>(o => o.ReadyAsync([b1]));
        await app.Run<FoodOrderService>(o => o.ServeAsync([b1]));
        order = await app.Run<FoodOrderService, OrderView>(o => o.GetAsync(order.Id));
        // Only the served plain burger is left in the total at 25, and the order reports stage
        // Ready.
        Assert.Equal((OrderStage.Ready, 25m), (order.Stage, order.Total));
        Assert.True(order.Lines.Single(l => l.Id == b2).Wasted);
        Assert.Empty((await app.Run<FoodOrderService, KitchenView>(o => o.KitchenAsync(s.Branch, null))).Lines);

        var net = await LedgerAsync(app);
        // Cost of goods is the served burger's 7. The wasted cheese burger's 7.9 goes to
        // InventoryAdjustment, whose net also holds −805 from opening stock, so Opening is added
        // back.
        Assert.Equal((7m, 7.9m), (net(AccountRole.CostOfGoodsSold), net(AccountRole.InventoryAdjustment) + Opening));
        var stock = await StockAsync(app);
        // Buns and meat for two burgers are used, along with one portion of cheese. Beans are
        // untouched because the coffee was cancelled before it was started.
        Assert.Equal((18m, 9.7m, 4.97m, 2m), (stock[s.Bun], stock[s.Meat], stock[s.Cheese], stock[s.Beans]));
    }

    [Fact]
    public async Task PickupBoard_PreparingReadyServed()
    {
        await using var app = await TestApp.NewAsync();
        var s = await ShopAsync(app);
        var order = await OrderAsync(app, s, ServiceType.Takeaway, null);
        await AddAsync(app, order.Id, s.Water, 1);
        order = await AddAsync(app, order.Id, s.Burger, 2);
        var waiting = await OrderAsync(app, s, ServiceType.Takeaway, null);
        await AddAsync(app, waiting.Id, s.Water, 1);                                              // not sent: not on the board
        // Takeaway orders get pickup numbers in creation order, 1 and 2.
        Assert.Equal((1, 2), (order.PickupNumber, waiting.PickupNumber));
        await app.Run<FoodOrderService, OrderView>(o => o.SendAsync(order.Id));
        var board = await app.Run<FoodOrderService, PickupBoard>(o => o.PickupBoardAsync(s.Branch));
        // The board renders as preparing|ready: order 1 is preparing, and the unsent order 2 is
        // absent.
        Assert.Equal("1|", string.Join(",", board.Preparing) + "|" + string.Join(",", board.Ready));
        var burger = order.Lines.Single(l => l.ProductId == s.Burger).Id;
        // Only the burger is marked ready, yet order 1 moves to Ready, so the ready-made water
        // line does not hold it back.
        await app.Run<FoodOrderService>(o => o.ReadyAsync([burger]));
        board = await app.Run<FoodOrderService, PickupBoard>(o => o.PickupBoardAsync(s.Branch));
        Assert.Equal("|1", string.Join(",", board.Preparing) + "|" + string.Join(",", board.Ready));
        // Serving every line takes the order off the board.
        await app.Run<FoodOrderService>(o => o.ServeAsync(order.Lines.Select(l => l.Id).ToList()));
        board = await app.Run<FoodOrderService, PickupBoard>(o => o.PickupBoardAsync(s.Branch));
        Assert.Empty(board.Preparing.Concat(board.Ready));
    }

    [Fact]
    public async Task PreOrders_DepositReadyDeliverCancelRefund()
    {
        await using var app = await TestApp.NewAsync();
        var s = await ShopAsync(app);
        // Builds a request due tomorrow with the same customer name and phone each time; only the
        // deposit and lines vary.
        PreOrderRequest Request(decimal deposit, params PreOrderLine[] lines) => new(s.Branch, "سارة", "0551234567",
            DateTimeOffset.Now.AddDays(1), "بدون بصل", lines, deposit, false, Key());
        // A deposit of 100 on a 50 order is refused.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FoodProductionService, PreOrderView>(p => p.CreatePreOrderAsync(
            Request(100m, new PreOrderLine(s.Burger, 2)))));
        var pre = await app.Run<FoodProductionService, PreOrderView>(p => p.CreatePreOrderAsync(
            Request(20m, new PreOrderLine(s.Burger, 2), new PreOrderLine(s.Water, 3, null, "بارد"))));
        // 2 × 25 + 3 × 2 = 56, and less the 20 deposit that leaves 36.
        Assert.Equal((56m, 20m, 36m), (pre.Total, pre.Paid, pre.Remaining));
        Assert.Equal(PreOrderStatus.Ready, (await app.Run<FoodProductionService, PreOrderView>(p => p.MarkReadyAsync(pre.Id))).Status);
        // Delivery invoices the full 56, applies the deposit and collects the remaining 36.
        var done = await app.Run<FoodProductionService, DeliverPreOrderResult>(p => p.DeliverAsync(new DeliverPreOrderRequest(pre.Id, false, Key())));
        Assert.Equal((56m, 20m, 36m), (done.GrandTotal, done.DepositApplied, done.Collected));

        var other = await app.Run<FoodProductionService, PreOrderView>(p => p.CreatePreOrderAsync(Request(10m, new PreOrderLine(s.Coffee, 1))));
        Assert.Equal(other.CustomerId, pre.CustomerId);                                          // found by phone
        // Cancels the second pre-order. The ledger check below shows its 10 deposit does not stay
        // in cash.
        await app.Run<FoodProductionService, PreOrderView>(p => p.CancelPreOrderAsync(other.Id, "ألغى العميل", true, false, Key()));
        var list = await app.Run<FoodProductionService, IReadOnlyList<PreOrderView>>(p => p.ListPreOrdersAsync(Today, Today.AddDays(2)));
        Assert.Equal(PreOrderStatus.Delivered, list.Single(p => p.Id == pre.Id).Status);
        Assert.Equal(PreOrderStatus.Cancelled, list.Single(p => p.Id == other.Id).Status);

        var net = await LedgerAsync(app);
        var invoice = await app.Run<SalesService, Ralrotix.Domain.Documents.SalesInvoice>(x => x.GetAsync(done.InvoiceId));
        // Cash of 56 is the 20 deposit plus the 36 collected, and receivables net to zero.
        Assert.Equal((56m, 0m, -invoice.TotalTax), (net(AccountRole.Cash), net(AccountRole.AccountsReceivable), net(AccountRole.OutputVat)));
        // Cost of goods is two 7 burgers and three 0.5 waters. Stock keeps buns and meat for two
        // burgers used, and water at 50 − 3.
        Assert.Equal(2 * 7m + 3 * 0.5m, net(AccountRole.CostOfGoodsSold));
        var stock = await StockAsync(app);
        Assert.Equal((18m, 9.7m, 47m), (stock[s.Bun], stock[s.Meat], stock[s.Water]));
    }

    [Fact]
    public async Task ProductionBatch_AndWaste()
    {
        await using var app = await TestApp.NewAsync();
        var s = await ShopAsync(app);
        var cake = await ProductAsync(app, "كعكة", ProductType.Stock, 30m);
        await app.Run<FoodMenuService>(m => m.SaveMenuItemAsync(cake, new MenuItemInput(null, PrepMode.ReadyMade)));
        // The cake recipe uses 2 buns and 0.2 milk per unit.
        await app.Run<FoodMenuService>(m => m.SaveRecipeAsync(cake, [new(s.Bun, 2m), new(s.Milk, 0.2m)]));
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FoodProductionService, ProductionView>(p => p.ProduceAsync(
            new ProductionRequest(s.Water, s.Wh, Today, 5, Key()))));                            // no recipe
        // Ten cakes take 20 buns at 1 and 2 milk at 5, costing 30, or 3 each.
        var batch = await app.Run<FoodProductionService, ProductionView>(p => p.ProduceAsync(
            new ProductionRequest(cake, s.Wh, Today, 10, Key(), Today.AddDays(3), "دفعة الصباح")));
        Assert.Equal((30m, 3m), (batch.Cost, batch.UnitCost));
        Assert.Single(await app.Run<FoodProductionService, IReadOnlyList<ProductionView>>(p => p.ListProductionAsync(Today, Today)));
        // Wasting 2 cakes at a unit cost of 3 posts 6.
        var waste = await app.Run<FoodProductionService, DocumentPostResult>(p => p.WasteAsync(new WasteRequest(cake, s.Wh, Today, 2, "تالف", Key())));
        Assert.Equal(6m, waste.GrandTotal);

        var stock = await StockAsync(app);
        // All 20 buns are used, milk stands at 10 − 2, and 10 − 2 cakes remain.
        Assert.Equal((8m, 0m, 8m), (stock[cake], stock[s.Bun], stock[s.Milk]));
        var net = await LedgerAsync(app);
        // The Inventory net equals the 805 opening less the 6 of waste, so the batch itself left
        // it unchanged.
        Assert.Equal(Opening - 6m, net(AccountRole.Inventory));
    }

    [Fact]
    public async Task Reports_AgreeWithWhatWasSold()
    {
        await using var app = await TestApp.NewAsync();
        var s = await ShopAsync(app, kitchen: false);
        var shift = await app.Run<FoodOrderService, ShiftView>(o => o.OpenShiftAsync(s.Wh, 0m));
        var dine = await OrderAsync(app, s, ServiceType.DineIn, s.T1, shift.Id);
        await AddAsync(app, dine.Id, s.Burger, 2);
        await AddAsync(app, dine.Id, s.Water, 2);
        // Dine-in is 2 burgers at 50 plus 2 waters at 4, for 54, all in cash.
        await app.Run<FoodOrderService, CheckoutResult>(o => o.CheckoutAsync(new CheckoutRequest(dine.Id, shift.Id, [new PaymentPart(false, 54m)], Key())));
        var away = await OrderAsync(app, s, ServiceType.Takeaway, null, shift.Id);
        // Takeaway is 2 large coffees at 15, for 30 on card.
        await AddAsync(app, away.Id, s.Coffee, 2, s.Large);
        await app.Run<FoodOrderService, CheckoutResult>(o => o.CheckoutAsync(new CheckoutRequest(away.Id, shift.Id, [new PaymentPart(true, 30m)], Key())));
        // One water is wasted at a cost of 0.5. It appears in the waste and profit figures, not in
        // sales.
        await app.Run<FoodProductionService, DocumentPostResult>(p => p.WasteAsync(new WasteRequest(s.Water, s.Wh, Today, 1, "مكسورة", Key())));
        // A range that ends before it starts is refused.
        await Assert.ThrowsAsync<ValidationException>(() => app.Run<FoodReportService, IReadOnlyList<FsSalesRow>>(r => r.ByBranchAsync(Today, Today.AddDays(-1))));

        var branch = Assert.Single(await app.Run<FoodReportService, IReadOnlyList<FsSalesRow>>(r => r.ByBranchAsync(Today, Today)));
        // Two invoices: 54 + 30 = 84.
        Assert.Equal((2, 84m), (branch.Invoices, branch.Total));
        Assert.Equal(84m, (await app.Run<FoodReportService, IReadOnlyList<FsSalesRow>>(r => r.ByHourAsync(Today, Today, null))).Sum(r => r.Total));
        var channels = (await app.Run<FoodReportService, IReadOnlyList<FsSalesRow>>(r => r.ByChannelAsync(Today, Today, null))).ToDictionary(r => r.Key, r => r.Total);
        Assert.Equal((54m, 30m), (channels["DineIn"], channels["Takeaway"]));
        var pay = (await app.Run<FoodReportService, IReadOnlyList<FsSalesRow>>(r => r.ByPaymentAsync(Today, Today, null))).ToDictionary(r => r.Key, r => r.Total);
        Assert.Equal((54m, 30m), (pay["cash"], pay["card"]));
        var items = (await app.Run<FoodReportService, IReadOnlyList<FsItemRow>>(r => r.ByItemAsync(Today, Today, null))).ToDictionary(r => r.ProductId);
        // Item costs are burgers 2 × 7, coffees 2 × 3.15 = 6.3 and waters 2 × 0.5 = 1.
        Assert.Equal((2m, 14m, 6.3m, 1m), (items[s.Burger].Quantity, items[s.Burger].Cost, items[s.Coffee].Cost, items[s.Water].Cost));
        var recipes = (await app.Run<FoodReportService, IReadOnlyList<RecipeCostRow>>(r => r.RecipeCostsAsync(null))).ToDictionary(r => r.ProductId);
        // Recipe costs are per base unit, so coffee shows 2.1 without the large factor. Water has
        // no recipe and reports its stock cost of 0.5.
        Assert.Equal((7m, 2.1m, 0.5m), (recipes[s.Burger].Cost, recipes[s.Coffee].Cost, recipes[s.Water].Cost));
        var waste = Assert.Single(await app.Run<FoodReportService, IReadOnlyList<WasteRow>>(r => r.WasteAsync(Today, Today)));
        Assert.Equal((0.5m, "هدر/إتلاف"), (waste.Cost, waste.Source));

        var profit = await app.Run<FoodReportService, FsProfitReport>(r => r.ProfitAsync(Today, Today));
        var net = await LedgerAsync(app);
        Assert.Equal(branch.Net, profit.Sales);
        Assert.Equal(items.Values.Sum(i => i.Net), profit.NetSales);
        Assert.Equal(items.Values.Sum(i => i.Cost), profit.Cost);
        // Item costs sum to 21.3 and match the cost-of-goods ledger net; the gross-profit check
        // subtracts that same 21.3.
        Assert.Equal(net(AccountRole.CostOfGoodsSold), profit.Cost);
        Assert.Equal(profit.NetSales - 21.3m, profit.GrossProfit);
        Assert.Equal(0.5m, profit.Waste);
    }
}
