/*
 * Coordinates team reservations, where several PC seats each carry a reservation with the same
 * team id, name, atUtc and untilUtc. The read helpers scan every client from Prirafen.getClients
 * and match active team reservations by team id, ignoring case. Every write path runs under one
 * static semaphore, so writes never interleave: reserving or editing a team, recording or
 * canceling a member login, and starting teams. A reservation first validates seats and accounts,
 * then writes seat by seat and rolls back the written seats if one write fails. A member login
 * records an arrival on its seat, and tryStartLockedAsync starts the team's sessions once every
 * seat has arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrenor;
using BelvoVex.Models;
using MongoDB.Bson;
using norveRio;
namespace BelvoVex.Utils
{
    /// <summary>
    /// A team reservation. Places several seats so they act as one team account.
    /// Seats do not cache the team info. It is read from the seat's reservation(_teamId).
    /// Every team seat holds the same untilUtc and atUtc.
    /// </summary>
    public static class SeatTeam
    {
        /// <summary>
        /// Enforced only when creating a team; an edit must keep the exact current seat set
        /// instead.
        /// </summary>
        public const int minSeats = 2;
        /// <summary>
        /// Longer team names are cut to this many characters rather than rejected.
        /// </summary>
        public const int maxNameLength = 20;

        /// <summary>
        /// A single permit, so the public async writers run one at a time. SemaphoreSlim is not
        /// reentrant, so code already holding it calls the *Locked helpers directly; calling
        /// tryStartAsync from arriveAsync would block forever.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>All of the team's seats. (not expired, in number order)</summary>
        public static List<ClientLocal> getSeats(string teamId, DateTime nowUtc)
        {
            // An empty id returns no seats instead of matching reservations whose team id is
            // empty.
            if (string.IsNullOrEmpty(teamId)) return new List<ClientLocal>();

            return Prirafen.getClients()
                .Where(i =>
                {
                    // Callers pass one shared nowUtc, so every seat is judged at the same instant.
                    SeatReservation r = i.getActiveReservation(nowUtc);
                    return r != null && r.isTeam && string.Equals(r._teamId, teamId, StringComparison.OrdinalIgnoreCase);
                })
                .OrderBy(i => i.number)
                .ToList();
        }

        /// <summary>Seat count and arrival count per team. (not expired, team -> (total seats, arrived))</summary>
        public static Dictionary<string, (int total, int arrived)> countAll(DateTime nowUtc)
        {
            // Keys ignore case to match the OrdinalIgnoreCase team id comparisons used everywhere
            // else in this class.
            Dictionary<string, (int, int)> result = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);

            foreach (ClientLocal i in Prirafen.getClients())
            {
                SeatReservation r = i.getActiveReservation(nowUtc);
                if (r == null || !r.isTeam) continue;

                // When the team is not yet a key, c stays (0, 0). For example, three seats of a
                // team with two arrived end as (3, 2).
                result.TryGetValue(r._teamId, out (int total, int arrived) c);
                result[r._teamId] = (c.total + 1, c.arrived + (r.isArrived ? 1 : 0));
            }

            return result;
        }

        /// <summary>Client view of a team seat. (not a team seat -> null)</summary>
        public static View getView(ClientLocal client, DateTime nowUtc)
        {
            SeatReservation r = client.getActiveReservation(nowUtc);
            if (r == null || !r.isTeam) return null;

            // Counts the same way as countAll, but only for the team of the given client.
            int total = 0, arrived = 0;

            foreach (ClientLocal i in Prirafen.getClients())
            {
                SeatReservation t = i.getActiveReservation(nowUtc);
                if (t == null || !t.isTeam || !string.Equals(t._teamId, r._teamId, StringComparison.OrdinalIgnoreCase)) continue;

                total++;
                if (t.isArrived) arrived++;
            }

            return new View
            {
                teamId = r._teamId,
                name = r.teamName ?? "",
                total = total,
                arrived = arrived,
                isAssigned = !string.IsNullOrEmpty(r._accountId),
                assignedLoginId = r.loginId,
                assignedDisplayName = r.displayName,
                isArrived = r.isArrived,
                arrivedLoginId = r.arrivedLoginId,
                arrivedDisplayName = r.arrivedDisplayName,
                untilUtc = r.untilUtc
            };
        }

        /// <summary>
        /// Team seat that the account is assigned to or has logged in on. (none -> null)
        /// exceptClientId is skipped.
        /// </summary>
        public static ClientLocal findSeatOf(string accountId, DateTime nowUtc, string exceptClientId)
        {
            // A seat matches when the account is either assigned to it or has arrived on it.
            // arriveAsync passes the seat being logged into as exceptClientId so that seat does
            // not count against itself.
            if (string.IsNullOrEmpty(accountId)) return null;

            return Prirafen.getClients().FirstOrDefault(i =>
            {
                if (string.Equals(i._id, exceptClientId, StringComparison.OrdinalIgnoreCase)) return false;

                SeatReservation r = i.getActiveReservation(nowUtc);
                return r != null && r.isTeam && (string.Equals(r._accountId, accountId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r._arrivedAccountId, accountId, StringComparison.OrdinalIgnoreCase));
            });
        }

        /// <summary>
        /// Reserves team seats.
        /// teamId is empty to create, otherwise the team is edited. A seat without an account is filled by the member who logs in.
        /// Each account may be assigned to one seat only.
        /// </summary>
        public static async Task<(ReserveResult result, string seatLabel, string loginId)> reserveAsync(string teamId, IReadOnlyList<SeatInput> inputs, string name, int minutes)
        {
            // Returns before taking the lock, so nothing is written while the database is not
            // ready.
            if (!Global.isDbReady) return (ReserveResult.DbError, "", "");

            await _lock.WaitAsync();
            try
            {
                // Any exception from the locked work is logged and reported as DbError. The
                // finally block always releases the permit.
                return await reserveLockedAsync(teamId, inputs, name, minutes);
            }
            catch (Exception e)
            {
                wLogger.log(e, $"[SeatTeam] Failed to reserve seats for a team. (team={teamId})");
                return (ReserveResult.DbError, "", "");
            }
            finally
            {
                _lock.Release();
            }
        }

        private static async Task<(ReserveResult, string, string)> reserveLockedAsync(string teamId, IReadOnlyList<SeatInput> inputs, string name, int minutes)
        {
            // One timestamp serves every check in this call and becomes the basis of atUtc.
            DateTime now = DateTime.UtcNow;
            bool isEdit = !string.IsNullOrEmpty(teamId);

            List<(ClientLocal client, string accountId)> seats = new List<(ClientLocal client, string accountId)>();

            foreach (SeatInput input in inputs)
            {
                ClientLocal client = Prirafen.getClient(input.clientId);
                // In edit mode a missing seat means the team no longer matches what the client
                // showed, so TeamChanged is returned; when creating, the seat is simply
                // unavailable.
                if (client == null || string.IsNullOrEmpty(client._id)) return (isEdit ? ReserveResult.TeamChanged : ReserveResult.SeatUnavailable, "", "");
                // A repeated clientId is dropped, and the first input keeps its accountId.
                if (seats.Any(i => string.Equals(i.client._id, client._id, StringComparison.OrdinalIgnoreCase))) continue;

                // An empty accountId becomes null, which marks an open slot filled by whoever logs
                // in.
                seats.Add((client, string.IsNullOrEmpty(input.accountId) ? null : input.accountId));
            }

            if (isEdit)
            {
                List<ClientLocal> current = getSeats(teamId, now);
                // Because seats are deduplicated, equal counts plus every input seat being current
                // means the same set. For example, current {1,2,3} with input {1,2} fails on
                // count, so edits cannot add or remove seats.
                if (current.Count == 0 || current.Count != seats.Count || seats.Any(s => !current.Any(c => string.Equals(c._id, s.client._id, StringComparison.OrdinalIgnoreCase)))) return (ReserveResult.TeamChanged, "", "");
            }
            else
            {
                // Counted after deduplication, so two inputs naming the same seat count as one.
                if (seats.Count < minSeats) return (ReserveResult.TooFewSeats, "", "");

                foreach ((ClientLocal client, _) in seats)
                {
                    // A seat with a cached session or any seat block refuses the whole team, and
                    // its label is returned for the message.
                    if (SessionCache.getByClientId(client._id) != null || client.getSeatBlock() != SeatBlock.None) return (ReserveResult.SeatUnavailable, label(client), "");
                }
            }

            List<string> assignedIds = seats.Where(i => i.accountId != null).Select(i => i.accountId).ToList();

            // Grouping ignores case. If seats A and B both hold "acc1", the group has two entries
            // and Skip(1) reports B.
            IGrouping<string, (ClientLocal client, string accountId)> dup = seats.Where(i => i.accountId != null).GroupBy(i => i.accountId, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (dup != null) return (ReserveResult.MemberDuplicate, label(dup.Skip(1).First().client), "");

            Dictionary<string, ClientAccount> accounts = new Dictionary<string, ClientAccount>(StringComparer.OrdinalIgnoreCase);

            if (assignedIds.Count > 0)
            {
                // Loaded in one batch. Accounts with an empty id or a set deletedDate are left
                // out, so they fail below as MemberNotFound.
                foreach (ClientAccount i in await ClientAccount.getListByIds(assignedIds))
                {
                    if (!string.IsNullOrEmpty(i._id) && i.deletedDate == DateTime.MinValue) accounts[i._id] = i;
                }
            }

            foreach ((ClientLocal client, string accountId) in seats)
            {
                if (accountId == null) continue;

                if (!accounts.TryGetValue(accountId, out ClientAccount account)) return (ReserveResult.MemberNotFound, label(client), "");

                // The login id is returned with member errors so the client can name the member.
                string id = SeatReservation.toLoginId(account);

                Session session = SessionCache.getByAccountId(accountId);
                // A member with a live session is rejected, and the error carries the label of the
                // seat where that session runs.
                if (session != null) return (ReserveResult.MemberInUse, session.getSeatLabel(), id);

                // An account already reserved on some seat through SeatReserve cannot join a team.
                ClientLocal reservedClient = Prirafen.getClients().FirstOrDefault(i => SeatReserve.isReservedFor(i, accountId, now));
                if (reservedClient != null) return (ReserveResult.MemberTaken, label(reservedClient), id);

                // Reusing an account already on a team seat is allowed only when editing that same
                // team, and only if the member has not arrived on a different seat. For example,
                // moving an arrived member from seat 2 to seat 3 finds seat 2 as arrivedClient and
                // returns MemberTaken.
                ClientLocal usedClient = findSeatOf(accountId, now, null);
                if (usedClient != null)
                {
                    bool sameTeam = isEdit && string.Equals(usedClient.reservation?._teamId, teamId, StringComparison.OrdinalIgnoreCase);

                    // Skips the target seat, so an arrival already on the seat being assigned does
                    // not block it.
                    ClientLocal arrivedClient = Prirafen.getClients().FirstOrDefault(i => !string.Equals(i._id, client._id, StringComparison.OrdinalIgnoreCase) && i.getActiveReservation(now) is SeatReservation r && r.isTeam && string.Equals(r._arrivedAccountId, accountId, StringComparison.OrdinalIgnoreCase));

                    if (!sameTeam) return (ReserveResult.MemberTaken, label(usedClient), id);
                    if (arrivedClient != null) return (ReserveResult.MemberTaken, label(arrivedClient), id);
                }
            }

            // For example, 0 becomes 5 and 2000 becomes 1440.
            minutes = Math.Clamp(minutes, 5, 1440);
            // A blank name is stored as null; a name over maxNameLength is cut, not rejected.
            name = name?.Trim();
            if (string.IsNullOrEmpty(name)) name = null;
            else if (name.Length > maxNameLength) name = name.Substring(0, maxNameLength);

            // Drops sub-millisecond ticks. For example, 12345678 ticks becomes 12340000. Every
            // seat gets this same atUtc, which later conditional writes and rollback use to
            // identify the reservation.
            DateTime atUtc = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
            // An edit keeps its team id; a new team gets a fresh ObjectId string.
            string newTeamId = isEdit ? teamId : ObjectId.GenerateNewId().ToString();

            // Holds each written seat with its prior reservation and the atUtc written, so
            // rollback restores only what this call changed.
            List<(ClientLocal client, SeatReservation previous, DateTime atUtc)> written = new List<(ClientLocal, SeatReservation, DateTime)>();

            try
            {
                foreach ((ClientLocal client, string accountId) in seats)
                {
                    SeatReservation previous = client.reservation;
                    // An arrival survives an edit only if the seat stays open or is assigned to
                    // the member who arrived. If X arrived on an open seat, assigning X keeps the
                    // arrival and assigning Y drops it.
                    bool keepArrival = isEdit && previous?.isArrived == true && (accountId == null || string.Equals(accountId, previous._arrivedAccountId, StringComparison.OrdinalIgnoreCase));

                    SeatReservation next = new SeatReservation
                    {
                        _accountId = accountId,
                        _teamId = newTeamId,
                        teamName = name,
                        untilUtc = atUtc.AddMinutes(minutes),
                        minutes = minutes,
                        atUtc = atUtc,
                        _staffId = Global.currentAccount?._id,
                        _arrivedAccountId = keepArrival ? previous._arrivedAccountId : null,
                        arrivedAtUtc = keepArrival ? previous.arrivedAtUtc : null
                    };

                    // The account is always in accounts here, because the check loop returned
                    // MemberNotFound for any assigned id it lacked.
                    if (accountId != null) next.apply(accounts[accountId]);
                    if (keepArrival)
                    {
                        next.arrivedLoginId = previous.arrivedLoginId;
                        next.arrivedDisplayName = previous.arrivedDisplayName;
                    }

                    if (isEdit)
                    {
                        // The write succeeds only while the seat still holds the previous atUtc. A
                        // missing or changed reservation undoes the seats already written and
                        // reports TeamChanged.
                        if (previous == null || !await ClientLocal.replaceReservationIf(client, previous.atUtc, next))
                        {
                            await rollbackAsync(written);
                            return (ReserveResult.TeamChanged, "", "");
                        }
                    }
                    else
                    {
                        // Creation writes unconditionally, since the seats were checked as free
                        // above.
                        await ClientLocal.setReservation(client, next);
                    }

                    // Recorded only after a successful write, so a failure never rolls back a seat
                    // this call did not touch.
                    written.Add((client, previous, atUtc));
                }
            }
            catch (Exception e)
            {
                // Any exception mid-loop undoes the written seats before returning DbError.
                wLogger.log(e, $"[SeatTeam] Failed to write a team reservation. Rolling back. (team={newTeamId}, written={written.Count})");
                await rollbackAsync(written);
                return (ReserveResult.DbError, "", "");
            }

            if (!isEdit)
            {
                // Runs only for new teams, once per seat, after all writes succeed.
                foreach ((ClientLocal client, _) in seats) await SeatReserve.transitEmptyAsync(client);
            }

            string seatsLabel = string.Join(", ", seats.Select(i => label(i.client)));

            // The log records the team name, the clamped minutes and the deduplicated seat count.
            SystemLog.write(SystemLogAction.SeatTeamReserve, seatsLabel, new Dictionary<string, string>
            {
                ["team"] = name ?? ""
            }, new Dictionary<string, long>
            {
                ["minutes"] = minutes,
                ["seats"] = seats.Count
            });

            wLogger.log($"[SeatTeam] {(isEdit ? "Changed" : "Reserved")} a team. (team={newTeamId}, seats={seatsLabel}, " + $"assigned={assignedIds.Count}, minutes={minutes}, staff={Global.currentAccount?._id})");

            return (ReserveResult.Ok, "", "");
        }

        /// <summary>Restores the original reservation for seats already written when a step fails.</summary>
        private static async Task rollbackAsync(List<(ClientLocal client, SeatReservation previous, DateTime atUtc)> written)
        {
            // Each restore is conditional on the atUtc this call wrote. A seat with no prior
            // reservation is cleared, and any other seat gets its previous reservation back. A
            // failing seat is logged and the rest are still restored.
            foreach ((ClientLocal client, SeatReservation previous, DateTime atUtc) in written)
            {
                try
                {
                    if (previous == null)
                    {
                        await ClientLocal.clearReservationIf(client, atUtc);
                    }
                    else
                    {
                        await ClientLocal.replaceReservationIf(client, atUtc, previous);
                    }
                }
                catch (Exception e)
                {
                    wLogger.log(e, $"[SeatTeam] Failed to roll back a seat. (seat={client.number})");
                }
            }
        }

        /// <summary>
        /// Team login taken from a PC seat. (not a team seat -> null)
        /// The account is checked before the login is recorded.
        /// The team is started together only when every seat has logged in.
        /// </summary>
        public static async Task<SessionStartResult?> arriveAsync(ClientLocal client, string accountId)
        {
            // Returns null for a seat without a team reservation, so the caller can take its
            // non-team login path.
            if (!Global.isDbReady) return SessionStartResult.DbError;

            await _lock.WaitAsync();
            try
            {
                DateTime now = DateTime.UtcNow;
                SeatReservation r = client.getActiveReservation(now);
                if (r == null || !r.isTeam) return null;

                string seat = label(client);

                // An assigned seat accepts only its own member; an open seat accepts any account.
                if (r._accountId != null && !string.Equals(r._accountId, accountId, StringComparison.OrdinalIgnoreCase))
                {
                    wLogger.log($"[SeatTeam] Rejected a login on a team seat assigned to another member. (seat={seat}, team={r._teamId})");
                    return SessionStartResult.NotYourSeat;
                }

                // A member assigned to or arrived on another team seat cannot log in here.
                ClientLocal usedClient = findSeatOf(accountId, now, client._id);
                if (usedClient != null)
                {
                    wLogger.log($"[SeatTeam] Rejected a login. The member belongs to another team seat. (seat={seat}, other={label(usedClient)})");
                    return SessionStartResult.NotReserved;
                }

                // The normal start check runs before anything is recorded, so a rejected login
                // changes no state.
                SessionStartResult result = await SessionService.checkStartAsync(client._id, accountId);
                if (result != SessionStartResult.Ok)
                {
                    wLogger.log($"[SeatTeam] Rejected a login. The member cannot start now. (seat={seat}, result={result})");
                    return result;
                }

                ClientAccount account = await ClientAccount.getById(accountId);
                if (account == null) return SessionStartResult.DbError;

                // Kept only so the log can show which arrival this login replaced.
                string previous = r.arrivedLoginId;

                // The arrival is written only while the reservation still has this atUtc; if it
                // does not, the seat is treated as no longer a team seat. The in-memory
                // reservation is updated only after the write succeeds.
                if (!await ClientLocal.setArrival(client, r.atUtc, accountId, now)) return null;
                r.applyArrived(account);

                string replaced = previous.Length > 0 && previous != r.arrivedLoginId ? $", replaced={previous}" : "";
                wLogger.log($"[SeatTeam] A member logged in on a team seat. (seat={seat}, team={r._teamId}, loginId={r.arrivedLoginId}{replaced})");

                // Passing this seat as current makes the result describe this login, whether the
                // team waits, starts, or this seat fails.
                SessionStartResult started = await tryStartLockedAsync(r._teamId, client);
                return started;
            }
            catch (Exception e)
            {
                wLogger.log(e, $"[SeatTeam] Failed to take a team login. (seat={client.number})");
                return SessionStartResult.DbError;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>Cancels a team login before the session starts.</summary>
        public static async Task<ClientTeamCancelResult> cancelArrivalAsync(ClientLocal client)
        {
            // A null client is answered before the database check and without taking the lock.
            if (client == null) return ClientTeamCancelResult.NotTeam;
            if (!Global.isDbReady) return ClientTeamCancelResult.DbError;

            await _lock.WaitAsync();
            try
            {
                DateTime now = DateTime.UtcNow;
                SeatReservation r = client.getActiveReservation(now);
                if (r == null || !r.isTeam) return ClientTeamCancelResult.NotTeam;
                // Canceling with no arrival is treated as success, so a repeated cancel is
                // harmless.
                if (!r.isArrived) return ClientTeamCancelResult.Ok;

                // Captured before clearing so the log can still name the member.
                string who = r.arrivedLoginId;

                // A failed conditional write means the reservation changed, which is reported as
                // NotTeam.
                if (!await ClientLocal.setArrival(client, r.atUtc, null, now)) return ClientTeamCancelResult.NotTeam;

                wLogger.log($"[SeatTeam] A member canceled a team login. (seat={label(client)}, team={r._teamId}, loginId={who})");
                return ClientTeamCancelResult.Ok;
            }
            catch (Exception e)
            {
                wLogger.log(e, $"[SeatTeam] Failed to cancel a team login. (seat={client.number})");
                return ClientTeamCancelResult.DbError;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Starts teams whose seats have all logged in. Keeps a team waiting if any one is missing.
        /// Every seat must be online and able to start; a seat that is not has its login cleared.
        /// </summary>
        public static async Task tryStartAsync(IEnumerable<string> teamIds)
        {
            if (!Global.isDbReady) return;

            await _lock.WaitAsync();
            try
            {
                // Each team is tried once, ignoring case. One team's failure is logged and the
                // other teams are still tried.
                foreach (string teamId in teamIds.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        await tryStartLockedAsync(teamId, null);
                    }
                    catch (Exception e)
                    {
                        wLogger.log(e, $"[SeatTeam] Failed to start a team. (team={teamId})");
                    }
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>current = team seat currently accessing from the client. (the result of starting that seat)</summary>
        private static async Task<SessionStartResult> tryStartLockedAsync(string teamId, ClientLocal current)
        {
            DateTime now = DateTime.UtcNow;
            List<ClientLocal> seats = getSeats(teamId, now);

            // A current seat outside this team is ignored, so the method behaves as a background
            // start.
            if (current != null && !seats.Contains(current)) current = null;

            // The team keeps waiting while it has no seats or any seat has not arrived.
            if (seats.Count == 0 || seats.Any(i => !i.reservation.isArrived)) return SessionStartResult.TeamWaiting;

            // A monotonic millisecond timer is used to judge whether each seat is online.
            long nowMs = wCommon.getTimerMsLong();

            foreach (ClientLocal seat in seats)
            {
                // The current seat skips the online check because it is the one logging in now.
                // Only the first offline seat is cleared per call, and the team waits.
                if (seat != current && !ClientLive.get(seat._id).isBillingOnline(nowMs))
                {
                    wLogger.log($"[SeatTeam] A logged-in team seat is offline. Clearing its login. (seat={label(seat)}, team={teamId})");
                    await clearArrivalAsync(seat);
                    return SessionStartResult.TeamWaiting;
                }
            }

            foreach (ClientLocal seat in seats)
            {
                // Runs only after every seat passed the online check. The first seat that cannot
                // start loses its arrival; the current seat's own reason is returned, and any
                // other seat makes the team wait.
                SessionStartResult check = await SessionService.checkStartAsync(seat._id, seat.reservation._arrivedAccountId);
                if (check == SessionStartResult.Ok) continue;

                wLogger.log($"[SeatTeam] A team member cannot start now. Clearing the login. (seat={label(seat)}, team={teamId}, result={check})");
                await clearArrivalAsync(seat);
                return seat == current ? check : SessionStartResult.TeamWaiting;
            }

            // The current seat starts first. For example, seats 1, 2, 3 with current 2 give the
            // order 2, 1, 3.
            List<ClientLocal> order = current == null ? seats : seats.Where(i => i != current).Prepend(current).ToList();

            // Account and login ids are captured before starting, so the log still has them after
            // a failed seat's arrival is cleared.
            List<(ClientLocal client, string accountId, string loginId)> plan = order.Select(i => (i, i.reservation._arrivedAccountId, i.reservation.arrivedLoginId)).ToList();
            wLogger.log($"[SeatTeam] Starting a team together. (team={teamId}, seats={string.Join(", ", plan.Select(i => label(i.client)))})");

            int started = 0;

            foreach ((ClientLocal seat, string accountId, string loginId) in plan)
            {
                bool isCurrent = seat == current;

                (SessionStartResult result, _) = await SessionService.startAsync(seat._id, accountId, isCurrent);

                if (result == SessionStartResult.Ok)
                {
                    started++;
                    continue;
                }

                wLogger.log($"[SeatTeam] Failed to start a team seat. (seat={label(seat)}, team={teamId}, loginId={loginId}, result={result})");

                // A failed seat loses its arrival. If it is the current seat, its result returns
                // at once and later seats are not started; otherwise the loop continues and Ok is
                // still returned, with the started count logged.
                await clearArrivalAsync(seat);
                if (isCurrent) return result;
            }

            wLogger.log($"[SeatTeam] Started a team. (team={teamId}, started={started}/{plan.Count})");
            return SessionStartResult.Ok;
        }

        /// <summary>
        /// Clears a seat's arrival conditionally on its atUtc. Errors are logged, not thrown, so
        /// start loops keep going.
        /// </summary>
        private static async Task clearArrivalAsync(ClientLocal seat)
        {
            SeatReservation r = seat.reservation;
            if (r == null) return;

            try
            {
                await ClientLocal.setArrival(seat, r.atUtc, null, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                wLogger.log(e, $"[SeatTeam] Failed to clear a team login. (seat={seat.number})");
            }
        }

        /// <summary>
        /// Builds the seat text used in results, logs and the system log.
        /// </summary>
        private static string label(ClientLocal client)
        {
            return Session.buildSeatLabel(client.number, client.name);
        }

        /// <summary>
        /// One requested seat for reserveAsync; a clientId that Prirafen.getClient does not resolve
        /// fails the whole request.
        /// </summary>
        public sealed class SeatInput
        {
            /// <summary>Account of the team member seat. (null = account slot to fill at login)</summary>
            public string accountId;

            public string clientId = "";
        }

        /// <summary>
        /// Team state shown on one seat's client screen, built by getView.
        /// </summary>
        public sealed class View
        {
            public string teamId = "";
            public string name = "";
            public int total;
            public int arrived;
            public bool isAssigned;
            public string assignedLoginId = "";
            public string assignedDisplayName = "";
            public bool isArrived;
            public string arrivedLoginId = "";
            public string arrivedDisplayName = "";
            public DateTime untilUtc;
        }

        /// <summary>
        /// Outcome of reserveAsync. Member errors also return the seat label and the member's login
        /// id.
        /// </summary>
        public enum ReserveResult
        {
            Ok,
            TooFewSeats,
            SeatUnavailable,
            /// <summary>The team seats changed while editing. Changes cancel and the team must be checked again from the client.</summary>
            TeamChanged,
            MemberDuplicate,
            MemberNotFound,
            MemberInUse,
            MemberTaken,
            DbError
        }
    }
}
