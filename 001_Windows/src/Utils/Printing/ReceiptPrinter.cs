/*
 * Prints a WPF element, built on demand, to a named Windows print queue as one page sized to its
 * content. printAsync starts a dedicated STA thread that runs printCore. printCore finds the
 * queue, reads the driver's printable area, calls the caller's build delegate with that width,
 * measures the result and sends it as a one-page FixedDocument whose height follows the content.
 * The result comes back as a ReceiptPrintResult through a task. getPrinterNames lists the same
 * local and connected queue types for selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using norveRio;

namespace BelvoVex.Utils.Printing;

public static class ReceiptPrinter
{
    private static readonly EnumeratedPrintQueueTypes[] _queueTypes =
    {
        EnumeratedPrintQueueTypes.Local,
        EnumeratedPrintQueueTypes.Connections,
    };

    /// <summary>
    /// 96 units per inch over 25.4 mm per inch, about 3.78 per mm, so 80 mm paper is about 302.4
    /// wide.
    /// </summary>
    private const double _dipPerMm = 96.0 / 25.4;

    public const double topMarginMm    = 2;
    public const double bottomMarginMm = 6;

    /// <summary>
    /// Printable width used when the driver gives nothing usable: 48 mm for 58 mm paper, 72 mm for
    /// any other width.
    /// </summary>
    private static double getFallbackPrintableMm(int paperMm) => paperMm == 58 ? 48 : 72;


    public static double mmToDip(double mm) => mm * _dipPerMm;


    public static double getStandardPrintableWidth(int paperMm) => getFallbackPrintableMm(paperMm) * _dipPerMm;


    /// <summary>
    /// Names are deduplicated and sorted case-insensitively. If enumeration throws, the names
    /// gathered before the failure are returned, possibly none.
    /// </summary>
    public static List<string> getPrinterNames()
    {
        var names = new List<string>();
        try
        {
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues(_queueTypes);
            foreach (var queue in queues) { names.Add(queue.FullName); queue.Dispose(); }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Printer] Failed to list the installed printers.");
        }

        return names.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }


    /// <summary>
    /// A blank printer name returns NoPrinter at once, without starting a thread.
    /// </summary>
    public static Task<ReceiptPrintResult> printAsync(string printerName, int paperMm, string jobName,
        Func<double, FrameworkElement> build)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return Task.FromResult(ReceiptPrintResult.NoPrinter);

        // Continuations run asynchronously, so the caller's await does not resume on the print
        // thread.
        var tcs = new TaskCompletionSource<ReceiptPrintResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        Thread thread;
        // WPF elements need an STA thread. build runs here, so its elements belong to this thread,
        // and shutting its dispatcher down afterwards lets the thread end.
        thread = new Thread(() =>
        {
            ReceiptPrintResult result;
            try { result = printCore(printerName, paperMm, jobName, build); }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Printer] Failed to print a receipt. (printer={printerName}, job={jobName})");
                result = ReceiptPrintResult.Failed;
            }

            try { Dispatcher.CurrentDispatcher.InvokeShutdown(); }
            catch (Exception ex) { wLogger.log(ex, "[Printer] Failed to shut down the print dispatcher."); }

            tcs.TrySetResult(result);
        });

        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive on exit while a print is pending.
        thread.IsBackground = true;
        thread.Name = "ReceiptPrint";
        thread.Start();

        return tcs.Task;
    }


    private static ReceiptPrintResult printCore(string printerName, int paperMm, string jobName, Func<double, FrameworkElement> build)
    {
        using var server = new LocalPrintServer();
        using var queue = findQueue(server, printerName);

        if (queue == null)
        {
            wLogger.log($"[Printer] Failed to find the printer. (printer={printerName})");
            return ReceiptPrintResult.PrinterNotFound;
        }

        // The page spans the full paper width, but the content is placed at the driver's origin
        // with only the printable width; 80 mm paper gives a 302.4 page with content at most
        // 272.1.
        var paperWidth    = paperMm * _dipPerMm;
        var (originX, printableWidth) = getPrintableArea(queue, paperWidth, paperMm);

        var content = build(printableWidth);

        content.Width = printableWidth;

        // Unbounded height yields the natural content height, which sets the page length: 2 mm top
        // + content + 6 mm bottom, e.g. 400 gives ceil(7.56 + 400 + 22.68) = 431.
        content.Measure(new Size(printableWidth, double.PositiveInfinity));
        var contentHeight = Math.Ceiling(content.DesiredSize.Height);

        var top = topMarginMm * _dipPerMm;
        var pageHeight = Math.Ceiling(top + contentHeight + bottomMarginMm * _dipPerMm);

        var page = new FixedPage { Width = paperWidth, Height = pageHeight };
        FixedPage.SetLeft(content, originX);
        FixedPage.SetTop(content, top);
        page.Children.Add(content);

        // The page is never shown on screen, so its layout is run here before printing.
        page.Measure(new Size(paperWidth, pageHeight));
        page.Arrange(new Rect(0, 0, paperWidth, pageHeight));
        page.UpdateLayout();

        var pageContent = new PageContent();
        ((IAddChild)pageContent).AddChild(page);

        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(paperWidth, pageHeight);
        document.Pages.Add(pageContent);

        var ticket = new PrintTicket
        {
            PageMediaSize   = new PageMediaSize(paperWidth, pageHeight),
            PageOrientation = PageOrientation.Portrait,
            CopyCount       = 1,
        };

        // The custom size and portrait orientation are merged into the user ticket, or the default
        // ticket when there is none, and the driver validates the result.
        var merged = queue.MergeAndValidatePrintTicket(queue.UserPrintTicket ?? queue.DefaultPrintTicket, ticket).ValidatedPrintTicket;
        var dialog = new PrintDialog { PrintQueue = queue, PrintTicket = merged };

        dialog.PrintDocument(document.DocumentPaginator, jobName);
        return ReceiptPrintResult.Printed;
    }


    /// <summary>
    /// Probes with a page four times as tall as wide. The driver area counts only if its width is
    /// positive, its origin non-negative and origin plus width fits the paper within 1 unit; its
    /// width is then capped at the fallback. For example, 3+74 mm on 80 mm paper gives a 3 mm
    /// origin and 72 mm width.
    /// </summary>
    private static (double originX, double width) getPrintableArea(PrintQueue queue, double paperWidth, int paperMm)
    {
        var defaultWidth = getFallbackPrintableMm(paperMm) * _dipPerMm;
        try
        {
            var ticket = new PrintTicket { PageMediaSize = new PageMediaSize(paperWidth, paperWidth * 4) };
            var merged = queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket, ticket).ValidatedPrintTicket;
            var area   = queue.GetPrintCapabilities(merged).PageImageableArea;

            var valid = area is { ExtentWidth: > 0, OriginWidth: >= 0 } && area.OriginWidth + area.ExtentWidth <= paperWidth + 1;
            var origin = valid ? area!.OriginWidth : 0;
            var width  = valid ? Math.Min(area!.ExtentWidth, defaultWidth) : defaultWidth;

            var dr = area == null ? "none" : $"{toMm(area.OriginWidth)}+{toMm(area.ExtentWidth)}";
            wLogger.log($"[Printer] Printable area. (printer={queue.FullName}, paperMm={paperMm}, driverMm={dr}, usedMm={toMm(origin)}+{toMm(width)})");
            return (origin, width);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Printer] Failed to read the printable area. Using the standard width. (printer={queue.FullName})");
            return (0, defaultWidth);
        }
    }


    /// <summary>
    /// Matches names case-insensitively and keeps the first match. Every other queue is disposed
    /// here, and the caller disposes the returned one.
    /// </summary>
    private static PrintQueue? findQueue(LocalPrintServer server, string printerName)
    {
        PrintQueue? found = null;
        using var queues = server.GetPrintQueues(_queueTypes);
        foreach (var queue in queues)
        {
            if (found == null && string.Equals(queue.FullName, printerName, StringComparison.OrdinalIgnoreCase))
                found = queue;
            else
                queue.Dispose();
        }

        return found;
    }


    /// <summary>
    /// Converts back to millimetres with at most one decimal, for log output.
    /// </summary>
    private static string toMm(double dip) => (dip / _dipPerMm).ToString("0.#", CultureInfo.InvariantCulture);
}
