/*
 * Builds a revenue breakdown table of days by staff rows, with amounts split by column group and
 * payment method. `getAsync` loads PC time summaries, product sale lines and the sorted category
 * list concurrently, then looks up a category for each product. It accumulates every amount into a
 * `Cell` keyed by date and staff, builds the column list, and `assemble` turns the cells into
 * daily rows, per-staff totals and a grand total. Each cell's earliest timestamp decides where
 * staff missing from the supplied order are placed.
 */
using BelvoVex.Models;
using MongoDB.Driver;

namespace BelvoVex.Utils;

public static class RevenueBreakdown
{
	// 列: PC料金 + 商品は大カテゴリ / サイド / 未分類。
	// スタッフ行は指定順の後に 初回時刻順(データの増減で並びが入れ替わらないよう決定的に)。
	private readonly record struct GroupKey(BreakdownGroupKind kind, string? _categoryId);
	/// <summary>
	/// Holds one date and staff pair's amounts per (group, method). `firstAt` starts at `MaxValue`,
	/// so the first real time replaces it, and default times are ignored.
	/// </summary>
	private sealed class Cell
	{
		public DateTime firstAt = DateTime.MaxValue;
		public readonly Dictionary<(GroupKey group, int method), long> amounts = new();
		public void add(GroupKey group, int method, long amount, DateTime at)
		{
			amounts[(group, method)] = amounts.GetValueOrDefault((group, method)) + amount;
			if (at != default && at < firstAt) firstAt = at;
		}
	}

	public static async Task<RevenueBreakdownResult> getAsync(RevenueBreakdownQuery query, IReadOnlyList<string> staffOrder)
	{
		var timeTask = Ledger.getSummaryByDay(buildFilter(query, Ledger.pcRevenueTypes), true);
		var productTask = Ledger.getProductSaleLinesByDay(buildFilter(query, Ledger.productRevenueTypes));
		var categoriesTask = ProductCategory.getListSorted();
		await Task.WhenAll(timeTask, productTask, categoriesTask);
		// Only revenue-method product lines are kept before the category lookup, so the map covers
		// just the lines that get counted.
		var productLines = productTask.Result.Where(i => Revenue.isRevenueMethod(i.method)).ToList();
		var categoryOf = await loadCategoryMapAsync(productLines, categoriesTask.Result);

		var cells = new Dictionary<(DateTime date, string? staff), Cell>();

		var pcKey = new GroupKey(BreakdownGroupKind.Pc, null);
		foreach (var item in timeTask.Result)
		{
			if (!Revenue.isRevenueMethod(item.method)) continue;
			cellAt(cells, item.date, item._counterAccountId).add(pcKey, item.method, item.getCashFlow(), item.firstAt);
		}
		// Grouping by date, staff and method lets `addProductLines` reconcile rounding separately
		// for each method within a cell.
		foreach (var day in productLines.GroupBy(i => (i.date, i._counterAccountId, i.method)))
		{
			addProductLines(cellAt(cells, day.Key.date, day.Key._counterAccountId), day.Key.method, day.ToList(), categoryOf);
		}

		var methods = Revenue.methodsInOrder.ToList();
		var groups = buildGroups(cells.Values, categoriesTask.Result);
		return assemble(query, staffOrder, methods, groups, cells);
	}

	/// <summary>
	/// Adds to the shared ledger filter a restriction to the real pay methods and records strictly
	/// earlier than `asOfUtc`.
	/// </summary>
	private static FilterDefinition<Ledger> buildFilter(RevenueBreakdownQuery query, int[] types) =>
		Ledger.buildFilter(query._accountIds, query.from, query.to, types, query._counterAccountId)
		& Ledger.F.In(i => i.method, Lanrenor.PayMethods.realMethods)
		& Ledger.F.Lt(i => i.recordDate, query.asOfUtc);

	//品名ではなく 商品の実データからカテゴリを引く
	private static async Task<Dictionary<string, string?>> loadCategoryMapAsync(
		List<ProductRevenueLine> lines,
		List<ProductCategory> categories
	)
	{
		// Side lines need no category and null ids can't be queried; with no ids left, an empty
		// map is returned without a database call.
		var ids = lines.Where(i => !i.isSide).Select(i => i._productId).Distinct().Where(i => i != null).ToList();
		var map = new Dictionary<string, string?>();
		if (ids.Count == 0) return map;
		// Maps each category id to its position in the sorted list; ids missing here are ignored
		// when picking.
		var order = new Dictionary<string, int>();
		for (var i = 0; i < categories.Count; i++)
		{
			var id = categories[i]._id;
			if (id != null) order[id] = i;
		}
		var products = await Product.getList(Product.F.In(p => p._id, ids));
		foreach (var product in products)
		{
			if (product._id == null) continue;
			//複数カテゴリ商品は 分類順先頭
			string? pick = null;
			foreach (var cat in product.categories)
			{
				var id = cat._categoryId;
				// For example, a product in categories at positions 3 and 1 gets the one at 1. A
				// product with no listed category stays out of the map and falls to Uncategorized.
				if (id != null && order.TryGetValue(id, out var pos) && (pick == null || pos < order[pick])) pick = id;
			}
			if (pick != null) map[product._id] = pick;
		}
		return map;
	}

	private static void addProductLines(Cell cell, int method, List<ProductRevenueLine> lines, Dictionary<string, string?> categoryOf)
	{
		var uncategorized = new GroupKey(BreakdownGroupKind.Uncategorized, null);
		var side = new GroupKey(BreakdownGroupKind.Side, null);
		// Every group added from these lines shares the earliest `firstAt`, which feeds the cell's
		// staff ordering.
		var at = lines.Min(i => i.firstAt);
		var byGroup = new Dictionary<GroupKey, long>();
		long diff = 0, ledgerOnly = 0;
		foreach (var item in lines)
		{
			// Lines without a product id go straight to Uncategorized at their ledger amount and
			// take no part in the rounding difference.
			if (item._productId == null) { ledgerOnly += item.ledgerAmount; continue; }
			// Side takes precedence; otherwise the mapped category, otherwise Uncategorized.
			var group = item.isSide ? side : categoryOf.TryGetValue(item._productId, out var cat)
				? new GroupKey(BreakdownGroupKind.Category, cat)
				: uncategorized;
			byGroup[group] = byGroup.GetValueOrDefault(group) + item.lineAmount;
			diff += item.ledgerAmount - item.lineAmount;
		}
		//手動小計等で 明細合計と不一致の端数は最大列へ寄せて 時間日計と一致させる
		if (diff != 0 && byGroup.Count > 0)
		{
			// Example: with groups {A: 500, B: -800} and a diff of 3, B has the largest absolute
			// value and becomes -797.
			var top = byGroup.MaxBy(i => Math.Abs(i.Value)).Key;
			byGroup[top] += diff;
		}
		foreach (var (group, amount) in byGroup) cell.add(group, method, amount, at);
		if (ledgerOnly != 0) cell.add(uncategorized, method, ledgerOnly, at);
	}

	//列: PC / 大カテゴリ(分類順) / サイド / 未分類 の順
	private static List<BreakdownGroup> buildGroups(IEnumerable<Cell> cells, List<ProductCategory> categories)
	{
		// Only decides whether Uncategorized gets a column; PC, every category and Side are always
		// included even when empty.
		var present = cells.SelectMany(i => i.amounts.Keys).Select(i => i.group).ToHashSet();
		var groups = new List<BreakdownGroup> { new() { kind = BreakdownGroupKind.Pc } };
		foreach (var category in categories)
		{
			groups.Add(new BreakdownGroup
			{
				kind = BreakdownGroupKind.Category,
				_categoryId = category._id,
				categoryName = category.name,
			});
		}
		groups.Add(new BreakdownGroup { kind = BreakdownGroupKind.Side });
		if (present.Contains(new GroupKey(BreakdownGroupKind.Uncategorized, null)))
		{
			groups.Add(new BreakdownGroup { kind = BreakdownGroupKind.Uncategorized });
		}
		return groups;
	}

	private static RevenueBreakdownResult assemble(
		RevenueBreakdownQuery query,
		IReadOnlyList<string> staffOrder,
		List<int> methods,
		List<BreakdownGroup> groups,
		Dictionary<(DateTime date, string? staff), Cell> cells
	)
	{
		var groupIndex = new Dictionary<GroupKey, int>();
		for (var i = 0; i < groups.Count; i++)
		{
			// Keys are built the same way as the cells' `GroupKey`s, so each stored amount finds
			// its column.
			groupIndex[new GroupKey(groups[i].kind, groups[i]._categoryId)] = i;
		}

		// With a counter account in the query, the row list starts from that single id instead of
		// `staffOrder`.
		var single = !string.IsNullOrEmpty(query._counterAccountId);
		var staffIds = buildStaffList(single ? new[] { query._counterAccountId! } : staffOrder, cells);

		BreakdownAmounts amounts() => new(groups.Count, methods.Count);
		BreakdownAmounts toAmounts(Cell? cell)
		{
			var result = amounts();
			if (cell == null) return result;
			foreach (var ((group, method), amount) in cell.amounts)
			{
				result.add(groupIndex[group], methods.IndexOf(method), amount);
			}
			return result;
		}

		var staffTotals = staffIds.Select(i => new BreakdownStaffRow { _counterAccountId = i, amounts = amounts() }).ToList();
		var days = new List<BreakdownDay>();
		// Walks every calendar day from `from.Date` to `to.Date` inclusive. For example, a range
		// from the 1st at 10:00 to the 3rd yields three days, and days with no data still get zero
		// rows.
		for (var day = query.from.Date; day <= query.to.Date; day = day.AddDays(1))
		{
			var sum = amounts();
			var rows = new List<BreakdownStaffRow>(staffIds.Count);
			for (var i = 0; i < staffIds.Count; i++)
			{
				// A missing cell gives all-zero amounts, so each staff member appears on every
				// day.
				var rowAmounts = toAmounts(cells.GetValueOrDefault((day, staffIds[i])));
				rows.Add(new BreakdownStaffRow { _counterAccountId = staffIds[i], amounts = rowAmounts });
				staffTotals[i].amounts.addAll(rowAmounts);
				sum.addAll(rowAmounts);
			}
			days.Add(new BreakdownDay { date = day, staffRows = rows, sum = sum });
		}

		// The grand total is the sum of the daily sums, so cells dated outside the range aren't
		// counted.
		return new RevenueBreakdownResult
		{
			isSingleStaff = single,
			methods = methods,
			groups = groups,
			days = days,
			staffTotals = staffTotals,
			grand = days.Aggregate(amounts(), (acc, day) => { acc.addAll(day.sum); return acc; }),
		};
	}

	private static List<string> buildStaffList(IEnumerable<string> listed, Dictionary<(DateTime date, string? staff), Cell> cells)
	{
		// `Distinct` keeps the first occurrence, so the supplied order survives duplicates.
		var list = listed.Distinct().Select(i => i).ToList();
		var seen = list.ToHashSet();
		// Staff found only in the data follow the listed ones: non-null ids ordered by their
		// earliest `firstAt`, then the null staff key last.
		var extra = cells.Where(i => !seen.Contains(i.Key.staff!)).GroupBy(i => i.Key.staff)
			.OrderBy(i => i.Key == null)
			.ThenBy(i => i.Min(j => j.Value.firstAt))
			.Select(i => i.Key!);
		list.AddRange(extra);
		return list;
	}

	/// <summary>
	/// Gets or creates the cell, so callers can add to it directly.
	/// </summary>
	private static Cell cellAt(Dictionary<(DateTime date, string? staff), Cell> cells, DateTime date, string? staff)
	{
		if (!cells.TryGetValue((date, staff), out var cell))
		{
			cells[(date, staff)] = cell = new Cell();
		}
		return cell;
	}
}
