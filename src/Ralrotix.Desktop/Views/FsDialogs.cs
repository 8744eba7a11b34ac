/*
 * Builds every point-of-sale dialog and secondary screen in code, with no XAML, using a few shared
 * factories (NewWindow, Btn, Lbl, Card) that take colours and styles from application resources by
 * key. Each modal dialog keeps its working state in local variables captured by event handlers. It
 * stores its answer in a local result and sets DialogResult, so ShowDialog returning true is the
 * only way a value comes back, and cancel or close yields null. The pickup board and the customer
 * display are modeless windows held in static fields, so only one of each is open at a time.
 * ShowCustomerDisplay must run before UpdateCustomerDisplay has any effect, and closing either
 * window clears its fields.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ralrotix.Application.FoodService;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.ViewModels;

namespace Ralrotix.Desktop.Views;

/// <summary>Point-of-sale dialogs and screens — RTL, large controls.</summary>
public static class FsDialogs
{
    /// <summary>
    /// Shared by all dialogs for validation messages; unlike the other colours here it is a fixed
    /// brush, not a themed resource.
    /// </summary>
    private static readonly Brush ErrorBrush = Brushes.Firebrick;
    /// <summary>
    /// Single-instance handles for the two modeless screens: non-null while the window is open and
    /// reset to null by each window's Closed handler.
    /// </summary>
    private static Window? _pickup, _customer;
    /// <summary>
    /// Parts of the customer display that UpdateCustomerDisplay rewrites; they are set together
    /// with _customer and cleared with it.
    /// </summary>
    private static TextBlock? _customerTitle, _customerTotal;
    private static StackPanel? _customerLines;

    /// <summary>
    /// Base for the modal dialogs: right-to-left, fixed size, hidden from the taskbar, and centred
    /// on the main window. When sizeToContent is false the caller must set Height itself, as every
    /// such caller here does, capping it at the work area minus 40. Background and text use
    /// resource references, so they follow theme brushes that are swapped at run time.
    /// </summary>
    private static Window NewWindow(string title, double width, bool sizeToContent = true)
    {
        // Owner comes through ?., so it stays null instead of throwing when there is no current
        // Application or main window.
        var w = new Window
        {
            Title = title,
            Width = width,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = new FontFamily("Segoe UI, Tahoma"),
            FontSize = 15,
            Owner = System.Windows.Application.Current?.MainWindow
        };
        // Only the height follows the content; the width stays at the value passed in.
        if (sizeToContent) w.SizeToContent = SizeToContent.Height;
        w.SetResourceReference(Control.BackgroundProperty, "Brush.Background");
        w.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        return w;
    }

    /// <summary>
    /// The style is looked up by resource key at run time: "Button.Tool" by default,
    /// "Button.Primary" for confirm buttons. minHeight keeps the buttons large enough to tap.
    /// </summary>
    private static Button Btn(string text, string style = "Button.Tool", double minHeight = 46)
    {
        var b = new Button { Content = text, MinHeight = minHeight, Margin = new Thickness(4), FontSize = 15, Padding = new Thickness(14, 6, 14, 6) };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        return b;
    }

    /// <summary>
    /// Wrapping label. muted switches the foreground to the themed "Brush.TextMuted" resource; bold
    /// only sets SemiBold.
    /// </summary>
    private static TextBlock Lbl(string text, double size = 14, bool bold = false, bool muted = false)
    {
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4) };
        if (bold) t.FontWeight = FontWeights.SemiBold;
        if (muted) t.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        return t;
    }

    /// <summary>
    /// Rounded, bordered panel on the themed surface brush; the default margin leaves 10 below it
    /// to separate stacked cards.
    /// </summary>
    private static Border Card(UIElement child, Thickness? margin = null)
    {
        var b = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = margin ?? new Thickness(0, 0, 0, 10), Child = child };
        b.SetResourceReference(Border.BackgroundProperty, "Brush.Surface");
        b.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
        b.BorderThickness = new Thickness(1);
        return b;
    }

    /// <summary>
    /// Invariant format with a thousands separator and two decimals, whatever the user's culture:
    /// 1234.5 → "1,234.50". Callers that print their own sign pass the absolute value.
    /// </summary>
    private static string Money(decimal v) => v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Thin wrapper over Amount.TryParse used for payer amounts. Running totals ignore its bool;
    /// only the confirm handler checks it.
    /// </summary>
    private static bool TryAmount(string text, out decimal value) => Amount.TryParse(text, out value);

    // ---- modifiers: large toggle tiles + live price ---------------------

    /// <summary>Toggle tiles per modifier group, ملاحظة للمطبخ, quantity stepper; returns null on cancel.
    /// <paramref name="preview"/> opens the dialog from product setup and shows what would be added instead of adding it.</summary>
    public static (IReadOnlyList<Guid> Options, decimal Quantity, string? Notes)? AskOptions(
        MenuItemView item, IReadOnlyList<ModifierGroupView> groups, IReadOnlyList<Guid>? selected = null, decimal quantity = 1, string? notes = null, bool preview = false)
    {
        // Fixed height with an inner scroll, so long modifier lists stay inside the screen; the
        // cap is 760 or the work area minus 40.
        var w = NewWindow(preview ? "معاينة في الكاشير — " + item.Name : item.Name, 620, sizeToContent: false);
        w.Height = Math.Min(760, SystemParameters.WorkArea.Height - 40);
        // Working selection, seeded from the caller's earlier choice so an existing line can be
        // edited; the HashSet also drops duplicate ids.
        var chosen = new HashSet<Guid>(selected ?? Array.Empty<Guid>());
        // Resolves the item's group ids against the full group list, keeping the item's order; an
        // id with no matching group becomes null and OfType drops it.
        var mine = item.ModifierGroupIds.Select(id => groups.FirstOrDefault(g => g.Id == id)).OfType<ModifierGroupView>().ToList();
        // Local copy changed by the stepper and read into the result on confirm.
        var qty = quantity;
        var priceText = new TextBlock { FontSize = 24, FontWeight = FontWeights.Bold };
        priceText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Primary");
        var error = new TextBlock { Foreground = ErrorBrush, TextWrapping = TextWrapping.Wrap };
        var qtyText = new TextBlock { FontSize = 22, FontWeight = FontWeights.Bold, MinWidth = 50, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var notesBox = new TextBox { Text = notes ?? "", MinHeight = 40, FontSize = 15 };
        // Every tile together with its option and group, so Refresh can set IsChecked again from
        // chosen after any change.
        var toggles = new List<(System.Windows.Controls.Primitives.ToggleButton Btn, ModifierOptionView Opt, ModifierGroupView Grp)>();

        // The one place that recomputes the live price and redraws the quantity and the tile
        // states from chosen and qty; every handler ends by calling it.
        void Refresh()
        {
            // Unit price is the base price plus the deltas of the chosen options that belong to
            // this item's groups; chosen ids from anywhere else add nothing. Example: base 12 with
            // +3 and −2 chosen gives 13.
            var extra = item.Price + mine.SelectMany(g => g.Options).Where(o => chosen.Contains(o.Id)).Sum(o => o.PriceDelta);
            // A negative unit price is raised to 0 before it is multiplied by the quantity: base 5
            // with a −8 option and qty 2 shows 0.00.
            priceText.Text = Money(Math.Max(0, extra) * qty) + " ريال";
            qtyText.Text = qty.ToString("0.##", CultureInfo.InvariantCulture);
            // A ToggleButton flips its own IsChecked when clicked, so this line overwrites it from
            // chosen; that is how a refused click springs back.
            foreach (var (tb, o, _) in toggles) tb.IsChecked = chosen.Contains(o.Id);
        }

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        if (preview)
            panel.Children.Add(Card(Lbl(
                "هذه معاينة لما يراه الكاشير عند طلب الصنف؛ لا يُضاف شيء لأي طلب. جرّب الضغط على «إضافة للطلب» بلا اختيار لترى رسالة المجموعة الإلزامية.",
                13, muted: true)));
        // One heading and one row of tiles per group, in the item's group order.
        foreach (var g in mine)
        {
            // The heading hint depends on the group limits: min ≥ 1 with max 1 means pick exactly
            // one, required; any other min ≥ 1 means at least min, required; max 1 alone means an
            // optional single choice; otherwise optional up to max.
            var rule = g.MinSelect >= 1 && g.MaxSelect == 1 ? g.Name + " (اختر واحداً — إلزامي)"
                     : g.MinSelect >= 1 ? $"{g.Name} (اختر {g.MinSelect} على الأقل — إلزامي)"
                     : g.MaxSelect == 1 ? g.Name + " (اختياري)" : $"{g.Name} (اختياري، حتى {g.MaxSelect})";
            panel.Children.Add(Lbl(rule, 15, true));
            var wrap = new WrapPanel();
            // Only active options get tiles. An inactive id already in chosen stays there and
            // still counts toward the price and the minimums.
            foreach (var o in g.Options.Where(o => o.IsActive))
            {
                // The second line of each tile writes the sign itself, so Money always gets a
                // non-negative value; a zero delta shows the no-difference text.
                var tb = new System.Windows.Controls.Primitives.ToggleButton
                {
                    MinWidth = 130,
                    MinHeight = 56,
                    Margin = new Thickness(4),
                    FontSize = 15,
                    Padding = new Thickness(10, 4, 10, 4),
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = o.Name, HorizontalAlignment = HorizontalAlignment.Center, FontWeight = FontWeights.SemiBold },
                            new TextBlock
                            {
                                Text = o.PriceDelta > 0 ? "+" + Money(o.PriceDelta) : o.PriceDelta < 0 ? "−" + Money(-o.PriceDelta) : "بدون فرق",
                                HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12, Opacity = 0.8
                            }
                        }
                    }
                };
                // Clicking a chosen option always deselects it. Choosing in a single-choice group
                // clears the group first, so its tiles act like radio buttons. In a multi-choice
                // group that is at its limit the click is refused with a message: with max 2 and
                // two already chosen, a third is rejected until one is cleared.
                tb.Click += (_, _) =>
                {
                    if (chosen.Contains(o.Id)) chosen.Remove(o.Id);
                    else
                    {
                        // Clears every option of the group, inactive ones too, before the new one
                        // is added. On a refused click, the Refresh before return unchecks the
                        // tile that toggled itself.
                        if (g.MaxSelect == 1) foreach (var x in g.Options) chosen.Remove(x.Id);
                        else if (g.Options.Count(x => chosen.Contains(x.Id)) >= g.MaxSelect)
                        { error.Text = $"{g.Name}: حتى {g.MaxSelect} اختيار."; Refresh(); return; }
                        chosen.Add(o.Id);
                    }
                    // Any accepted change clears an old limit or required-group message.
                    error.Text = "";
                    Refresh();
                };
                toggles.Add((tb, o, g));
                wrap.Children.Add(tb);
            }
            panel.Children.Add(wrap);
        }
        panel.Children.Add(Lbl("ملاحظة للمطبخ (اختياري)", 14, true));
        panel.Children.Add(notesBox);
        var stepper = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var minus = Btn("−", minHeight: 48); var plus = Btn("+", minHeight: 48);
        minus.MinWidth = plus.MinWidth = 56;
        // The minus button only acts while qty is above 1, and each press changes it by exactly 1.
        minus.Click += (_, _) => { if (qty > 1) qty--; Refresh(); };
        // The plus button has no upper bound.
        plus.Click += (_, _) => { qty++; Refresh(); };
        stepper.Children.Add(Lbl("الكمية", 15, true));
        stepper.Children.Add(minus); stepper.Children.Add(qtyText); stepper.Children.Add(plus);
        panel.Children.Add(stepper);

        (IReadOnlyList<Guid>, decimal, string?)? result = null;
        var ok = Btn(preview ? "إضافة للطلب (تجربة)" : "إضافة للطلب", "Button.Primary", 52);
        ok.IsDefault = true; ok.MinWidth = 200;
        // Minimums are checked only here, one group at a time, and only the first group that falls
        // short is named; maximums were already enforced when tiles were clicked.
        ok.Click += (_, _) =>
        {
            foreach (var g in mine)
                if (g.Options.Count(o => chosen.Contains(o.Id)) < g.MinSelect)
                { error.Text = "اختر " + g.Name + "."; return; }
            // Blank or whitespace notes become null; other notes are trimmed. The result is set
            // before the preview message, so preview mode also returns the selection once the
            // message is closed.
            result = (chosen.ToList(), qty, string.IsNullOrWhiteSpace(notesBox.Text) ? null : notesBox.Text.Trim());
            if (preview)
            {
                // Names for the preview message come from the options of this item's groups, in
                // group order and then option order.
                var names = mine.SelectMany(g => g.Options).Where(o => chosen.Contains(o.Id)).Select(o => o.Name).ToList();
                System.Windows.MessageBox.Show(w, "في الكاشير سيُضاف الصنف للطلب" +
                    (names.Count == 0 ? " بلا خيارات." : " مع: " + string.Join("، ", names) + ".") +
                    "\nالسعر: " + priceText.Text, "معاينة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            w.DialogResult = true;
        };
        var cancel = Btn("إلغاء"); cancel.IsCancel = true;

        var footer = new DockPanel { Margin = new Thickness(20, 8, 20, 16) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { ok, cancel } };
        DockPanel.SetDock(buttons, Dock.Left);
        footer.Children.Add(buttons);
        footer.Children.Add(new StackPanel { Children = { priceText, error }, HorizontalAlignment = HorizontalAlignment.Right });
        var root = new DockPanel();
        // The footer must be added before the ScrollViewer, because a DockPanel gives the
        // remaining space to its last child.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        w.Content = root;
        // First paint, so the price, quantity and tile states match the seeded selection before
        // the window appears.
        Refresh();
        // result is non-null only after OK passed its checks; Escape, Cancel and the close box all
        // give null.
        return w.ShowDialog() == true ? result : null;
    }

    /// <summary>تأثير خيار على وصفة الصنف: معامل الحجم + إضافات/خصومات من مكونات المخزون. يعيد null عند الإلغاء.</summary>
    public static (decimal Factor, IReadOnlyList<IngredientQty> Changes)? EditOptionEffect(
        string optionName, decimal factor, IReadOnlyList<IngredientQty> changes, IReadOnlyList<FsIngredientChoice> ingredients)
    {
        // Same scrolling layout as AskOptions, capped at 640 high.
        var w = NewWindow("تأثير «" + optionName + "» على الوصفة", 720, sizeToContent: false);
        w.Height = Math.Min(640, SystemParameters.WorkArea.Height - 40);
        var error = new TextBlock { Foreground = ErrorBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        panel.Children.Add(Lbl("معامل الحجم", 15, true));
        // Shown with up to four decimals in invariant format, and left-to-right so the digits read
        // in order inside the RTL window.
        var factorBox = new TextBox { Text = factor.ToString("0.####", CultureInfo.InvariantCulture), Width = 120, MinHeight = 38, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Center };
        panel.Children.Add(factorBox);
        panel.Children.Add(Lbl("1 = بلا تغيير. يضرب كميات وصفة الصنف كلها: الحجم الصغير 0.5، الكبير 1.5.", 13, muted: true));

        panel.Children.Add(Lbl("تغييرات المكونات", 15, true));
        var header = new Grid { Margin = new Thickness(0, 0, 0, 2) };
        // These header widths must match the row widths in AddRow so the labels line up; the fifth
        // column has no heading and holds each row's delete button.
        foreach (var width in new double[] { 190, 230, 100, 70, 44 })
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        var heads = new[] { "الإجراء", "المكوّن", "الكمية", "الوحدة" };
        for (int i = 0; i < heads.Length; i++)
        {
            var h = Lbl(heads[i], 13, true, true);
            Grid.SetColumn(h, i);
            header.Children.Add(h);
        }
        panel.Children.Add(header);

        var rowsPanel = new StackPanel();
        panel.Children.Add(rowsPanel);
        var empty = Lbl("لا تغييرات على المكونات. أضف سطراً إن كان الخيار يضيف مكوّناً أو يقلل كمية مكوّن.", 13, muted: true);
        panel.Children.Add(empty);
        // Row controls in display order; the confirm handler reads them in this order.
        var rows = new List<EffectRow>();
        // Shows the empty-state hint only while there are no rows; called after every add and
        // delete.
        void RefreshEmpty() => empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var actions = new[] { "إضافة مكوّن", "إزالة كمية من مكوّن" };

        // Adds one editable line, filled from an existing change or left blank when c is null, and
        // appends it to both rows and rowsPanel; the remove-quantity button relies on the new row
        // being rows[^1].
        void AddRow(IngredientQty? c)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            foreach (var width in new double[] { 190, 230, 100, 70, 44 })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            // A stored change carries its direction in its sign: a negative quantity opens with
            // the remove action, and the quantity box shows the absolute value.
            var action = new ComboBox { ItemsSource = actions, SelectedIndex = c is { Quantity: < 0 } ? 1 : 0, MinHeight = 36, Margin = new Thickness(0, 0, 6, 0) };
            var ing = new ComboBox { ItemsSource = ingredients, DisplayMemberPath = "Name", MinHeight = 36, Margin = new Thickness(0, 0, 6, 0), IsTextSearchEnabled = true };
            // An id with no matching ingredient leaves the combo empty, which the confirm check
            // treats as a line with no ingredient chosen.
            ing.SelectedItem = c is null ? null : ingredients.FirstOrDefault(x => x.Id == c.IngredientId);
            var qty = new TextBox { Text = c is null ? "" : Math.Abs(c.Quantity).ToString("0.####", CultureInfo.InvariantCulture), MinHeight = 36, FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
            var unit = new TextBlock { Text = (ing.SelectedItem as FsIngredientChoice)?.Unit ?? "", VerticalAlignment = VerticalAlignment.Center };
            // The unit label follows the chosen ingredient and is empty when nothing is chosen.
            ing.SelectionChanged += (_, _) => unit.Text = (ing.SelectedItem as FsIngredientChoice)?.Unit ?? "";
            var remove = new Button { Content = "\uE74D", ToolTip = "حذف السطر" };
            remove.SetResourceReference(FrameworkElement.StyleProperty, "Button.IconDanger");
            Grid.SetColumn(ing, 1); Grid.SetColumn(qty, 2); Grid.SetColumn(unit, 3); Grid.SetColumn(remove, 4);
            grid.Children.Add(action); grid.Children.Add(ing); grid.Children.Add(qty); grid.Children.Add(unit); grid.Children.Add(remove);
            var row = new EffectRow { Action = action, Ingredient = ing, Quantity = qty, Unit = unit, Row = grid };
            // Deleting takes the row out of both lists, so it is neither shown nor read on
            // confirm.
            remove.Click += (_, _) => { rows.Remove(row); rowsPanel.Children.Remove(grid); RefreshEmpty(); };
            rows.Add(row);
            rowsPanel.Children.Add(grid);
            RefreshEmpty();
        }

        // Existing changes are loaded in their stored order.
        foreach (var c in changes) AddRow(c);
        RefreshEmpty();

        var add = Btn("+ إضافة مكوّن");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Click += (_, _) => AddRow(null);
        var remove = Btn("− إزالة كمية من مكوّن");
        remove.HorizontalAlignment = HorizontalAlignment.Left;
        // Reuses AddRow, then switches the row just appended to the remove action.
        remove.Click += (_, _) => { AddRow(null); var last = rows[^1]; last.Action.SelectedIndex = 1; };
        panel.Children.Add(new WrapPanel { Margin = new Thickness(0, 6, 0, 0), Children = { add, remove } });
        panel.Children.Add(Lbl("الكميات بالوحدة الأساسية للمكوّن (مل، جرام، حبة) ولكل وحدة من الصنف. مثال «حليب شوفان»: إزالة 200 مل حليب، وإضافة 200 مل حليب شوفان.", 13, muted: true));
        // With no ingredient choices every combo stays empty, so only rows with blank quantities
        // can pass confirm.
        if (ingredients.Count == 0)
            panel.Children.Add(Lbl("لا توجد أصناف مخزنية لاختيارها كمكوّنات؛ أنشئها من «المخزون ← الأصناف».", 13, muted: true));
        panel.Children.Add(error);

        (decimal, IReadOnlyList<IngredientQty>)? result = null;
        var ok = Btn("تم", "Button.Primary", 48); ok.IsDefault = true; ok.MinWidth = 160;
        ok.Click += (_, _) =>
        {
            // The factor must parse and be strictly above zero; 0 and negatives are rejected.
            if (!Amount.TryParseAny(factorBox.Text, out var parsedFactor) || parsedFactor <= 0)
            { error.Text = "معامل الحجم رقم أكبر من صفر (1 = بلا تغيير)."; return; }
            var mapped = new List<IngredientQty>();
            foreach (var r in rows)
            {
                // A row counts as filled in once its quantity box has text.
                bool touched = !string.IsNullOrWhiteSpace(r.Quantity.Text);
                // A row with no ingredient is dropped silently when its quantity is blank, and
                // blocks confirm when it is not.
                if (r.Ingredient.SelectedItem is not FsIngredientChoice c)
                {
                    if (touched) { error.Text = "اختر المكوّن في كل سطر من القائمة."; return; }
                    continue;
                }
                // The quantity is always entered as a positive size: "200" with the remove action
                // becomes −200 below.
                if (!Amount.TryParseAny(r.Quantity.Text, out var amount) || amount <= 0)
                { error.Text = $"«{c.Name}»: الكمية رقم أكبر من صفر."; return; }
                // Action index 1 is the remove choice, so its amount is negated. Two rows for the
                // same ingredient stay two separate entries.
                mapped.Add(new IngredientQty(c.Id, r.Action.SelectedIndex == 1 ? -amount : amount));
            }
            // The factor is returned as parsed, not rounded to the four decimals used for display.
            result = (parsedFactor, mapped);
            w.DialogResult = true;
        };
        var cancel = Btn("إلغاء"); cancel.IsCancel = true;
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 8, 20, 16), Children = { ok, cancel } };
        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        w.Content = root;
        return w.ShowDialog() == true ? result : null;
    }

    // ---- payment -------------------------------------------------------

    /// <summary>Payers with their method and amount, optionally paying for selected lines only. Returns null on cancel.</summary>
    public static FsPaymentResult? AskPayment(OrderView order)
    {
        // Payment window, capped at 820 high.
        var w = NewWindow("الدفع — " + order.Number, 640, sizeToContent: false);
        w.Height = Math.Min(820, SystemParameters.WorkArea.Height - 40);
        // Only lines that are not cancelled and still have a remaining quantity can be picked in
        // the split-by-items list.
        var lines = order.Lines.Where(l => l.Status != Ralrotix.Domain.FoodService.LineStatus.Cancelled && l.Remaining > 0).ToList();
        // For each line: its include checkbox, the quantity to pay and the source line. Due and
        // the confirm handler both read this list.
        var lineChecks = new List<(CheckBox Chk, TextBox Qty, OrderLineView Line)>();
        // Matches payersPanel row for row; adding and deleting keep the two in step.
        var payers = new List<PayerRow>();
        var payersPanel = new StackPanel();
        var dueText = new TextBlock { FontSize = 30, FontWeight = FontWeights.Bold };
        dueText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Primary");
        var changeText = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
        var error = new TextBlock { Foreground = ErrorBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var splitByItems = new CheckBox { Content = "تقسيم الحساب حسب الأصناف (هذا الدافع يدفع أصنافاً محددة)", Margin = new Thickness(0, 4, 0, 6) };
        // Line picker, hidden until split by items is checked.
        var itemsPanel = new StackPanel { Visibility = Visibility.Collapsed };

        // Amount this payment must cover. Without the split it is the order's remaining balance.
        // With the split, each checked line with a positive quantity adds its per-unit amount
        // (Amount / Quantity) times that quantity, capped at the line's remaining; the order
        // discount is then shared in proportion to that gross. Example: a line of 30 for 3 with 2
        // remaining and 5 typed gives 10 × 2 = 20; with subtotal 100 and discount 10 the share is
        // 2.00, so the due is 18.00.
        decimal Due()
        {
            if (splitByItems.IsChecked != true) return order.Remaining;
            decimal gross = 0;
            // A line with quantity 0 adds nothing rather than dividing by zero; unreadable or
            // non-positive quantity boxes are skipped.
            foreach (var (chk, box, l) in lineChecks)
                if (chk.IsChecked == true && Amount.TryParseAny(box.Text, out var q) && q > 0)
                    gross += l.Quantity == 0 ? 0 : l.Amount / l.Quantity * Math.Min(q, l.Remaining);
            // The share is rounded to two decimals, and a zero subtotal means no share at all.
            var share = order.Subtotal == 0 ? 0 : Math.Round(order.Discount * gross / order.Subtotal, 2);
            return Math.Round(gross - share, 2);
        }

        // Recomputes the header from the current payer rows. Card amounts count against the due
        // first, cash covers what is left, and any extra cash is change. Example: due 100, card
        // 40, cash 70 → 60 left for cash, change 10.
        void RefreshTotals()
        {
            var due = Due();
            dueText.Text = Money(due) + " ريال";
            decimal card = 0, cashReceived = 0;
            foreach (var p in payers)
            {
                // The bool from TryAmount is ignored here; the row is added with whatever value a
                // holds.
                TryAmount(p.Amount.Text, out var a);
                if (p.Card.IsChecked == true) card += a; else cashReceived += a;
            }
            // Held at 0 or more, so a card amount above the due does not make the change larger
            // than the cash received.
            var left = Math.Max(0, due - card);
            // Blank when there are no payers; shows cash received and change when any cash is
            // entered, otherwise only the card sum.
            changeText.Text = payers.Count == 0 ? "" :
                cashReceived > 0 ? "المستلم نقداً " + Money(cashReceived) + " · الباقي للعميل " + Money(Math.Max(0, cashReceived - left)) : "شبكة " + Money(card);
        }

        // Appends a payer row with a cash/card toggle, an amount box and a delete button,
        // registers it in payers and repaints the totals. The box starts blank when amount is 0 or
        // less.
        PayerRow AddPayer(bool card, decimal amount)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var method = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = card ? "شبكة / مدى" : "نقداً",
                IsChecked = card,
                MinWidth = 120,
                MinHeight = 46,
                Margin = new Thickness(0, 0, 8, 0),
                FontSize = 15
            };
            var box = new TextBox
            {
                Text = amount > 0 ? amount.ToString("0.00", CultureInfo.InvariantCulture) : "",
                FontSize = 20,
                MinHeight = 46,
                FlowDirection = FlowDirection.LeftToRight
            };
            var del = Btn("✕", minHeight: 46); del.MinWidth = 46;
            var p = new PayerRow { Card = method, Amount = box, Row = row };
            // The toggle caption follows its state; checked means card.
            method.Click += (_, _) => { method.Content = method.IsChecked == true ? "شبكة / مدى" : "نقداً"; RefreshTotals(); };
            box.TextChanged += (_, _) => RefreshTotals();
            del.Click += (_, _) => { payers.Remove(p); payersPanel.Children.Remove(row); RefreshTotals(); };
            DockPanel.SetDock(method, Dock.Left); DockPanel.SetDock(del, Dock.Right);
            // A DockPanel gives the leftover space to its last child, so the amount box is added
            // last and fills the space between the toggle and the delete button.
            row.Children.Add(method); row.Children.Add(del); row.Children.Add(box);
            payers.Add(p);
            payersPanel.Children.Add(row);
            RefreshTotals();
            return p;
        }

        // Replaces all payers with a single payer for the full current due, in the given method.
        // Used by the quick buttons, by changes to the line selection and for the initial setup.
        void Rebuild(bool card)
        {
            payers.Clear();
            payersPanel.Children.Clear();
            AddPayer(card, Due());
        }

        var content = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        var headerBox = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 0, 0, 10) };
        headerBox.SetResourceReference(Border.BackgroundProperty, "Brush.PrimarySoft");
        headerBox.Child = new StackPanel { Children = { Lbl(order.Invoiced > 0 ? "المتبقي (دُفع " + Money(order.Invoiced) + ")" : "المطلوب", 13), dueText, changeText } };
        content.Children.Add(headerBox);
        var quick = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 8) };
        var bCash = Btn("نقداً بالكامل", "Button.Primary", 56);
        var bCard = Btn("شبكة بالكامل", "Button.Primary", 56);
        var bSplit = Btn("تقسيم بالتساوي", minHeight: 56);
        bCash.Click += (_, _) => Rebuild(false);
        bCard.Click += (_, _) => Rebuild(true);
        bSplit.Click += (_, _) =>
        {
            // A cancelled prompt gives null. Only whole numbers from 2 to 30 go on; anything else
            // leaves the payers as they were.
            var ask = PromptWindow.Ask("تقسيم بالتساوي", "عدد الأشخاص", "العدد", numeric: true);
            if (ask is null || !int.TryParse(ask.Text, out var n) || n < 2 || n > 30) return;
            var total = Due();
            // Each share is cut down to whole cents, and the last payer takes the rest so the
            // shares add up exactly: 100 over 3 gives 33.33, 33.33 and 33.34, all as cash.
            var each = Math.Floor(total / n * 100) / 100m;
            payers.Clear();
            payersPanel.Children.Clear();
            for (int i = 0; i < n; i++)
                AddPayer(false, i == n - 1 ? total - each * (n - 1) : each);
        };
        quick.Children.Add(bCash); quick.Children.Add(bCard); quick.Children.Add(bSplit);
        content.Children.Add(quick);
        content.Children.Add(Lbl("الدافعون (لكل دافع مبلغه وطريقته)", 14, true));
        content.Children.Add(payersPanel);
        var addPayer = Btn("+ دافع آخر"); addPayer.HorizontalAlignment = HorizontalAlignment.Left;
        // A new payer is offered whatever the existing amounts leave unpaid, or a blank box when
        // they already cover the due.
        addPayer.Click += (_, _) =>
        {
            decimal remainder = 0;
            foreach (var p in payers) { TryAmount(p.Amount.Text, out var a); remainder += a; }
            AddPayer(false, Math.Max(0, Due() - remainder));
        };
        content.Children.Add(addPayer);
        content.Children.Add(splitByItems);
        // Runs when the line selection changes. With zero or one payer, the row is rebuilt so its
        // amount follows the new due, keeping card if the single payer was on card. With several
        // payers, their amounts stay as entered and only the totals are refreshed.
        void OnPayerChanged() { var only = payers.Count == 1 && payers[0].Card.IsChecked == true; if (payers.Count <= 1) Rebuild(only); else RefreshTotals(); }

        foreach (var l in lines)
        {
            var lineRow = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // Every line starts checked with its full remaining quantity, so turning on split by
            // items starts with everything still owed.
            var chk = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var qbox = new TextBox { Text = l.Remaining.ToString("0.##", CultureInfo.InvariantCulture), Width = 70, FontSize = 16, FlowDirection = FlowDirection.LeftToRight };
            DockPanel.SetDock(chk, Dock.Left); DockPanel.SetDock(qbox, Dock.Right);
            lineRow.Children.Add(chk);
            lineRow.Children.Add(qbox);
            lineRow.Children.Add(new TextBlock { Text = l.Name + (l.ModifiersText is { Length: > 0 } m ? " (" + m + ")" : "") + " — " + Money(l.UnitPrice) + " × المتبقي " + l.Remaining.ToString("0.##"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            chk.Click += (_, _) => OnPayerChanged();
            qbox.TextChanged += (_, _) => OnPayerChanged();
            lineChecks.Add((chk, qbox, l));
            itemsPanel.Children.Add(lineRow);
        }
        // Toggling the split shows or hides the line list and recomputes through OnPayerChanged,
        // because Due switches between order.Remaining and the sum of the lines.
        splitByItems.Click += (_, _) => { itemsPanel.Visibility = splitByItems.IsChecked == true ? Visibility.Visible : Visibility.Collapsed; OnPayerChanged(); };
        content.Children.Add(itemsPanel);
        content.Children.Add(error);

        FsPaymentResult? result = null;
        var ok = Btn("تأكيد الدفع", "Button.Primary", 56);
        ok.IsDefault = true; ok.MinWidth = 220;
        ok.Click += (_, _) =>
        {
            // The due is recomputed at confirm time, not read from the header.
            var due = Due();
            // Zero or less happens when split by items has no valid line selected, or when the
            // order has nothing remaining.
            if (due <= 0) { error.Text = "اختر أصنافاً للدفع."; return; }
            var parts = new List<Ralrotix.Application.FoodService.PaymentPart>();
            foreach (var p in payers)
            {
                // Every payer needs a readable positive amount; a single bad row blocks the whole
                // payment.
                if (!TryAmount(p.Amount.Text, out var a) || a <= 0) { error.Text = "مبلغ كل دافع رقم أكبر من صفر."; return; }
                parts.Add(new Ralrotix.Application.FoodService.PaymentPart(p.Card.IsChecked == true, a));
            }
            // Reached when every payer row has been deleted.
            if (parts.Count == 0) { error.Text = "حدد طريقة الدفع."; return; }
            var cardSum = parts.Where(x => x.IsCard).Sum(x => x.Amount);
            var cashSum = parts.Where(x => !x.IsCard).Sum(x => x.Amount);
            // Card may not exceed the due (with a half-cent tolerance), because no change is given
            // on card; cash may exceed it.
            if (cardSum > due + 0.005m) { error.Text = $"مبلغ الشبكة ({Money(cardSum)}) أكبر من المطلوب ({Money(due)})."; return; }
            // The total paid must reach the due within 0.009; overpaying in cash is allowed and
            // becomes change.
            if (cardSum + cashSum + 0.009m < due)
            { error.Text = $"المدفوع ({Money(cardSum + cashSum)}) أقل من المطلوب ({Money(due)})."; return; }
            // Stays null unless split by items is on. Then it lists each checked line with its
            // quantity capped at the line's remaining, the same figures Due summed.
            IReadOnlyList<LineQty>? selected = null;
            if (splitByItems.IsChecked == true)
            {
                var picked = new List<LineQty>();
                foreach (var (chk, box, l) in lineChecks)
                    if (chk.IsChecked == true && Amount.TryParseAny(box.Text, out var q) && q > 0)
                        picked.Add(new LineQty(l.Id, Math.Min(q, l.Remaining)));
                selected = picked;
            }
            result = new FsPaymentResult(parts, selected);
            w.DialogResult = true;
        };
        var cancel = Btn("رجوع"); cancel.IsCancel = true;
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 8, 20, 16), Children = { ok, cancel } };
        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        w.Content = root;
        // Starts with one cash payer for the full due, so confirming straight away records a full
        // cash payment.
        Rebuild(false);
        return w.ShowDialog() == true ? result : null;
    }

    // ---- delivery -------------------------------------------------------

    /// <summary>Name/phone/address prompt for delivery; returns null on cancel.</summary>
    public static (string? Name, string Phone, string Address)? AskDelivery()
    {
        // Sizes to its content, unlike the scrolling dialogs.
        var w = NewWindow("بيانات التوصيل", 520);
        var name = new TextBox { MinHeight = 40, FontSize = 15 };
        // Left-to-right so the phone digits keep their order in the RTL window.
        var phone = new TextBox { MinHeight = 40, FontSize = 15, FlowDirection = FlowDirection.LeftToRight };
        var address = new TextBox { MinHeight = 70, FontSize = 15, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
        var error = new TextBlock { Foreground = ErrorBrush };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Lbl("اسم العميل"));
        panel.Children.Add(name);
        panel.Children.Add(Lbl("الجوال"));
        panel.Children.Add(phone);
        panel.Children.Add(Lbl("العنوان (الحي والشارع وأقرب معلم)"));
        panel.Children.Add(address);
        panel.Children.Add(error);

        (string?, string, string)? result = null;
        var ok = Btn("متابعة", "Button.Primary");
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            // Phone and address are required; the check only looks for empty or whitespace text,
            // not for a format.
            if (string.IsNullOrWhiteSpace(address.Text) || string.IsNullOrWhiteSpace(phone.Text))
            { error.Text = "الجوال والعنوان مطلوبان للتوصيل."; return; }
            // The name is optional and becomes null when blank; all three values are trimmed.
            result = (string.IsNullOrWhiteSpace(name.Text) ? null : name.Text.Trim(), phone.Text.Trim(), address.Text.Trim());
            w.DialogResult = true;
        };
        var cancel = Btn("إلغاء"); cancel.IsCancel = true;
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), Children = { ok, cancel } });
        w.Content = panel;
        return w.ShowDialog() == true ? result : null;
    }

    // ---- restaurant: tables + open orders -------------------------------

    /// <summary>Board of the tables grouped by area, coloured by state; returns the table picked, else null.</summary>
    /// <param name="current">Table of the current order; its tile gets a thicker border.</param>
    public static TableStatusView? PickTable(IReadOnlyList<TableStatusView> tables, Guid? current)
    {
        // Table board, capped at 700 high.
        var w = NewWindow("خريطة الطاولات", 860, sizeToContent: false);
        w.Height = Math.Min(700, SystemParameters.WorkArea.Height - 40);
        TableStatusView? picked = null;
        var panel = new StackPanel { Margin = new Thickness(16) };

        var legend = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        // The legend uses the same three colours as the state switch for the tiles below.
        foreach (var (label, hex) in new[] { ("متاحة", "#16A34A"), ("مشغولة", "#EA580C"), ("جاهزة للدفع", "#2563EB") })
        {
            legend.Children.Add(new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!, Margin = new Thickness(0, 0, 6, 0) });
            legend.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 18, 0) });
        }
        panel.Children.Add(legend);
        // Groups tables by area, in the order each area first appears. Tables with no area go
        // under an empty key, which gets no heading.
        foreach (var area in tables.GroupBy(t => t.Area ?? ""))
        {
            if (area.Key.Length > 0) panel.Children.Add(Lbl(area.Key, 15, true));
            var wrap = new WrapPanel();
            foreach (var t in area)
            {
                // Free and Ready each have their own colour; every other state uses the occupied
                // colour.
                var color = t.State switch { TableState.Free => "#16A34A", TableState.Ready => "#2563EB", _ => "#EA580C" };
                var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
                // The current order's table gets a 4-pixel border instead of 2. The tile
                // background is fixed white, not themed.
                var tile = new Button { Width = 140, Height = 110, Margin = new Thickness(6), Cursor = System.Windows.Input.Cursors.Hand, BorderBrush = brush, BorderThickness = new Thickness(t.TableId == current ? 4 : 2), Background = System.Windows.Media.Brushes.White };
                // Free tables show their seat count, others their running total. The last line
                // shows whole minutes since the table's time, truncated, or the available text
                // when there is no time.
                tile.Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = t.Name, FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = brush },
                        new TextBlock { Text = t.State == TableState.Free ? $"{t.Seats} مقاعد" : Money(t.Total) + " ريال", HorizontalAlignment = HorizontalAlignment.Center, Foreground = System.Windows.Media.Brushes.Black },
                        new TextBlock { Text = t.Since is { } since ? $"منذ {(int)(DateTimeOffset.Now - since).TotalMinutes} د" : "متاحة", HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12, Foreground = System.Windows.Media.Brushes.DimGray }
                    }
                };
                // Clicking a tile picks it and closes the window at once; there is no separate
                // confirm button.
                tile.Click += (_, _) => { picked = t; w.DialogResult = true; };
                wrap.Children.Add(tile);
            }
            panel.Children.Add(wrap);
        }
        // An empty list shows a hint instead of tiles.
        if (tables.Count == 0) panel.Children.Add(Lbl("لا توجد طاولات — أضفها من «إعداد الفروع».", 15, muted: true));
        var close = Btn("إغلاق"); close.IsCancel = true;
        var root = new DockPanel();
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 16, 12), Children = { close } };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        w.Content = root;
        // Close and Escape return null.
        return w.ShowDialog() == true ? picked : null;
    }

    /// <summary>Open orders, oldest first; returns the order picked, else null.</summary>
    public static OrderView? PickOrder(IReadOnlyList<OrderView> orders)
    {
        var w = NewWindow("الطلبات المفتوحة", 760, sizeToContent: false);
        w.Height = Math.Min(680, SystemParameters.WorkArea.Height - 40);
        OrderView? picked = null;
        var panel = new StackPanel { Margin = new Thickness(16) };
        if (orders.Count == 0) panel.Children.Add(Lbl("لا توجد طلبات مفتوحة.", 15, muted: true));
        // Sorted by creation time, oldest first, whatever the input order.
        foreach (var o in orders.OrderBy(o => o.CreatedAt))
        {
            var b = new Button { HorizontalContentAlignment = HorizontalAlignment.Stretch, MinHeight = 60, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(12, 6, 12, 6) };
            b.SetResourceReference(FrameworkElement.StyleProperty, "Button.Tool");
            var row = new DockPanel();
            row.Children.Add(new TextBlock { Text = Money(o.Total) + " ريال", FontWeight = FontWeights.Bold, FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
            // The table and customer parts are added only when they are not null.
            row.Children.Add(new TextBlock { Text = $"#{o.PickupNumber} · {o.Number} · {o.ServiceText}" + (o.TableName is { } t ? " · " + t : "") + (o.CustomerName is { } c ? " · " + c : "") + " · " + o.StageText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
            b.Content = row;
            b.Click += (_, _) =>
            {
                picked = o;
                w.DialogResult = true;
            };
            panel.Children.Add(b);
        }
        var close = Btn("إغلاق"); close.IsCancel = true;
        var root = new DockPanel();
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 16, 12), Children = { close } };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        w.Content = root;
        return w.ShowDialog() == true ? picked : null;
    }

    // ---- pickup board ---------------------------------------------------

    /// <summary>Pickup board for a branch monitor: numbers refresh every 4 s, F11 toggles fullscreen.</summary>
    public static void ShowPickupBoard(Guid branchId)
    {
        // One board per application: an already open board is brought forward instead of opening
        // another.
        if (_pickup is { IsLoaded: true }) { _pickup.Activate(); return; }
        // A plain Window rather than NewWindow, so it has no owner and stays resizable and visible
        // in the taskbar, which leaves it free to move to another monitor.
        var w = new Window
        {
            Title = "سديم — الطلبات الجاهزة",
            Width = 1100,
            Height = 700,
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = new FontFamily("Segoe UI, Tahoma"),
            Background = new SolidColorBrush(Color.FromRgb(28, 16, 8))
        };
        var preparing = new WrapPanel();
        var ready = new WrapPanel();
        // Builds a titled column: the heading on top and the number tiles below, in the WrapPanel
        // that is passed in.
        Border Column(string title, string color, WrapPanel panel) => new()
        {
            Margin = new Thickness(12),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16),
            Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
            Child = new DockPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontSize = 40, FontWeight = FontWeights.Bold, Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!, Margin = new Thickness(0, 0, 0, 16) },
                    panel
                }
            }
        };
        var left = Column("قيد التحضير", "#FDBA74", preparing);
        var right = Column("جاهز للاستلام", "#86EFAC", ready);
        // Docks each column's title (child 0) to the top, so the wrap panel fills the rest.
        foreach (var col in new[] { left, right })
            DockPanel.SetDock(((DockPanel)col.Child).Children[0], Dock.Top);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        w.Content = grid;

        // F11 switches between a borderless maximized window and a normal one; the window state
        // follows the new style.
        w.KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.F11) return;
            w.WindowStyle = w.WindowStyle == WindowStyle.None ? WindowStyle.SingleBorderWindow : WindowStyle.None;
            w.WindowState = w.WindowStyle == WindowStyle.None ? WindowState.Maximized : WindowState.Normal;
        };
        // Fetches the board through AppHost and replaces the tiles in both columns. Failures are
        // logged; a failed fetch leaves the last numbers on screen until a later tick succeeds.
        async Task Refresh()
        {
            try
            {
                var board = await AppHost.Run<FoodOrderService, PickupBoard>(s => s.PickupBoardAsync(branchId));
                preparing.Children.Clear();
                foreach (var n in board.Preparing) preparing.Children.Add(Tile(n, "#C2410C"));
                ready.Children.Clear();
                foreach (var n in board.Ready) ready.Children.Add(Tile(n, "#15803D"));
            }
            catch (Exception ex) { FileLog.Error("Pickup board", ex); }
        }
        // Polls every 4 seconds on the UI thread's dispatcher.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += async (_, _) => await Refresh();
        // The first load waits for one refresh before the timer starts, so the board is already
        // filled when polling begins.
        w.Loaded += async (_, _) => { await Refresh(); timer.Start(); };
        // Stopping the timer on close ends the polling; clearing _pickup lets the next call open a
        // new board.
        w.Closed += (_, _) => { timer.Stop(); _pickup = null; };
        // Stored before Show, so the single-instance check at the top finds it.
        _pickup = w;
        w.Show();
    }

    /// <summary>Second screen showing the customer the current cart; filled by <see cref="UpdateCustomerDisplay"/>.</summary>
    public static void ShowCustomerDisplay()
    {
        // Same single-instance rule as the pickup board.
        if (_customer is { IsLoaded: true }) { _customer.Activate(); return; }
        // White fixed background, independent of the theme.
        var w = new Window { Title = "سديم — شاشة العميل", Width = 800, Height = 600, FlowDirection = FlowDirection.RightToLeft, FontFamily = new FontFamily("Segoe UI, Tahoma"), Background = System.Windows.Media.Brushes.White };
        _customerTitle = new TextBlock { FontSize = 34, FontWeight = FontWeights.Bold, Margin = new Thickness(24, 20, 24, 10), Foreground = new SolidColorBrush(Color.FromRgb(194, 65, 12)) };
        _customerLines = new StackPanel { Margin = new Thickness(24, 0, 24, 0) };
        _customerTotal = new TextBlock { FontSize = 44, FontWeight = FontWeights.Bold, Margin = new Thickness(24, 10, 24, 24) };
        var root = new DockPanel();
        // Title docked to the top and total to the bottom before the scrolling lines, added last,
        // fill the middle.
        DockPanel.SetDock(_customerTitle, Dock.Top);
        DockPanel.SetDock(_customerTotal, Dock.Bottom);
        root.Children.Add(_customerTitle);
        root.Children.Add(_customerTotal);
        root.Children.Add(new ScrollViewer { Content = _customerLines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        w.Content = root;
        w.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.F11) { w.WindowStyle = w.WindowStyle == WindowStyle.None ? WindowStyle.SingleBorderWindow : WindowStyle.None; w.WindowState = w.WindowStyle == WindowStyle.None ? WindowState.Maximized : WindowState.Normal; } };
        // All static references are cleared together, which turns UpdateCustomerDisplay into a
        // no-op until the display is opened again.
        w.Closed += (_, _) => { _customer = null; _customerLines = null; _customerTitle = null; _customerTotal = null; };
        _customer = w;
        w.Show();
    }

    /// <summary>Repaint the customer display: one row per line (quantity × name, amount) and the total.</summary>
    public static void UpdateCustomerDisplay(string title, IReadOnlyList<(string Name, string Qty, string Money)> lines, string total)
    {
        // Ignored while the display is closed, so callers can push updates without checking first.
        if (_customer is null || _customerLines is null || _customerTitle is null || _customerTotal is null) return;
        _customerTitle.Text = title;
        // The lines are rebuilt from scratch on every call.
        _customerLines.Children.Clear();
        foreach (var (name, qty, money) in lines)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var price = new TextBlock { Text = money, FontSize = 24, FontWeight = FontWeights.SemiBold };
            // The amount is docked to one edge and the name fills the rest; with the window's
            // right-to-left flow the docking is mirrored on screen.
            DockPanel.SetDock(price, Dock.Right);
            row.Children.Add(price);
            row.Children.Add(new TextBlock { Text = qty + " × " + name, FontSize = 24, TextTrimming = TextTrimming.CharacterEllipsis });
            _customerLines.Children.Add(row);
        }
        // total arrives already formatted by the caller; only the label and the currency are added
        // here.
        _customerTotal.Text = "الإجمالي: " + total + " ريال";
    }

    /// <summary>
    /// Controls of one recipe-change row, kept so the confirm handler can read the action,
    /// ingredient and quantity.
    /// </summary>
    private sealed class EffectRow
    {
        public required ComboBox Action;
        public required ComboBox Ingredient;
        public required TextBox Quantity;
        public required TextBlock Unit;
        public required Grid Row;
    }

    /// <summary>
    /// Controls of one payer row; a checked Card toggle means card payment, and both the totals and
    /// the confirm handler read it.
    /// </summary>
    private sealed class PayerRow
    {
        public required System.Windows.Controls.Primitives.ToggleButton Card;
        public required TextBox Amount;
        public required Panel Row;
    }

    /// <summary>
    /// Pickup board tile: one number from the board in large white digits on the given colour,
    /// formatted with the invariant culture.
    /// </summary>
    private static UIElement Tile(int n, string color) => new Border
    {
        Width = 150,
        Height = 110,
        Margin = new Thickness(8),
        CornerRadius = new CornerRadius(14),
        Background = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!,
        Child = new TextBlock { Text = n.ToString(CultureInfo.InvariantCulture), FontSize = 64, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
    };
}
