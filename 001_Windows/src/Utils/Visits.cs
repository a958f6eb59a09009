/*
 * Builds visit statistics for members whose sessions started within a range of local calendar
 * days, either for all accounts or for one. Closed sessions are grouped in the database by account
 * and local day, and live sessions are then added with minutes billed up to now. Ledger cash-flow
 * totals per account supply the spending figure. These three queries run concurrently, and one
 * more query looks for sessions before the range, but only when there are visitors, so that
 * revisitors can be counted.
 */
using BelvoVex.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Utils;

public static class Visits {

	/// <summary>
	/// Both dates are whole days and both are included: the range runs from local midnight of
	/// from's date up to, but not including, local midnight after to's date, so from equal to to
	/// covers exactly one day.
	/// </summary>
	public static async Task<VisitTotals> getAsync(DateTime from, DateTime to, string? _accountId = null) {
		DateTime fromUtc = from.Date.ToUniversalTime();
		DateTime toUtc = to.Date.AddDays(1).ToUniversalTime();
		FilterDefinition<Session> range = Session.F.Ne(i => i._accountId, null)
			& Session.F.Gte(i => i.startedAtUtc, fromUtc)
			& Session.F.Lt(i => i.startedAtUtc, toUtc);
		if (!string.IsNullOrEmpty(_accountId))
			range &= Session.F.Eq(i => i._accountId, _accountId);

		Task<Dictionary<string, MemberVisit>> closedTask = getClosedAsync(range);
		Task<List<Session>> liveTask = Session.getList(range & Session.F.Ne(i => i.state, (int)Lanrenor.SessionState.Closed));
		Task<Dictionary<string, long>> revenueTask = getRevenueByMemberAsync(from, to, _accountId);
		await Task.WhenAll(closedTask, liveTask, revenueTask);

		Dictionary<string, MemberVisit> members = closedTask.Result;
		addLive(members, liveTask.Result);
		Dictionary<string, long> revenue = revenueTask.Result;

		List<MemberVisit> list = [.. members.Values];
		int visitors = list.Count;
		// A member counts as a revisitor with two or more sessions in the range, or with any
		// session before it. Averages are per member, using per-day values: 90 minutes over 3 days
		// gives 30. Revenue below zero counts as 0.
		HashSet<string> earlier = visitors > 0 ? await getEarlierVisitorsAsync(members.Keys, fromUtc) : [];
		return new VisitTotals {
			visitors = visitors,
			visits = list.Sum(i => i.sessions),
			revisitors = members.Count(pair
				=> pair.Value.sessions >= 2 || earlier.Contains(pair.Key)),
			visitDays = list.Sum(i => i.days.Count),
			avgDailyMinutes = visitors == 0 ? 0 : list.Average(i => (double)i.minutes / i.days.Count),
			avgDailyAmount = visitors == 0 ? 0 : members.Average(pair
				=> (double)Math.Max(0, revenue.GetValueOrDefault(pair.Key)) / pair.Value.days.Count),
		};
	}

	/// <summary>
	/// The first group yields one row per account and local day, and the second folds those rows
	/// per account. Each day pushed is therefore distinct, while n and m add up all sessions and
	/// minutes.
	/// </summary>
	private static async Task<Dictionary<string, MemberVisit>> getClosedAsync(FilterDefinition<Session> range) {
		FilterDefinition<Session> closed = range & Session.F.Eq(i => i.state, (int)Lanrenor.SessionState.Closed);
		BsonDocument group = new BsonDocument {
			{"_id", new BsonDocument { { "a", "$_accountId" },
				{ "d", Ledger.buildLocalDay("$startedAtUtc") } } },
			{"n", new BsonDocument("$sum", 1) },
			{"m", new BsonDocument("$sum", "$billedMinutes") },
		};
		BsonDocument project = new BsonDocument {
			{ "_id", "$_id.a" },
			{"n", new BsonDocument("$sum", "$n") },
			{"m", new BsonDocument("$sum", "$m") },
			{"days", new BsonDocument("$push", "$_id.d") },
		};
		List<BsonDocument> result = await Session.C
			.Aggregate().Match(closed).Group(group).Group(project).ToListAsync();
		Dictionary<string, MemberVisit> map = new(result.Count);
		foreach (BsonDocument item in result) {
			MemberVisit visit = new() {
				sessions = item["n"].ToInt32(),
				minutes = item["m"].ToInt64(),
			};
			foreach (BsonValue day in item["days"].AsBsonArray)
				visit.days.Add(Ledger.parseLocalDay(day));
			map[item["_id"].ToString()!] = visit;
		}
		return map;
	}

	/// <summary>
	/// Live sessions reuse the member's day set, so a day that already has a closed session isn't
	/// counted twice. Their minutes are billed as of one shared now taken at the start.
	/// </summary>
	private static void addLive(Dictionary<string, MemberVisit> members, List<Session> live) {
		long nowMs = Lanrenor.Billing.nowMs();
		foreach (Session session in live) {
			if (string.IsNullOrEmpty(session._accountId))
				continue;
			if (!members.TryGetValue(session._accountId, out MemberVisit? visit))
				members[session._accountId] = visit = new MemberVisit();
			visit.sessions++;
			visit.minutes += session.getBilledMinutesAt(session.getBillingNowMs(nowMs));
			visit.days.Add(session.startedAtUtc.ToLocalTime().Date);
		}
	}

	/// <summary>
	/// Grouping by account only returns each account that has any session before the range, once.
	/// </summary>
	private static async Task<HashSet<string>> getEarlierVisitorsAsync(
		IEnumerable<string> visitorIds, DateTime fromUtc) {
		FilterDefinition<Session> filter = Session.F.In(i => i._accountId, visitorIds)
			& Session.F.Lt(i => i.startedAtUtc, fromUtc);
		List<BsonDocument> result = await Session.C.Aggregate()
			.Match(filter)
			.Group(new BsonDocument("_id", "$_accountId"))
			.ToListAsync();
		return result.Select(i => i["_id"].ToString()!).ToHashSet();
	}

	/// <summary>
	/// A member's amount is the sum of amount, mainDelta and bonusDelta over cash-flow entries with
	/// real payment methods. It gets the caller's from and to unchanged, not the UTC bounds.
	/// </summary>
	private static async Task<Dictionary<string, long>> getRevenueByMemberAsync(
		DateTime from, DateTime to, string? _accountId) {
		FilterDefinition<Ledger> filter = Ledger.buildFilter(
			string.IsNullOrEmpty(_accountId) ? null : [_accountId], from, to, Ledger.cashFlowTypes)
			& Ledger.F.In(i => i.method, Lanrenor.PayMethods.realMethods)
			& Ledger.F.Ne(i => i._accountId, null);
		BsonDocument group = new BsonDocument {
			{ "_id", "$_accountId" },
			{ "mainDelta", new BsonDocument("$sum", "$mainDelta") },
			{ "bonusDelta", new BsonDocument("$sum", "$bonusDelta") },
			{ "amount", new BsonDocument("$sum", "$amount") },
		};
		List<BsonDocument> result = await Ledger.C.Aggregate()
			.Match(filter).Group(group).ToListAsync();
		Dictionary<string, long> map = new(result.Count);
		foreach (BsonDocument item in result)
			map[item["_id"].ToString()!] = item["amount"].ToInt64()
				+ item["mainDelta"].ToInt64() + item["bonusDelta"].ToInt64();
		return map;
	}

	/// <summary>
	/// Per-member accumulator. The days field is a set, so repeated days from closed and live
	/// sessions collapse.
	/// </summary>
	private class MemberVisit {
		public int sessions;
		public long minutes;
		public readonly HashSet<DateTime> days = [];
	}
}
