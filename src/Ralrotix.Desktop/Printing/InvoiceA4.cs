/*
 * Lays out a printable, multi-page A4 invoice in WPF from an InvoicePrintModel and the print
 * settings, for both preview and printing. BuildPages turns the theme, header and party blocks,
 * one row per line item and the totals area into detached elements. It measures each one at the
 * content width and places it on the current page until the next block would pass the usable
 * height; a new page then starts with a short continuation banner, and the table header is
 * repeated when the break falls inside the table. Compose then places each page's blocks and adds
 * a footer with the page number and total page count, and Build puts the finished pages into a
 * FixedDocument.
 */
using System.Globalization;
using System.IO;
using Ralrotix.Application.Printing;
using Ralrotix.Domain.Printing;
using Ralrotix.Application.Operations;

namespace Ralrotix.Desktop.Printing;

/// <summary>بناء المستند المحاسبي متعدد الصفحات برسم قابل للمعاينة والطباعة.</summary>
public static class InvoiceA4
{
    public const double PageWidth = 793.7, PageHeight = 1122.5; // A4 بالبكسل عند 96 dpi
    /// <summary>
    /// Content width is 793.7 - 2 * 34 = 725.7 px. Every block and the table columns are sized to
    /// this width, so a change here reflows every page and changes where the pages break.
    /// </summary>
    private const double Margin = 34, ContentWidth = PageWidth - 2 * Margin;
    /// <summary>
    /// Space kept clear at the bottom of each page for the footer; it is subtracted from the usable
    /// height in BuildPages.
    /// </summary>
    private const double FooterHeight = 22;
    /// <summary>
    /// The fallback list is resolved by WPF: the first family that is installed is used. Prepare
    /// applies it as an inherited default to every block.
    /// </summary>
    private static readonly System.Windows.Media.FontFamily Font = new("Segoe UI, Tahoma");

    /// <summary>FixedDocument للطباعة (A4 ثابت بالبكسل مستقل عن دقة الطابعة).</summary>
    public static System.Windows.Documents.FixedDocument Build(InvoicePrintModel m, PrintSettingsView settings)
    {
        // Each FixedPage must be wrapped in a PageContent before it can be added to the document;
        // IAddChild is how a PageContent takes its page in code.
        var doc = new System.Windows.Documents.FixedDocument();
        foreach (var page in BuildPages(m, settings))
        {
            var content = new System.Windows.Documents.PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            doc.Pages.Add(content);
        }
        return doc;
    }

    /// <summary>صفحات تصميم العرض (A4 بالبكسل).</summary>
    public static IReadOnlyList<System.Windows.Documents.FixedPage> BuildPages(
        InvoicePrintModel m, PrintSettingsView settings)
    {
        // The theme is built once and shared by every block, so all pages use the same brushes and
        // template switches.
        var t = MakeTheme(settings);
        // With the constants above, the usable height is 1122.5 - 68 - 22 = 1032.5 px per page.
        const double pageUsable = PageHeight - 2 * Margin - FooterHeight; // الارتفاع المتاح في الصفحة

        // Each inner list holds the blocks of one page, in order; `used` is the height already
        // taken on the current page.
        var pages = new List<List<System.Windows.FrameworkElement>>();
        var current = new List<System.Windows.FrameworkElement>();
        double used = 0;
        // The finished page is stored before a fresh list replaces it, so `current` always points
        // to the page that is still being filled.
        void NewPage() { pages.Add(current); current = new List<System.Windows.FrameworkElement>(); used = 0; }
        // Only records the block and its height; the caller must check for overflow first and call
        // NewPage when needed.
        void Add(System.Windows.FrameworkElement e, double height)
        {
            current.Add(e); used += height;
        }

        // الرأس والتعريف
        foreach (var block in TopBlocks(m, settings, t))
            Add(block, Measure(block));

        // الجدول مع عودة رأس الجدول بعد كسر الصفحة
        var cols = LineColumns(m);
        // One header is built for the first page; after each break a new header instance is
        // created, because a WPF element can sit on only one parent.
        var headerBlock = TableHeader(cols, t);
        var headerHeight = Measure(headerBlock);
        // Rows are built once, up front. The zero-based position drives the zebra shading, not the
        // line's own No.
        var rows = m.Lines.Select((l, i) => LineRow(l, i, cols, t)).ToList();
        // The table header and the first row are kept together. If the pair does not fit under the
        // top blocks, both move to the next page, so a header never sits alone at the bottom of a
        // page.
        double firstRow = rows.Count > 0 ? Measure(rows[0]) : 0;
        // Example: if the top blocks take 980 px, the header 40 px and the first row 30 px, then
        // 1050 > 1032.5, so the table starts on page 2 after the continuation banner.
        if (used + headerHeight + firstRow > pageUsable)
        {
            NewPage();
            var cont = Continuation(m, t);
            Add(cont, Measure(cont));
        }
        // When no page break was needed, the header goes directly under the top blocks; otherwise
        // it goes under the banner just added.
        Add(headerBlock, headerHeight);
        for (int i = 0; i < rows.Count; i++)
        {
            // The first row's height is reused from the check above instead of being measured
            // again.
            double rowHeight = i == 0 ? firstRow : Measure(rows[i]);
            // A row that overflows starts a new page with the banner and then a fresh copy of the
            // table header, so every page that shows rows also shows column titles.
            if (used + rowHeight > pageUsable)
            {
                NewPage();
                var cont = Continuation(m, t);
                Add(cont, Measure(cont));
                var reHeader = TableHeader(cols, t);
                Add(reHeader, Measure(reHeader));
            }
            Add(rows[i], rowHeight);
        }

        // الملاحظات والختامي والتوقيعات لا تُقسَّم
        foreach (var b in BottomBlocks(m, settings, t))
        {
            // Notes, totals, signatures and the footer text are each treated as a single unit: a
            // block that does not fit moves whole to the next page and is never split.
            var h = Measure(b);
            if (used + h > pageUsable && current.Count > 0)
            {
                NewPage();
                var cont = Continuation(m, t);
                Add(cont, Measure(cont));
            }
            Add(b, h);
        }
        // The last page is added here, because NewPage only stores a page when a later block needs
        // room.
        pages.Add(current);

        // The total page count is known only after all blocks are placed, so composing waits until
        // now and each footer can print "page N of M".
        var all = pages.Count;
        var result = new List<System.Windows.Documents.FixedPage>(all);
        for (int i = 0; i < pages.Count; i++)
            result.Add(Compose(pages[i], i + 1, all, m, t));
        return result;
    }

    /// <summary>
    /// Builds one finished page: the content stack at the top-left margin, the footer near the
    /// bottom, and a full layout pass at the end.
    /// </summary>
    private static System.Windows.Documents.FixedPage Compose(List<System.Windows.FrameworkElement> blocks, int number, int count, InvoicePrintModel m, Theme t)
    {
        var page = new System.Windows.Documents.FixedPage
        {
            Width = PageWidth, Height = PageHeight,
            Background = System.Windows.Media.Brushes.White
        };

        // The stack gets the same text defaults and right-to-left direction as the measured
        // blocks, so their heights on the page match the heights used for page breaking.
        var panel = new System.Windows.Controls.StackPanel { Width = ContentWidth };
        Prepare(panel, t);
        foreach (var b in blocks) panel.Children.Add(b);
        // FixedPage uses absolute positioning, so the panel is placed with attached Left and Top
        // values instead of a margin.
        System.Windows.Documents.FixedPage.SetLeft(panel, Margin);
        System.Windows.Documents.FixedPage.SetTop(panel, Margin);
        page.Children.Add(panel);

        // تذييل الصفحة: رقم الصفحة ورقم المستند
        var footer = new System.Windows.Controls.Grid { Width = ContentWidth, Height = FooterHeight };
        Prepare(footer, t);
        // The footer grid has a single cell, so the top rule and the three texts overlap; only
        // their alignments keep them apart.
        footer.Children.Add(new System.Windows.Controls.Border
        {
            Height = 0.8, Background = t.Line, VerticalAlignment = System.Windows.VerticalAlignment.Top
        });
        // The text shows the one-based page number and the total count from BuildPages, for
        // example "Page 2 of 3" in English.
        footer.Children.Add(Text(t.L($"صفحة {number} من {count}", $"Page {number} of {count}"), 9.5,
            System.Windows.FontWeights.SemiBold, t.Muted, System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Bottom));
        footer.Children.Add(Text(m.Number ?? "", 9, System.Windows.FontWeights.Normal, t.Muted,
            System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Bottom, ltr: true));
        // The time is read from the clock each time a page is composed, using invariant digits in
        // year/month/day order.
        footer.Children.Add(Text("ميجال المحاسبي · " +
            DateTime.Now.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture), 8.5,
            System.Windows.FontWeights.Normal, t.Muted, System.Windows.HorizontalAlignment.Right, System.Windows.VerticalAlignment.Bottom));
        System.Windows.Documents.FixedPage.SetLeft(footer, Margin);
        // The footer top sits at 1122.5 - 50 = 1072.5 px, so its 22 px height ends at 1094.5 px.
        System.Windows.Documents.FixedPage.SetTop(footer, PageHeight - 50);
        page.Children.Add(footer);

        // A FixedPage built in code is not part of any window, so it is measured, arranged and
        // updated here to give it a layout before it is shown or printed.
        page.Measure(new System.Windows.Size(PageWidth, PageHeight));
        page.Arrange(new System.Windows.Rect(0, 0, PageWidth, PageHeight));
        page.UpdateLayout();
        return page;
    }

    // ------------------------------------------------------------------
    // الكتل
    // ------------------------------------------------------------------

    private static IEnumerable<System.Windows.FrameworkElement> TopBlocks(
        InvoicePrintModel m, PrintSettingsView s, Theme t)
    {
        // The Modern header uses a slightly smaller logo (64 px high) than the other templates (72
        // px). The width is capped at 190 px in both cases, and the result is null when there are
        // no logo bytes or they cannot be decoded.
        var logo = LogoImage(s.Logo, t.Modern ? 64 : 72, 190);
        // In the Modern template the QR code does not go in the header; it is placed beside the
        // info cards further down.
        var showQr = m.QrPayload is not null && !t.Modern;

        // رأس الصفحة
        if (t.Modern)
        {
            // Modern header: the seller cell takes the remaining width and the title and number
            // cell has a fixed 250 px, all inside a rounded accent-colored band.
            var header = new System.Windows.Controls.Grid();
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            { Width = new System.Windows.GridLength(250) });

            // The logo sits on a white rounded backing so it stays readable on the accent
            // background.
            var sellerCell = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            if (logo is not null)
                sellerCell.Children.Add(new System.Windows.Controls.Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    CornerRadius = new System.Windows.CornerRadius(6),
                    Padding = new System.Windows.Thickness(6),
                    Margin = new System.Windows.Thickness(0, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = logo
                });
            // The text is pushed 14 px away from the logo only when a logo exists, and is capped
            // at 300 px so long names wrap.
            var sellerText = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(logo is null ? 0 : 14, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MaxWidth = 300
            };
            sellerText.Children.Add(Wrap(m.Seller.Name, 19, System.Windows.FontWeights.Bold, t.OnAccent));
            if (m.Seller.VatNumber is not null) sellerText.Children.Add(Wrap(t.L("الرقم الضريبي: ", "VAT: ") + m.Seller.VatNumber, 10.5, System.Windows.FontWeights.Normal, t.OnAccent));
            if (m.Seller.CommercialRegistration is not null) sellerText.Children.Add(Wrap(t.L("السجل التجاري: ", "CR: ") + m.Seller.CommercialRegistration, 10.5, System.Windows.FontWeights.Normal, t.OnAccent));
            if (m.Seller.Address is not null) sellerText.Children.Add(Wrap(m.Seller.Address, 10, System.Windows.FontWeights.Normal, t.OnAccent));
            sellerCell.Children.Add(sellerText);
            header.Children.Add(sellerCell);

            // اسم النموذج + رقم المستند على بطاقة
            var docCell = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            docCell.Children.Add(Text(m.TitleAr, 22, System.Windows.FontWeights.Bold, t.OnAccent, System.Windows.HorizontalAlignment.Right));
            docCell.Children.Add(Text(m.TitleEn, 11.5, System.Windows.FontWeights.Normal, t.OnAccent, System.Windows.HorizontalAlignment.Right));
            docCell.Children.Add(Text(m.Number, 15, System.Windows.FontWeights.SemiBold, t.OnAccent, System.Windows.HorizontalAlignment.Right, ltr: true));
            System.Windows.Controls.Grid.SetColumn(docCell, 1);
            header.Children.Add(docCell);

            // The whole colored band is returned as one block, so it is measured and placed as a
            // single unit.
            yield return Wrapped(new System.Windows.Controls.Border
            {
                Background = t.Accent,
                CornerRadius = new System.Windows.CornerRadius(10),
                Padding = new System.Windows.Thickness(20, 16, 20, 16),
                Child = header
            }, t);
        }
        else
        {
            // Header for the other templates: seller details, a centered title column, and, when a
            // QR payload exists, a third 124 px column for the code.
            var header = new System.Windows.Controls.Grid();
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            // The title column is widened from 210 to 230 px when the template is bilingual.
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(t.Bilingual ? 230 : 210) });
            // The extra column exists only when showQr is true; the QR element below targets
            // column 2, so this definition and that placement must stay in step.
            if (showQr) header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(124) });

            var seller = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 10, 0) };
            // The alignment and margin are set on the shared logo element here, because in this
            // branch it is placed directly into the seller stack.
            if (logo is not null) { logo.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; logo.Margin = new System.Windows.Thickness(0, 0, 0, 6); seller.Children.Add(logo); }
            seller.Children.Add(Wrap(m.Seller.Name, 17, System.Windows.FontWeights.Bold, t.Simple ? t.Ink : t.Accent));
            if (m.Seller.VatNumber is not null) seller.Children.Add(Pair(t.L("الرقم الضريبي", "VAT No."), m.Seller.VatNumber, t, ltr: true, labelWidth: t.Bilingual ? 150 : 95));
            if (m.Seller.CommercialRegistration is not null) seller.Children.Add(Pair(t.L("السجل التجاري", "CR No."), m.Seller.CommercialRegistration, t, ltr: true, labelWidth: t.Bilingual ? 150 : 95));
            if (m.Seller.Address is not null) seller.Children.Add(Wrap(m.Seller.Address, 10.5, System.Windows.FontWeights.Normal, t.Muted));
            if (m.Seller.Phone is not null) seller.Children.Add(Text(m.Seller.Phone, 10.5, System.Windows.FontWeights.Normal, t.Muted, System.Windows.HorizontalAlignment.Left, ltr: true));
            header.Children.Add(seller);

            // اسم الوثيقة في الوسط
            var doc = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The Simple template draws the title in a plain dark box, Bilingual gives the English
            // title equal weight in the accent color, and the remaining templates show a large
            // Arabic title over a small muted English one.
            if (t.Simple)
            {
                var box = new System.Windows.Controls.StackPanel();
                box.Children.Add(Text(m.TitleAr, 19, System.Windows.FontWeights.Bold, t.Ink, System.Windows.HorizontalAlignment.Center));
                box.Children.Add(Text(m.TitleEn, 11, System.Windows.FontWeights.Normal, t.Ink, System.Windows.HorizontalAlignment.Center));
                doc.Children.Add(new System.Windows.Controls.Border { BorderBrush = t.Ink, BorderThickness = new System.Windows.Thickness(1.5), Padding = new System.Windows.Thickness(8, 6, 8, 6), Child = box });
            }
            else if (t.Bilingual)
            {
                doc.Children.Add(Text(m.TitleAr, 20, System.Windows.FontWeights.Bold, t.Ink, System.Windows.HorizontalAlignment.Center));
                doc.Children.Add(Text(m.TitleEn, 17, System.Windows.FontWeights.Bold, t.Accent, System.Windows.HorizontalAlignment.Center));
            }
            else
            {
                doc.Children.Add(Text(m.TitleAr, 21, System.Windows.FontWeights.Bold, t.Ink, System.Windows.HorizontalAlignment.Center));
                doc.Children.Add(Text(m.TitleEn, 12, System.Windows.FontWeights.Normal, t.Muted, System.Windows.HorizontalAlignment.Center));
            }
            System.Windows.Controls.Grid.SetColumn(doc, 1);
            header.Children.Add(doc);

            // The payload is only dereferenced when showQr is true, and showQr already requires it
            // to be non-null.
            if (showQr)
            {
                // The image is requested at 116 px, which fits inside the 124 px column.
                var qr = InvoiceLayouts.QrImage(m.QrPayload!, 116);
                qr.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                qr.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                System.Windows.Controls.Grid.SetColumn(qr, 2);
                header.Children.Add(qr);
            }
            yield return Wrapped(header, t);

            // A horizontal rule under the header: a thin ink line for Simple and a thicker accent
            // line for the other templates.
            yield return Wrapped(new System.Windows.Controls.Border
            {
                Height = t.Simple ? 1.5 : 2.5,
                Background = t.Simple ? t.Ink : t.Accent,
                Margin = new System.Windows.Thickness(0, 8, 0, 4)
            }, t);
        }

        // The status note is drawn in a red frame; its text comes from the model as it is.
        if (m.StatusNote is not null)
        {
            yield return Wrapped(new System.Windows.Controls.Border
            {
                BorderBrush = t.Danger, BorderThickness = new System.Windows.Thickness(1.5),
                Padding = new System.Windows.Thickness(10, 5, 10, 5),
                Margin = new System.Windows.Thickness(0, 8, 0, 0),
                Child = Wrap(m.StatusNote, 13, System.Windows.FontWeights.Bold, t.Danger)
            }, t);
        }
        // Shown only when the model carries a replacement note.
        if (m.ReplacesNote is not null)
            yield return Wrapped(Wrap(m.ReplacesNote, 11, System.Windows.FontWeights.SemiBold, t.Muted, new System.Windows.Thickness(0, 6, 0, 0)), t);

        // بطاقتان للبيان والطرف
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 12, 0, 14) };
        // Two equal-width cards separated by a 14 px gutter; in the Modern template a QR column
        // may be added on the right.
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(14) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        // The label column widens from 105 to 165 px in bilingual mode, because labels then carry
        // both languages, for example "Issue date" joined to its Arabic label with " | ".
        var labelWidth = t.Bilingual ? 165.0 : 105.0;
        // Card returns the frame and keeps its inner stack in Tag. The rows are added to that
        // stack, not to the frame.
        var docCard = Card(t.L("بيانات المستند", "Document"), t);
        // The cast holds only because Card always stores its StackPanel in Tag.
        var left = (System.Windows.Controls.StackPanel)docCard.Tag;
        if (!t.Modern) left.Children.Add(Pair(t.L("الرقم", "Number"), m.Number, t, ltr: true, strong: true, labelWidth: labelWidth));
        left.Children.Add(Pair(t.L("تاريخ الإصدار", "Issue date"), Ralrotix.Desktop.Infrastructure.Display.Date(m.IssueDate), t, ltr: true, labelWidth: labelWidth));
        left.Children.Add(Pair(t.L("وقت الإصدار", "Time"), m.IssuedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture), t, ltr: true, labelWidth: labelWidth));
        left.Children.Add(Pair(t.L("طريقة السداد", "Payment"), Ralrotix.Desktop.Infrastructure.Display.Of(m.Settlement), t, labelWidth: labelWidth));
        if (m.PaymentNote is not null) left.Children.Add(Pair(t.L("الدفع", "Paid by"), m.PaymentNote, t, labelWidth: labelWidth));
        // A custom due label from the model replaces only the Arabic text; the English part stays
        // "Due date".
        if (m.DueDate is { } due) left.Children.Add(Pair(t.L(m.DueLabel ?? "تاريخ الاستحقاق", "Due date"), Ralrotix.Desktop.Infrastructure.Display.Date(due), t, ltr: true, labelWidth: labelWidth));
        // The row appears only when the supplier invoice number has at least one character.
        if (m.SupplierInvoiceNumber is { Length: > 0 })
            left.Children.Add(Pair(t.L("رقم فاتورة المورد", "Supplier inv."), m.SupplierInvoiceNumber, t, ltr: true, labelWidth: labelWidth));
        grid.Children.Add(docCard);

        // Any non-null supplier invoice number, even an empty one, switches the second card's
        // title from customer to supplier.
        var partyCard = Card(m.SupplierInvoiceNumber is not null ?
            t.L("بيانات المورد", "Supplier") : t.L("بيانات العميل", "Customer"), t);
        var right = (System.Windows.Controls.StackPanel)partyCard.Tag;
        // The name comes from the buyer record when there is one, otherwise from the plain buyer
        // name on the model.
        right.Children.Add(Pair(t.L("الاسم", "Name"), m.Buyer?.Name ?? m.BuyerName, t, strong: true, labelWidth: labelWidth));
        if (m.Buyer?.VatNumber is not null) right.Children.Add(Pair(t.L("الرقم الضريبي", "VAT No."), m.Buyer.VatNumber, t, ltr: true, labelWidth: labelWidth));
        if (m.Buyer?.CommercialRegistration is not null) right.Children.Add(Pair(t.L("السجل التجاري", "CR No."), m.Buyer.CommercialRegistration, t, ltr: true, labelWidth: labelWidth));
        if (m.Buyer?.Address is not null) right.Children.Add(Pair(t.L("العنوان", "Address"), m.Buyer.Address, t, labelWidth: labelWidth));
        if (m.Buyer?.Phone is not null) right.Children.Add(Pair(t.L("الجوال", "Mobile"), m.Buyer.Phone, t, ltr: true, labelWidth: labelWidth));
        System.Windows.Controls.Grid.SetColumn(partyCard, 2);
        grid.Children.Add(partyCard);

        // Modern places the QR code here, because its header has no QR column. The card grid gets
        // a 14 px gutter and a 140 px column, so the QR box goes in column 4.
        if (t.Modern && m.QrPayload is not null)
        {
            // The two columns are appended after columns 0 to 2, which makes the QR column index
            // 4.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(14) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(140) });
            var qrBox = new System.Windows.Controls.Border
            {
                Background = t.AccentSoft, CornerRadius = new System.Windows.CornerRadius(t.Radius),
                Padding = new System.Windows.Thickness(8),
                Child = InvoiceLayouts.QrImage(m.QrPayload, 122)
            };
            System.Windows.Controls.Grid.SetColumn(qrBox, 4);
            grid.Children.Add(qrBox);
        }
        yield return Wrapped(grid, t);
    }

    /// <summary>
    /// Yields the blocks that follow the table, each as one unbreakable unit: the VAT-inclusive
    /// note, the totals area, the signatures and the footer text.
    /// </summary>
    private static IEnumerable<System.Windows.FrameworkElement> BottomBlocks(
        InvoicePrintModel m, PrintSettingsView s, Theme t)
    {
        // ملاحظة الأسعار الشاملة للضريبة
        if (m.Lines.Any(l => l.PriceIncludesTax))
            yield return Wrapped(Wrap(t.L("* سعر الوحدة شامل ضريبة القيمة المضافة.", "* Unit price includes VAT."), 9.5,
                System.Windows.FontWeights.Normal, t.Muted, new System.Windows.Thickness(0, 4, 0, 0)), t);

        // البيان والإجماليات
        var bottom = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        // The left column holds the amount in words, the notes and the bank details. The right
        // column, 290 px or 330 px when bilingual, holds the totals.
        bottom.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(16) });
        bottom.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(t.Bilingual ? 330 : 290) });

        var left = new System.Windows.Controls.StackPanel();
        // The amount is written in words only when the setting is on and the currency code is
        // exactly "SAR"; for any other currency nothing is written.
        if (s.ShowAmountInWords && m.CurrencyCode == "SAR")
        {
            left.Children.Add(Wrap(t.L("المبلغ كتابةً", "Amount in words"), 10.5, System.Windows.FontWeights.SemiBold, t.Muted));
            left.Children.Add(Wrap(Ralrotix.Application.Common.AmountInWords.Sar(m.GrandTotal), 11.5,
                System.Windows.FontWeights.SemiBold, t.Ink, new System.Windows.Thickness(0, 2, 0, 10)));
        }
        if (!string.IsNullOrWhiteSpace(m.Notes))
        {
            left.Children.Add(Wrap(t.L("ملاحظات", "Notes"), 10.5, System.Windows.FontWeights.SemiBold, t.Muted));
            left.Children.Add(Wrap(m.Notes, 11, System.Windows.FontWeights.Normal, t.Ink, new System.Windows.Thickness(0, 2, 0, 10)));
        }
        if (!string.IsNullOrWhiteSpace(s.BankDetails))
        {
            var bankPanel = new System.Windows.Controls.StackPanel();
            bankPanel.Children.Add(Wrap(t.L("بيانات التحويل البنكي", "Bank transfer"), 10.5, System.Windows.FontWeights.SemiBold, t.Simple ? t.Ink : t.Accent));
            bankPanel.Children.Add(Wrap(s.BankDetails, 11, System.Windows.FontWeights.Normal, t.Ink, new System.Windows.Thickness(0, 2, 0, 0)));
            left.Children.Add(new System.Windows.Controls.Border
            {
                BorderBrush = t.Line, BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(t.Radius),
                Padding = new System.Windows.Thickness(10, 6, 10, 8),
                Child = bankPanel
            });
        }
        bottom.Children.Add(left);

        var totals = new System.Windows.Controls.StackPanel();
        // Adds one label and value row to the totals stack. A strong row has larger, bolder text
        // and its own background, border and corner per template.
        void TotalRow(string label, decimal value, bool strong = false)
        {
            var row = new System.Windows.Controls.Grid();
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(115) });
            // The strong label color has to read well on the strong background chosen below:
            // OnAccent on the filled accent in Modern, the accent color on the soft tint in the
            // other templates, and plain ink in Simple.
            var labelBrush = strong ? (t.Simple ? t.Ink : (t.Modern ? t.OnAccent : t.Accent)) : t.Muted;
            row.Children.Add(Wrap(label, strong ? 12.5 : 11, strong ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, labelBrush, new System.Windows.Thickness(10, 6, 6, 6)));
            var val = Text(M(value), strong ? 15 : 11.5, strong ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold, strong ? labelBrush : t.Ink, System.Windows.HorizontalAlignment.Right, System.Windows.VerticalAlignment.Center, ltr: true);
            val.Margin = new System.Windows.Thickness(6, 6, 10, 6);
            System.Windows.Controls.Grid.SetColumn(val, 1);
            row.Children.Add(val);
            // Ordinary rows get only a bottom rule. A strong row in Simple gets thick top and
            // bottom rules instead of a fill.
            totals.Children.Add(new System.Windows.Controls.Border
            {
                Background = strong ? (t.Simple ? System.Windows.Media.Brushes.White : (t.Modern ? t.Accent : t.AccentSoft)) : System.Windows.Media.Brushes.White,
                BorderBrush = strong && t.Simple ? t.Ink : t.Line,
                BorderThickness = strong && t.Simple ? new System.Windows.Thickness(0, 2, 0, 2) : new System.Windows.Thickness(0, 0, 0, 0.8),
                CornerRadius = strong && !t.Simple ? new System.Windows.CornerRadius(t.Radius) : new System.Windows.CornerRadius(0),
                Margin = strong ? new System.Windows.Thickness(0, 4, 0, 0) : new System.Windows.Thickness(0),
                Child = row
            });
        }

        // The totals are printed as the model provides them; nothing is recomputed here.
        TotalRow(t.L("الإجمالي قبل الخصم", "Total before discount"), m.TotalGross);
        // The discount row is left out when the total discount is exactly zero.
        if (m.TotalDiscount != 0) TotalRow(t.L("إجمالي الخصومات", "Discount"), m.TotalDiscount);
        TotalRow(t.L("الإجمالي الخاضع للضريبة", "Taxable amount"), m.TotalNet);
        TotalRow(t.L("ضريبة القيمة المضافة", "VAT"), m.TotalTax);
        // The Arabic label uses the currency name from CurrencyName and the English label uses the
        // raw code. For "SAR" the Arabic label ends with the Arabic word for riyal.
        TotalRow(t.L("الإجمالي المستحق (" + CurrencyName(m.CurrencyCode) + ")", "Total due (" + m.CurrencyCode + ")"), m.GrandTotal, strong: true);
        System.Windows.Controls.Grid.SetColumn(totals, 2);
        bottom.Children.Add(totals);
        yield return Wrapped(bottom, t);

        // The signature area is controlled only by the setting.
        if (s.ShowSignatures)
        {
            // The top spacing reuses the page-margin constant, 34 px.
            var sigs = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, Margin, 0, 0) };
            string[] labels = [t.L("المستلم", "Received by"), t.L("المحاسب", "Accountant"), t.L("الختم", "Stamp")];
            for (int i = 0; i < labels.Length; i++)
            {
                sigs.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                var box = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(i == 0 ? 0 : 16, 0, 0, 0) };
                box.Children.Add(Text(labels[i], 11, System.Windows.FontWeights.SemiBold, t.Muted, System.Windows.HorizontalAlignment.Center));
                box.Children.Add(new System.Windows.Controls.Border
                {
                    Height = 1, Background = t.Ink, Margin = new System.Windows.Thickness(10, 38, 10, 0)
                });
                System.Windows.Controls.Grid.SetColumn(box, i);
                sigs.Children.Add(box);
            }
            yield return Wrapped(sigs, t);
        }

        // The footer text block is added only when the text has non-whitespace content.
        if (!string.IsNullOrWhiteSpace(s.FooterText))
            yield return Wrapped(new System.Windows.Controls.Border
            {
                Margin = new System.Windows.Thickness(0, 18, 0, 0), Padding = new System.Windows.Thickness(10, 8, 10, 8),
                Background = t.Simple ? System.Windows.Media.Brushes.White : t.AccentSoft,
                BorderBrush = t.Simple ? t.Line : null,
                BorderThickness = t.Simple ? new System.Windows.Thickness(0, 1, 0, 1) : new System.Windows.Thickness(0),
                CornerRadius = new System.Windows.CornerRadius(t.Radius),
                Child = Wrap(s.FooterText, 11, System.Windows.FontWeights.Normal, t.Ink, align: System.Windows.TextAlignment.Center)
            }, t);
    }

    /// <summary>
    /// Banner placed at the top of each page after the first, naming the seller and the document
    /// title and number, followed by a thin rule.
    /// </summary>
    private static System.Windows.FrameworkElement Continuation(InvoicePrintModel m, Theme t)
    {
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        grid.Children.Add(Text(m.Seller.Name, 12.5, System.Windows.FontWeights.Bold, t.Simple ? t.Ink : t.Accent, System.Windows.HorizontalAlignment.Left));
        grid.Children.Add(Text($"{m.TitleAr} {m.Number} — {t.L("تابع", "continued")}", 11, System.Windows.FontWeights.SemiBold, t.Muted, System.Windows.HorizontalAlignment.Right));
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(grid);
        panel.Children.Add(new System.Windows.Controls.Border
        {
            Height = 1, Background = t.Line, Margin = new System.Windows.Thickness(0, 0, 0, 8)
        });
        return Wrapped(panel, t);
    }

    // ------------------------------------------------------------------
    // الجدول
    // ------------------------------------------------------------------

    /// <summary>عرض الأعمدة: الخصم يظهر فقط إذا وُجد خصم في أحد السطور.</summary>
    private sealed record Column(string Ar, string En, double Width, bool Numeric = true);

    /// <summary>
    /// Builds the table columns. The description column starts at 0 and is then given all the width
    /// the fixed columns leave.
    /// </summary>
    private static List<Column> LineColumns(InvoicePrintModel m)
    {
        // The discount column is included only if at least one line has a non-zero discount.
        var showDiscount = m.Lines.Any(l => l.Discount != 0);
        var cols = new List<Column>
        {
            new("#", "#", 26, Numeric: true),
            new("الصنف / الوصف", "Description", 0, Numeric: false),
            new("الوحدة", "Unit", 50, Numeric: false),
            new("الكمية", "Qty", 52),
            new("سعر الوحدة", "Unit price", 74)
        };
        if (showDiscount) cols.Add(new("الخصم", "Discount", 60));
        cols.Add(new("الصافي", "Net", 78));
        cols.Add(new("النسبة", "VAT %", 44));
        cols.Add(new("الضريبة", "VAT", 68));
        cols.Add(new("الإجمالي", "Total", 84));

        // Without the discount column the fixed widths add up to 478 px; with it they add up to
        // 538 px.
        var total = cols.Sum(c => c.Width);
        // The description column gets 725.7 - 478 = 247.7 px, or 187.7 px when the discount column
        // is present.
        cols[1] = cols[1] with { Width = ContentWidth - total };
        return cols;
    }

    /// <summary>
    /// Header and rows use grids built from the same column list, so their cells line up
    /// vertically.
    /// </summary>
    private static System.Windows.Controls.Grid ColumnsGrid(List<Column> cols)
    {
        var grid = new System.Windows.Controls.Grid { Width = ContentWidth };
        foreach (var c in cols) grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(c.Width) });
        return grid;
    }

    /// <summary>
    /// Builds the table's column-title strip. It is called again after each page break, so each
    /// page gets its own instance.
    /// </summary>
    private static System.Windows.FrameworkElement TableHeader(List<Column> cols, Theme t)
    {
        var grid = ColumnsGrid(cols);
        for (int i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            // The title color is chosen to contrast with the strip background set below: white-ish
            // OnAccent on a solid accent, accent on a soft tint in Modern, and ink on white in
            // Simple.
            var fg = t.Simple ? t.Ink : (t.Modern ? t.Accent : t.OnAccent);
            var cell = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(3, 6, 3, 6) };
            cell.Children.Add(Wrap(c.Ar, 10.5, System.Windows.FontWeights.Bold, fg, align: System.Windows.TextAlignment.Center));
            // The English subtitle is skipped when both titles are the same, as for the "#"
            // column.
            if (t.Bilingual && c.Ar != c.En)
                cell.Children.Add(Wrap(c.En, 8.5, System.Windows.FontWeights.Normal, fg, align: System.Windows.TextAlignment.Center));
            System.Windows.Controls.Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        var border = new System.Windows.Controls.Border
        {
            Child = grid,
            Background = t.Simple ? System.Windows.Media.Brushes.White : (t.Modern ? t.AccentSoft : t.Accent),
            BorderBrush = t.Simple ? t.Ink : (t.Modern ? t.Accent : null),
            BorderThickness = t.Simple ? new System.Windows.Thickness(0, 1.5, 0, 1.5) : (t.Modern ? new System.Windows.Thickness(0, 0, 0, 2) : new System.Windows.Thickness(0)),
            CornerRadius = t.Template == InvoiceTemplate.Classic || t.Bilingual ? new System.Windows.CornerRadius(3, 3, 0, 0) : new System.Windows.CornerRadius(0)
        };
        return Wrapped(border, t);
    }

    /// <summary>
    /// Builds one table row. Its values follow the same order as the column list, so index i of
    /// values belongs in column i.
    /// </summary>
    private static System.Windows.FrameworkElement LineRow(PrintLine l, int index, List<Column> cols, Theme t)
    {
        var grid = ColumnsGrid(cols);
        // Index 1 is an empty placeholder because the description cell is built separately below.
        // The VAT-inclusive flag adds " *", which refers to the note in BottomBlocks.
        var values = new List<string>
        {
            l.No.ToString(CultureInfo.InvariantCulture), "", l.Unit ?? "",
            Q(l.Quantity), M(l.UnitPrice) + (l.PriceIncludesTax ? " *" : "")
        };
        // The discount value is added only when a column with the English name "Discount" exists.
        // That name must match LineColumns exactly, or every later value shifts into the wrong
        // column.
        if (cols.Any(c => c.En == "Discount")) values.Add(l.Discount == 0 ? "—" : M(l.Discount));
        values.Add(M(l.Net));
        values.Add(P(l.TaxRate));
        values.Add(M(l.Tax));
        values.Add(M(l.Total));

        // Numeric columns use left-to-right flow so digits and separators keep their order inside
        // the right-to-left page.
        for (int i = 0; i < cols.Count; i++)
        {
            System.Windows.FrameworkElement cell;
            // The description wraps, and the item code appears beneath it only when the code is
            // not blank.
            if (i == 1) // الوصف: نص مفصل مع رمز الصنف
            {
                var desc = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(6, 5, 6, 5) };
                desc.Children.Add(Wrap(l.Description, 11, System.Windows.FontWeights.Normal, t.Ink));
                if (!string.IsNullOrWhiteSpace(l.Code))
                    desc.Children.Add(Text(l.Code, 9, System.Windows.FontWeights.Normal, t.Muted,
                        System.Windows.HorizontalAlignment.Left, ltr: true));
                cell = desc;
            }
            else
            {
                var isLast = i == cols.Count - 1;
                cell = new System.Windows.Controls.TextBlock
                {
                    Text = values[i],
                    FontSize = cols[i].Numeric ? 10.5 : 10.5,
                    FontWeight = isLast ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    Foreground = t.Ink,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(2, 5, 2, 5),
                    FlowDirection = cols[i].Numeric ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft
                };
            }
            System.Windows.Controls.Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        // Simple rows are all white. The other templates shade every second row, meaning
        // zero-based odd indexes, with the zebra color.
        var border = new System.Windows.Controls.Border
        {
            Child = grid,
            Background = t.Simple || index % 2 == 0 ? System.Windows.Media.Brushes.White : t.Zebra,
            BorderBrush = t.Line,
            BorderThickness = new System.Windows.Thickness(0, 0, 0, 0.8)
        };
        return Wrapped(border, t);
    }

    // ------------------------------------------------------------------
    // أدوات الرسم
    // ------------------------------------------------------------------

    private sealed class Theme
    {
        /// <summary>
        /// The template is normalized in MakeTheme, so an undefined value is stored here as
        /// Classic.
        /// </summary>
        public required InvoiceTemplate Template { get; init; }
        public required System.Windows.Media.Brush Accent { get; init; }
        public required System.Windows.Media.Brush AccentSoft { get; init; }
        public required System.Windows.Media.Brush OnAccent { get; init; }
        /// <summary>
        /// These fixed brushes are frozen on creation and are the same for every template.
        /// </summary>
        public System.Windows.Media.Brush Ink { get; } = Solid(28, 36, 32);
        public System.Windows.Media.Brush Muted { get; } = Solid(95, 107, 100);
        public System.Windows.Media.Brush Line { get; } = Solid(213, 220, 216);
        public System.Windows.Media.Brush Zebra { get; } = Solid(246, 248, 247);
        public System.Windows.Media.Brush Danger { get; } = Solid(198, 40, 40);
        public bool Bilingual => Template == InvoiceTemplate.Bilingual;
        public bool Simple => Template == InvoiceTemplate.Simple;
        public bool Modern => Template == InvoiceTemplate.Modern;
        /// <summary>
        /// Corner radius by template: 0 for Simple, 8 for Modern and 4 for the others.
        /// </summary>
        public double Radius => Simple ? 0 : (Modern ? 8 : 4);
        /// <summary>
        /// In bilingual mode both texts are joined with " | ", for example "Notes" together with
        /// its Arabic label; otherwise only the Arabic text is returned.
        /// </summary>
        public string L(string ar, string en) => Bilingual ? ar + " | " + en : ar;
    }

    /// <summary>
    /// Derives the theme from the settings: the accent color, a soft tint of it, and the text color
    /// placed on top of it.
    /// </summary>
    private static Theme MakeTheme(PrintSettingsView s)
    {
        // Moves a channel 90% of the way toward 255, with the fraction dropped. For the default
        // accent (15, 138, 75) the result is (231, 243, 237).
        static byte Mix(byte c) => (byte)(c + (255 - c) * 0.90);
        // A missing or malformed setting falls back to the default green.
        var accent = ParseColor(s.AccentColor) ?? System.Windows.Media.Color.FromRgb(15, 138, 75);
        // Simple ignores the configured accent and uses the same dark color as Ink.
        if (s.Template == InvoiceTemplate.Simple) accent = System.Windows.Media.Color.FromRgb(28, 36, 32);
        var soft = System.Windows.Media.Color.FromRgb(Mix(accent.R), Mix(accent.G), Mix(accent.B));

        // This is the weighted brightness formula. For the default accent, (4.485 + 81.006 + 8.55)
        // / 255 ≈ 0.37, which is below 0.62, so text on the accent is white; only light accents
        // get dark text.
        double luminance = (0.299 * accent.R + 0.587 * accent.G + 0.114 * accent.B) / 255d;
        return new Theme
        {
            Template = Enum.IsDefined(s.Template) ? s.Template : InvoiceTemplate.Classic,
            Accent = Freeze(new System.Windows.Media.SolidColorBrush(accent)),
            AccentSoft = Freeze(new System.Windows.Media.SolidColorBrush(soft)),
            OnAccent = luminance > 0.62 ? Solid(28, 36, 32) : System.Windows.Media.Brushes.White
        };
    }

    /// <summary>تحويل لون بصيغة #RRGGBB إلى Color.</summary>
    public static System.Windows.Media.Color? ParseColor(string? hex)
    {
        // Accepts exactly a '#' followed by six hex digits. Shorter, longer or unprefixed strings
        // return null, so the caller uses its default.
        if (string.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#') return null;
        // Each pair of characters is read as one channel; for example "#1A2B3C" gives red 26,
        // green 43 and blue 60. A failed pair returns null.
        if (!byte.TryParse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) ||
            !byte.TryParse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) ||
            !byte.TryParse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) return null;
        return System.Windows.Media.Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// Decodes logo bytes into an image that scales uniformly within the given maximum height and
    /// width. It returns null when there are no bytes or decoding throws.
    /// </summary>
    public static System.Windows.Controls.Image? LogoImage(byte[]? bytes, double maxHeight, double maxWidth)
    {
        // Null or empty input means no logo, and callers then lay out the header without one.
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the entire stream during EndInit, so the bitmap does not depend on the
            // memory stream afterwards.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(bytes);
            bitmap.EndInit();
            // A frozen bitmap cannot be changed after this point.
            bitmap.Freeze();
            return new System.Windows.Controls.Image
            {
                Source = bitmap, Stretch = System.Windows.Media.Stretch.Uniform,
                MaxHeight = maxHeight, MaxWidth = maxWidth,
                FlowDirection = System.Windows.FlowDirection.LeftToRight
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Sets the defaults that every block inherits: right-to-left flow, the shared font family,
    /// size 11 and the ink color.
    /// </summary>
    private static void Prepare(System.Windows.FrameworkElement e, Theme t)
    {
        e.FlowDirection = System.Windows.FlowDirection.RightToLeft;
        System.Windows.Documents.TextElement.SetFontFamily(e, Font);
        System.Windows.Documents.TextElement.SetFontSize(e, 11);
        System.Windows.Documents.TextElement.SetForeground(e, t.Ink);
    }

    /// <summary>
    /// Each top-level block is set to the content width and given the inherited defaults before it
    /// is measured. Without this, the height measured for page breaking could differ from the
    /// height on the page.
    /// </summary>
    private static System.Windows.FrameworkElement Wrapped(System.Windows.FrameworkElement e, Theme t)
    {
        e.Width = ContentWidth;
        Prepare(e, t);
        return e;
    }

    /// <summary>
    /// Measures at the content width with unlimited height, so the text wraps as it will on the
    /// page. The returned desired height includes the element's own margins.
    /// </summary>
    private static double Measure(System.Windows.FrameworkElement e)
    {
        e.Measure(new System.Windows.Size(ContentWidth, double.PositiveInfinity));
        return e.DesiredSize.Height;
    }

    /// <summary>
    /// Creates a titled card frame whose inner stack is kept in Tag so the caller can add rows to
    /// it.
    /// </summary>
    private static System.Windows.Controls.Border Card(string title, Theme t)
    {
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(Wrap(title, 11.5, System.Windows.FontWeights.Bold, t.Simple ? t.Ink : t.Accent, new System.Windows.Thickness(0, 0, 0, 5)));
        var card = new System.Windows.Controls.Border
        {
            Background = t.Modern ? t.AccentSoft : System.Windows.Media.Brushes.White,
            BorderBrush = t.Modern ? null : (t.Simple ? t.Ink : t.Line),
            BorderThickness = t.Modern ? new System.Windows.Thickness(0) : new System.Windows.Thickness(t.Simple ? 0.8 : 1),
            CornerRadius = new System.Windows.CornerRadius(t.Radius),
            Padding = new System.Windows.Thickness(12, 8, 12, 9),
            Child = panel
        };
        // TopBlocks casts Tag back to a StackPanel, so Tag must keep holding this panel.
        card.Tag = panel;
        return card;
    }

    /// <summary>
    /// Builds a label and value row with a fixed-width label column. Left-to-right values are
    /// single-line and trimmed with an ellipsis; other values wrap.
    /// </summary>
    private static System.Windows.FrameworkElement Pair(string label, string value, Theme t, bool ltr = false, double labelWidth = 105, bool strong = false)
    {
        var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 1.5, 0, 1.5) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(labelWidth) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        row.Children.Add(Wrap(label, 10.5, System.Windows.FontWeights.Normal, t.Muted));
        System.Windows.FrameworkElement val = ltr
            ? Text(value, 11, strong ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, t.Ink, System.Windows.HorizontalAlignment.Left, ltr: true)
            : Wrap(value, 11, strong ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, t.Ink);
        System.Windows.Controls.Grid.SetColumn(val, 1);
        row.Children.Add(val);
        return row;
    }

    /// <summary>
    /// Multi-line text that wraps inside its column, with 1 px top and bottom margins unless a
    /// margin is given.
    /// </summary>
    private static System.Windows.Controls.TextBlock Wrap(string text, double size, System.Windows.FontWeight weight, System.Windows.Media.Brush color, System.Windows.Thickness? margin = null,
        System.Windows.TextAlignment align = System.Windows.TextAlignment.Left) => new()
    {
        Text = text, FontSize = size, FontWeight = weight, Foreground = color,
        TextWrapping = System.Windows.TextWrapping.Wrap, TextAlignment = align,
        Margin = margin ?? new System.Windows.Thickness(0, 1, 0, 1)
    };

    /// <summary>
    /// Single-line text that is cut with an ellipsis when it is too long. The alignment and flow
    /// direction are set per call, and ltr keeps numbers and codes in left-to-right order.
    /// </summary>
    private static System.Windows.Controls.TextBlock Text(string text, double size, System.Windows.FontWeight weight, System.Windows.Media.Brush color,
        System.Windows.HorizontalAlignment h, System.Windows.VerticalAlignment v = System.Windows.VerticalAlignment.Top, bool ltr = false) => new()
    {
        Text = text, FontSize = size, FontWeight = weight, Foreground = color,
        HorizontalAlignment = h, VerticalAlignment = v,
        TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        FlowDirection = ltr ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft
    };

    /// <summary>
    /// Frozen brushes cannot be modified later, which is why Theme can share them as fixed values.
    /// </summary>
    private static System.Windows.Media.Brush Solid(byte r, byte g, byte b) =>
        Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)));

    /// <summary>
    /// Freezes the brush and returns the same instance, so it can be used inside object
    /// initializers.
    /// </summary>
    private static System.Windows.Media.Brush Freeze(System.Windows.Media.SolidColorBrush b) { b.Freeze(); return b; }

    /// <summary>
    /// Only "SAR" is mapped to an Arabic name; any other code is printed as it is.
    /// </summary>
    private static string CurrencyName(string code) => code switch
    {
        "SAR" => "ريال",
        _ => code
    };

    /// <summary>
    /// Money with thousands separators and exactly two decimals, for example 1234.5 becomes
    /// "1,234.50".
    /// </summary>
    private static string M(decimal v) => v.ToString("#,##0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Quantity with up to four decimals and no trailing zeros, for example 3 becomes "3" and 2.50
    /// becomes "2.5".
    /// </summary>
    private static string Q(decimal v) => v.ToString("#,##0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Rate with up to two decimals followed by a percent sign, for example 15.00 becomes "15%" and
    /// 7.5 becomes "7.5%".
    /// </summary>
    private static string P(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
