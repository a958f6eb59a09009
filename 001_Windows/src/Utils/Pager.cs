namespace BelvoVex.Utils;

/// <summary>
/// One cell of a list pager, in strip order. isCurrent marks the highlighted page.
/// </summary>
public class PageItem
{
	public string text { get; init; } = "";
	public int page { get; init; }
	public bool isCurrent { get; init; }
}

/// <summary>
/// Page strip behind the list pager: up to maxButtons consecutive pages around the current
/// page, shifted to stay inside the page range. Out-of-range pages are clamped.
/// </summary>
public static class Pager
{
	public const int defaultMaxButtons = 9;

	/// <summary>Page count for an item count; at least 1, and 1 for a non-positive page size.</summary>
	public static int getPageCount(int itemCount, int pageSize)
	{
		if (pageSize > 0)
			return Math.Max(1, (itemCount + pageSize - 1) / pageSize);
		return 1;
	}

	public static List<PageItem> build(int page, int pageCount, int maxButtons = defaultMaxButtons)
	{
		if (pageCount < 1) pageCount = 1;
		// pageCount is raised to 1 first, so the clamp's upper bound is never below 0.
		page = Math.Clamp(page, 0, pageCount - 1);
		var half = maxButtons / 2;
		// With 20 pages, 9 buttons and page 18, first = min(14, 11) = 11, so pages 11 to 19 show.
		// With fewer pages than buttons, the strip starts at 0.
		var first = Math.Max(0, Math.Min(page - half, pageCount - maxButtons));
		var last = Math.Min(pageCount - 1, first + maxButtons - 1);
		var cells = new List<PageItem>(last - first + 1);
		for (var i = first; i <= last; i++)
			cells.Add(new PageItem { page = i, text = (i + 1).ToString(), isCurrent = i == page });
		return cells;
	}
}
