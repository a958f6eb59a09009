/*
 * Builds order receipts as WPF element trees and runs them through a preview dialog and then a
 * printer. The three public entry points each give previewAndPrintAsync a prepare step that yields
 * a ReceiptJob. That job holds a real order reloaded from the database, an unsaved draft with a
 * commit callback, or a generated sample. The job's build delegate goes to both the preview and
 * ReceiptPrinter, so the same layout code renders at whatever width each of them asks for. After a
 * successful print, stored or just-committed orders are marked printed through
 * ProductOrderService.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using BelvoVex.Controls;
using BelvoVex.Models;
using Lanrenor;
using norveRio;

namespace BelvoVex.Utils.Printing;

public static class OrderReceipt
{
    /// <summary>
    /// Comma-separated WPF font fallback list, so glyphs missing from the first family are drawn
    /// with the next family that has them.
    /// </summary>
    private const string _fontFamilyName = "Arial, Malgun Gothic, Microsoft YaHei, Microsoft JhengHei, Segoe UI";

    /// <summary>
    /// The order is reloaded inside the prepare step, so the receipt shows the stored record at
    /// print time rather than the instance the caller holds. Printer name and paper width are read
    /// from settings before preview.
    /// </summary>
    public static Task<bool> printAsync(Window owner, ProductOrder order)
    {
        var receipt = Global.settings.receipt;
        return previewAndPrintAsync(owner, async () =>
        {
            var latest  = await reloadAsync(order);
            var code    = await loadLanguageAsync();
            return createJob(latest, code, receipt.printerName, receipt.getPaperMm(), false, false);
        });
    }

    /// <summary>
    /// The receipt is built from the draft itself. commit runs only after the preview is confirmed
    /// and before the printer is called, so a cancelled preview saves nothing while a failed print
    /// still leaves the order committed.
    /// </summary>
    public static Task<bool> printDraftAsync(Window owner, ProductOrder draft,
        Func<Task<ProductOrder>> commit)
    {
        var receipt = Global.settings.receipt;
        return previewAndPrintAsync(owner, async () =>
        {
            var code = await loadLanguageAsync();
            return createJob(draft, code, receipt.printerName, receipt.getPaperMm(), false, true);
        }, commit);
    }

    /// <summary>
    /// Test print for an explicit printer, width and language, independent of settings. The job is
    /// flagged as a sample, so nothing is marked printed and a test note is appended.
    /// </summary>
    public static Task printSampleAsync(Window owner, string printerName, int paperMm, string language)
    {
        return previewAndPrintAsync(owner, async () =>
        {
            var order = await buildSampleAsync(ReceiptText.load(language));
            return createJob(order, language, printerName, paperMm, true, false);
        });
    }

    /// <summary>
    /// Everything needed to render one receipt, fixed at creation. build closes over these values,
    /// so preview and print produce the same content, each at its own width.
    /// </summary>
    private sealed class ReceiptJob
    {
        public ProductOrder order       { get; init; } = null!;
        public string staff             { get; init; } = "-";
        public ReceiptText rt           { get; init; } = null!;
        public string printerName       { get; init; } = "";
        public int paperMm              { get; init; }
        public bool isSample            { get; init; }
        public bool isDraft             { get; init; }

        public FrameworkElement build(double width) => OrderReceipt.build(order, staff, rt, width, paperMm, isSample);
    }


    /// <summary>
    /// Staff is the order's counter account id only when the order is paid and that id is set.
    /// Otherwise it is the current account id, or "-" when there is no current account.
    /// </summary>
    private static ReceiptJob createJob(
        ProductOrder order, string language, string printerName, int paperMm, bool isSample, bool isDraft)
    {
        return new ReceiptJob
        {
            order       = order,
            staff       = order.isPaid() && !string.IsNullOrEmpty(order._counterAccountId)
                            ? order._counterAccountId
                            : Global.currentAccount?._id ?? "-",
            rt          = ReceiptText.load(language),
            printerName = printerName,
            paperMm     = paperMm,
            isSample    = isSample,
            isDraft     = isDraft,
        };
    }

    /// <summary>
    /// Returns true only when the printer reports Printed. A prepare failure or a non-printed
    /// result alerts and returns false; a cancelled preview returns false silently.
    /// </summary>
    private static async Task<bool> previewAndPrintAsync(
        Window owner, Func<Task<ReceiptJob>> prepare,
        Func<Task<ProductOrder>>? commit = null)
    {
        ReceiptJob job;
        // Any exception thrown while preparing the job ends here with a log entry and an alert.
        try     { job = await Busy.runAsync(owner, L.i["Printer_BusyPreparing"], prepare); }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Printer] Failed to prepare a receipt.");
            Alert.info(owner, L.i["Printer_Failed"]);
            return false;
        }

        var preview = new ReceiptPreview(
            job.build, job.paperMm, job.printerName,
            job.order.printCount, job.order.printedAt,
            commit != null ? L.i["Printer_PreviewCreatesOrder"] : null)
        {
            Owner = owner,
        };
        // Closing or cancelling the preview returns before commit runs, so a draft stays unsaved.
        if (preview.ShowDialog() != true) return false;

        // Commit happens before printing, and its result becomes the record that is marked
        // printed.
        var committed = commit != null ? await commit() : null;

        ReceiptPrintResult result;
        try
        {
            // The printer gets job.build itself, so the layout is rebuilt at the printable width
            // the printer code detects.
            result = await Busy.runAsync(owner, L.i["Printer_BusyPrinting"], () =>
                ReceiptPrinter.printAsync(job.printerName, job.paperMm, "LANRENOR " + getOrderNo(job.order),
                    job.build));
        }
        catch (Exception ex)
        {
            // Exceptions are folded into Failed so the switch below shows the usual alert.
            wLogger.log(ex, $"[Printer] Failed to print a receipt. (printer={job.printerName})");
            result = ReceiptPrintResult.Failed;
        }

        switch (result)
        {
            case ReceiptPrintResult.Printed:
                // The count assumes one more print than the job's snapshot, e.g. printCount 2 logs
                // 3, unless the saved record reports its own count.
                var count = job.order.printCount + 1;
                // A committed draft takes precedence. Otherwise the job order is used only when it
                // is neither a sample nor a draft, so samples and uncommitted drafts are never
                // written back.
                var target = committed ?? (!job.isSample && !job.isDraft ? job.order : null);
                if (target != null)
                {
                    var saved = await ProductOrderService.markPrintedAsync(target);
                    if (saved != null) count = saved.printCount;
                }
                wLogger.log($"[Printer] Printed a receipt. (orderId={job.order._id}, printer={job.printerName}, " +
                            $"kind={getKind(job.order)}, sample={job.isSample}, count={count})");
                return true;

            // Each non-printed result maps to its own alert, and all of them reach the final
            // return false.
            case ReceiptPrintResult.NoPrinter:
                Alert.info(owner, L.i["Printer_NotConfigured"]);
                break;
            case ReceiptPrintResult.PrinterNotFound:
                Alert.info(owner, L.i.f("Printer_NotFoundFormat", job.printerName));
                break;
            case ReceiptPrintResult.Failed:
                Alert.info(owner, L.i["Printer_Failed"]);
                break;
        }
        return false;
    }


    /// <summary>
    /// Falls back to the passed instance when the database is not ready, the order has no id, the
    /// lookup returns null or the lookup throws.
    /// </summary>
    private static async Task<ProductOrder> reloadAsync(ProductOrder order)
    {
        if (!Global.isDbReady || string.IsNullOrEmpty(order._id)) return order;
        try
        {
            return await ProductOrder.getById(order._id) ?? order;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Printer] Failed to reload the order. Printing the cached copy. (orderId={order._id})");
            return order;
        }
    }


    /// <summary>
    /// The language comes from the configured store. "vi-vn" is used when the database is not
    /// ready, no store id is set, the store or its language is missing, or loading throws.
    /// </summary>
    private static async Task<string> loadLanguageAsync()
    {
        var storeId = Global.settings.storeId;
        if (!Global.isDbReady || string.IsNullOrEmpty(storeId)) return "vi-vn";
        try
        {
            var store = await StoreLocal.getById(storeId);
            return store?.getReceiptLanguage() ?? "vi-vn";
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Printer] Failed to load the store for a receipt.");
            return "vi-vn";
        }
    }


    /// <summary>
    /// In-memory order for test prints only; nothing here saves it.
    /// </summary>
    private static async Task<ProductOrder> buildSampleAsync(ReceiptText rt)
    {
        var lines = new List<ProductOrderLine>();
        if (Global.isDbReady)
        {
            try
            {
                var products = await Product.getListSorted();
                var i = 1;
                // Takes up to three active non-side products in sorted order, with quantities 1, 2
                // and 3, so subtotals differ per line.
                foreach (var p in products.Where(x => x.getIsActive() && !x.isSide()).Take(3))
                    lines.Add(new ProductOrderLine
                    {
                        _productId = p._id, name = p.name,
                        unitPrice = p.getSalePrice(), quantity = i++,
                    });
            }
            catch (Exception ex) { wLogger.log(ex, "[Printer] Failed to load products for a sample receipt."); }
        }

        // When the database is not ready, nothing matches or loading failed, the list is empty.
        // One localized placeholder at 10,000 × 1 then keeps the receipt from being blank.
        if (lines.Count == 0)
        {
            lines.Add(new ProductOrderLine { name = rt["Receipt_SampleItem"], unitPrice = 10_000, quantity = 1 });
        }

        var now = DateTime.UtcNow;
        // The total is the sum of line subtotals, 10,000 with the placeholder. A freshly generated
        // ObjectId gives the sample an id like a stored order.
        return new ProductOrder
        {
            _id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(),
            seatNumber = 1, loginId = "TEST",
            lines = lines, totalAmount = lines.Sum(x => x.getSubtotal()),
            method = (int)PayMethod.Cash, kind = (int)ProductOrderKind.SeatOrder,
            requestedAt = now, preparedAt = now,
            _ledgerId = "sample", _counterAccountId = Global.currentAccount?._id,
        };
    }


    private enum ReceiptKind { Pending, Paid, Gift }

    /// <summary>
    /// Gift is checked first, so a paid gift order still prints as Gift, without prices.
    /// </summary>
    private static ReceiptKind getKind(ProductOrder order)
    {
        if (order.isGift()) return ReceiptKind.Gift;
        return order.isPaid() ? ReceiptKind.Paid : ReceiptKind.Pending;
    }

    private static string getOrderNo(ProductOrder order) => order.getOrderNo();

    /// <summary>
    /// An order with a client id or a positive seat number gets a seat label; any other order shows
    /// the counter text.
    /// </summary>
    private static string getSeatText(ProductOrder order, ReceiptText rt)
    {
        if (!string.IsNullOrEmpty(order._clientId) || order.seatNumber > 0)
            return Session.buildSeatLabel(order.seatNumber, order.seatName);

        return rt["Order_SeatCounter"];
    }


    /// <summary>
    /// Stacks the receipt vertically at a fixed width: header rows, a column header, a name block
    /// plus a values row for each line, totals and an optional test note, separated by dashed
    /// dividers.
    /// </summary>
    private static FrameworkElement build(ProductOrder order, string staff, ReceiptText rt,
        double width, int paperMm, bool isSample)
    {
        // 58 mm paper scales every font size by 0.85, so 12 becomes 10.2; any other width keeps
        // scale 1.
        var s = new ReceiptStyle { font = new FontFamily(_fontFamilyName), scale = paperMm == 58 ? 0.85 : 1, width = width, rt = rt };

        var kind = getKind(order);

        var panel = new StackPanel { Width = s.width };


        {
            // Pending orders share the paid title; only gifts get a separate one.
            var titleKey = kind == ReceiptKind.Gift ? "Receipt_TitleGift" : "Receipt_TitlePaid";
            var title = s.text(s.rt[titleKey], 17, true, TextAlignment.Center);
            title.Margin = new Thickness(0, 2, 0, 6);
            panel.Children.Add(title);
        }

        panel.Children.Add(s.row(s.rt["Receipt_OrderNo"], getOrderNo(order), fontSize: 12));
        panel.Children.Add(s.row(s.rt["Receipt_OrderedAt"], s.rt.formatDateTime(order.requestedAt), fontSize: 12));

        // The paid time is shown only for the Paid kind and only when getPaidAt returns a value.
        if (kind == ReceiptKind.Paid && order.getPaidAt() is { } paidAt) panel.Children.Add(s.row(s.rt["Receipt_PaidAt"], s.rt.formatDateTime(paidAt), fontSize: 12));

        panel.Children.Add(s.row(s.rt["Receipt_Staff"], staff, fontSize: 12));
        panel.Children.Add(s.row(s.rt["Receipt_Seat"], getSeatText(order, s.rt), fontSize: 12));
        // A walk-in label comes first, then a generic member label when loginId is empty, else the
        // loginId itself.
        panel.Children.Add(s.row(s.rt["Receipt_Member"],
            order.isWalkIn() ? s.rt["Order_WalkIn"] : string.IsNullOrEmpty(order.loginId) ? s.rt["Common_Member"] : order.loginId, true, fontSize: 12));

        panel.Children.Add(s.divider());

        // Gift receipts keep only the quantity column; blank price and amount cells hold the
        // three-column alignment.
        if (kind != ReceiptKind.Gift)
        {
            panel.Children.Add(s.rowCols(s.rt["Receipt_ColPrice"], s.rt["Receipt_ColQty"], s.rt["Receipt_ColAmount"], isItalic: true, fontSize: 11));
        }
        else
        {
            panel.Children.Add(s.rowCols("", s.rt["Receipt_ColQty"], "", isItalic: true, fontSize: 11));
        }

        foreach (var line in order.lines)
        {
            var isSide = line.isSide();

            // Side lines get a "+ " prefix, a 10-unit indent, a smaller size and no bold, so they
            // read as part of the main line above them.
            var nameBlock = s.text(isSide ? "+ " + line.name : line.name,
                fontSize: isSide ? 11.5 : 12.5, isBold: !isSide);
            nameBlock.Margin = isSide ? new Thickness(10, 2, 0, 1) : new Thickness(0, 5, 0, 1);
            panel.Children.Add(nameBlock);

            // Quantity uses invariant digits whatever the receipt culture, and the unit name is
            // appended when present, e.g. 2 and "box" give "2 box".
            var qty = line.quantity.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(line.unitName)) qty += " " + line.unitName;

            panel.Children.Add(kind != ReceiptKind.Gift
                ? s.rowCols(Money.format(line.unitPrice), qty, Money.format(line.getSubtotal()), fontSize: 12)
                : s.rowCols("", qty, "", fontSize: 12));
        }

        panel.Children.Add(s.divider());

        // Gift totals show a text instead of an amount and leave out the payment method row.
        if (kind == ReceiptKind.Gift)
        {
            panel.Children.Add(s.row(s.rt["Receipt_Total"], s.rt["Receipt_GiftTotal"], true, fontSize: 14));
        }
        else
        {
            panel.Children.Add(s.row(s.rt["Receipt_Total"], Money.format(order.totalAmount), true, fontSize: 15));
            // The payment method name is resolved through the receipt's own text lookup, so it
            // follows the receipt language.
            panel.Children.Add(s.row(s.rt["Receipt_Method"],
                PayMethods.getName((PayMethod)order.method, (_, korean) => s.rt[_]), true, fontSize: 12));
        }

        panel.Children.Add(s.divider());

        if (isSample)
        {
            panel.Children.Add(s.text(s.rt["Receipt_TestNote"], 12, isBold: true, alignment: TextAlignment.Center));
        }

        return panel;
    }


    /// <summary>
    /// Shared styling for one receipt build; each element factory applies the font scale through
    /// zoom.
    /// </summary>
    private sealed class ReceiptStyle {
        public double scale;

        public FontFamily font = null!;
        public double width;

        public ReceiptText rt = null!;

        /// <summary>
        /// Scales and then rounds to one decimal, e.g. 12.5 × 0.85 = 10.625 gives 10.6.
        /// </summary>
        double zoom(double value) => Math.Round(value * this.scale, 1);


        /// <summary>
        /// Text is black and wraps, so long names grow downward instead of overflowing the fixed
        /// width.
        /// </summary>
        public TextBlock text(string value, double fontSize, bool isBold = false, TextAlignment alignment = TextAlignment.Left, bool isItalic = false)
        {
            return new TextBlock
            {
                Text             = value,
                FontFamily       = font,
                FontSize         = this.zoom(fontSize),
                FontWeight       = isBold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle        = isItalic ? FontStyles.Italic : FontStyles.Normal,
                Foreground       = Brushes.Black,
                TextAlignment    = alignment,
                TextWrapping     = TextWrapping.Wrap,
            };
        }


        /// <summary>
        /// The label takes an auto-width column with an 8-unit gap. The value fills the remaining
        /// star column, right-aligned, and wraps there when long.
        /// </summary>
        public FrameworkElement row(string label, string value, bool isValueBold = false, double fontSize = 12)
        {
            var navCol = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            navCol.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            navCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelBlock = text(label, fontSize);
            labelBlock.Margin = new Thickness(0, 0, 8, 0);
            var valueBlock = text(value, fontSize, isValueBold, TextAlignment.Right);

            Grid.SetColumn(valueBlock, 1);

            navCol.Children.Add(labelBlock);
            navCol.Children.Add(valueBlock);

            return navCol;
        }


        /// <summary>
        /// Three equal star columns aligned left, centre and right keep price, quantity and amount
        /// lined up across rows.
        /// </summary>
        public FrameworkElement rowCols(string price, string quantity, string amount, bool isItalic = false, double fontSize = 12)
        {
            var nameCol = new Grid();
            for (var i = 0; i < 3; ++i) nameCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cells = new[]
            {
                text(price, fontSize: fontSize, isItalic: isItalic),
                text(quantity, fontSize: fontSize, isItalic: isItalic, alignment: TextAlignment.Center),
                text(amount, fontSize: fontSize, isItalic: isItalic, alignment: TextAlignment.Right),
            };

            for (var i = 0; i < cells.Length; ++i)
            {
                Grid.SetColumn(cells[i], i);
                nameCol.Children.Add(cells[i]);
            }

            return nameCol;
        }


        /// <summary>
        /// Dashed line across the receipt width, 2 units on and 2 off, with 5 units of space above
        /// and below.
        /// </summary>
        public FrameworkElement divider()
        {
            var line = new Line
            {
                X1              = 0,
                X2              = this.width,
                Stroke          = Brushes.Black,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                Margin          = new Thickness(0, 5, 0, 5),
            };

            return line;
        }


        public string lookup(string key, string korean) => rt[key];
    }
}
