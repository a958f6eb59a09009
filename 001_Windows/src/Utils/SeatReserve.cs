using BelvoVex.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Utils
{
    /// <summary>
    /// Issues, releases, and expires seat member reservations.
    /// </summary>
    public static class SeatReserve
    {
        #region Field

        /// <summary>
        /// Client IDs currently being released. Prevents duplicate release log entries
        /// if a background pass races an in-flight release or a start.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _releasing =
            new ConcurrentDictionary<string, byte>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Minimum reservation length in minutes.
        /// </summary>
        public const int minMinutes = 5;

        /// <summary>
        /// Maximum reservation length in minutes — about one day.
        /// </summary>
        public const int maxMinutes = 1440;

        /// <summary>
        /// Lenght of the default reservation minutes.
        /// </summary>
        public const int defaultMinutes = 30;

        #endregion

        #region Enum

        /// <summary>
        /// Result classification for reserveAsync.
        /// </summary>
        public enum ReserveResult
        {
            Ok = 0,
            /// <summary>
            /// The selected seat already has an active session.
            /// </summary>
            SeatInUse = 1,
            /// <summary>
            /// The selected seat is under maintenance and cannot be reserved.
            /// </summary>
            SeatMaintenance = 2,
            /// <summary>
            /// The member already has an active session on another seat.
            /// </summary>
            MemberInUse = 3,
            /// <summary>
            /// The member already holds a reservation on another seat.
            /// </summary>
            ReservedElsewhere = 4,
            /// <summary>
            /// No active member matches the entered login ID.
            /// </summary>
            MemberNotFound = 5,
            /// <summary>
            /// No seat matches the selected client ID.
            /// </summary>
            NotFound = 6,
            /// <summary>
            /// The database could not be reached.
            /// </summary>
            DbError = 7,
            /// <summary>
            /// The selected seat is reserved as a team seat.
            /// </summary>
            SeatInTeam = 8,
            /// <summary>
            /// The member belongs to a team that holds a seat.
            /// </summary>
            MemberInTeam = 9,
        }

        /// <summary>
        /// Reason a reservation was released — also used for the release log detail.
        /// </summary>
        public enum ReleaseReason
        {
            /// <summary>
            /// Cancelled by staff.
            /// </summary>
            Staff = 0,
            /// <summary>
            /// The reservation passed its end time.
            /// </summary>
            Expired = 1,
            /// <summary>
            /// The reserved member used the seat.
            /// </summary>
            Used = 2,
            /// <summary>
            /// The reserved member started a session at another seat.
            /// </summary>
            UsedElsewhere = 3,
            /// <summary>
            /// The reservation was moved to another seat.
            /// </summary>
            Moved = 4,
        }

        #endregion

        #region Method

        /// <summary>
        /// Reserves the seat for a member (visiting reservation).
        /// </summary>
        /// <param name="clientId">Target seat ID.</param>
        /// <param name="accountId">Target member account ID. The login ID is resolved from it.</param>
        /// <param name="minutes">Reservation length in minutes, clamped.</param>
        /// <param name="moveExisting">If the member already holds a seat reservation, move it instead of refusing.</param>
        public static async Task<(ReserveResult result, string heldSeatLabel)> reserveAsync(string clientId, string accountId,
                                                                    int minutes, bool moveExisting = false)
        {
            // The order of checks decides which result the caller sees. Seat checks come before
            // member checks, so an occupied seat reports SeatInUse even for an unknown member.
            if (!Global.isDbReady)
            {
                return (ReserveResult.DbError, "");
            }

            if (string.IsNullOrEmpty(accountId))
            {
                return (ReserveResult.MemberNotFound, "");
            }

            // An empty _id counts as NotFound, because later steps key the session cache,
            // reservation lookups and the release guard on it.
            var client = Prirafen.getClient(clientId);
            if (client == null || string.IsNullOrEmpty(client._id))
            {
                return (ReserveResult.NotFound, "");
            }

            // This runs before the maintenance check, so a maintenance seat that still has a
            // session reports SeatInUse.
            if (SessionCache.getByClientId(client._id) != null)
            {
                return (ReserveResult.SeatInUse, "");
            }

            if (client.getSeatBlock() == Lanrenor.SeatBlock.Maintenance)
            {
                return (ReserveResult.SeatMaintenance, "");
            }

            // A seat with someone already arrived belongs to that person — the next team
            // member must sign in there, not be reserved over the top.
            if (client.getActiveReservation(DateTime.UtcNow)?.isTeam ?? false)
            {
                return (ReserveResult.SeatInTeam, "");
            }

            // The in-memory session check runs before the account load to spare a DB round trip.
            // The returned label names the seat the member is using.
            var member = SessionCache.getByAccountId(accountId);
            if (member != null)
            {
                return (ReserveResult.MemberInUse, member.getSeatLabel());
            }

            ClientAccount account;
            try
            {
                // A thrown load maps to DbError. A missing or deleted account maps to
                // MemberNotFound below.
                account = await ClientAccount.getById(accountId);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[SeatReserve] Failed to load the member. (accountId=" + accountId + ")");
                return (ReserveResult.DbError, "");
            }

            // A deletedDate later than MinValue marks a deleted account. hydrateAsync applies the
            // same rule from the other side.
            if (account == null || string.IsNullOrEmpty(account._id) || account.deletedDate > DateTime.MinValue)
            {
                return (ReserveResult.MemberNotFound, "");
            }

            // Captured once, so the team lookup, findActive and atUtc all judge the same instant.
            var now = DateTime.UtcNow;

            // The team check comes before the personal one, so moveExisting never takes a member
            // out of a team seat.
            var heldTeam = SeatTeam.findSeatOf(accountId, now, null);
            if (heldTeam != null)
            {
                return (ReserveResult.MemberInTeam, Session.buildSeatLabel(heldTeam.number, heldTeam.name));
            }

            // A reservation on this same seat is excluded, so it never counts as held elsewhere.
            var held = findActive(accountId, now, client._id);
            if (held != null)
            {
                var heldLabel = Session.buildSeatLabel(held.number, held.name);
                if (!moveExisting)
                {
                    return (ReserveResult.ReservedElsewhere, heldLabel);
                }

                // The old reservation is released before anything is written for this seat. A
                // failed release returns DbError with the new seat untouched.
                if (!await releaseAsync(held, ReleaseReason.Moved))
                {
                    return (ReserveResult.DbError, "");
                }
            }

            // Example: 0 becomes 5, 2000 becomes 1440, and 30 is kept.
            minutes = Math.Clamp(minutes, minMinutes, maxMinutes);
            // DB는 Wall Clock 현재를 ms 정밀도로 캡처하므로 tick을 ms로 절사해 일관되게 보유한다.
            var atUtc = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
            // atUtc is the key that clearReservationIf compares in releaseAsync, so it must match
            // the stored value exactly. Example: ticks ending in …12,345 lose the remainder 2,345
            // and end in …10,000.
            var reservation = new SeatReservation
            {
                _accountId = account._id,
                untilUtc = atUtc.AddMinutes(minutes),
                minutes = minutes,
                atUtc = atUtc,
                _staffId = Global.currentAccount?._id,
            };
            // 보유한 최신 계정 데이터를 캡처해 로그인 ID 표시를 살아있게 유지한다.
            reservation.apply(account);

            try
            {
                await ClientLocal.setReservation(client, reservation);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[SeatReserve] Failed to reserve a seat. (seat={client.number}, accountId={accountId})");
                return (ReserveResult.DbError, "");
            }

            // Recomputes the empty seat's logged state now rather than waiting for the next pass.
            // It is skipped if a session exists.
            await transitEmptyAsync(client);

            var seatLabel = Session.buildSeatLabel(client.number, client.name);
            SystemLog.write(SystemLogAction.SeatMemberReserve, seatLabel,
                            new Dictionary<string, string> { ["member"] = reservation.loginId },
                            new Dictionary<string, long> { ["minutes"] = minutes }, _accountId: account._id);

            wLogger.log($"[SeatReserve] Reserved a seat for a member. (seat={seatLabel}, loginId={reservation.loginId}, " +
                        $"minutes={minutes}, staff={Global.currentAccount?._id})");

            return (ReserveResult.Ok, "");
        }

        /// <summary>
        /// True if the seat is currently reserved for the member — drives fill vs outline.
        /// </summary>
        public static bool isReservedFor(ClientLocal client, string accountId, DateTime nowUtc)
        {
            // Null or empty input never matches, so an empty account ID cannot match a reservation
            // whose _accountId is also empty.
            if (client == null || string.IsNullOrEmpty(accountId))
            {
                return false;
            }

            // Team reservations are excluded even when _accountId equals the member, because they
            // belong to the team and not to one member.
            var r = client.getActiveReservation(nowUtc);
            return r != null && !r.isTeam && string.Equals(r._accountId, accountId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The member's active reservation on any seat except the given one.
        /// Compares by member account ID.
        /// </summary>
        private static ClientLocal? findActive(string accountId, DateTime nowUtc, string exceptClientId)
        {
            // Only the first match is returned. reserveAsync refuses or moves an existing personal
            // reservation rather than adding a second.
            return Prirafen.getClients().FirstOrDefault(i => !string.Equals(i._id, exceptClientId, StringComparison.OrdinalIgnoreCase)
                                                      && isReservedFor(i, accountId, nowUtc));
        }

        /// <summary>
        /// Releases the seat reservation through compare-and-clear, then writes the release log.
        /// Idempotent: a vanished reservation returns true without a second log entry, and
        /// ClientLog.transitAsync suppresses the out-of-use entry when a session is active.
        /// </summary>
        public static async Task<bool> releaseAsync(ClientLocal client, ReleaseReason reason)
        {
            // Read once, so the compare-and-clear key and the log detail refer to the same
            // reservation even if client.reservation is replaced meanwhile.
            var reservation = client.reservation;
            if (reservation == null || string.IsNullOrEmpty(client._id))
            {
                // Nothing to release counts as success, so a move goes ahead.
                return true;
            }

            if (!Global.isDbReady)
            {
                // Unlike the empty case, this reports failure, and reserveAsync turns it into
                // DbError.
                return false;
            }

            // TryAdd guards both the compare-and-clear race and the log race.
            if (!_releasing.TryAdd(client._id, 0))
            {
                // A concurrent release of the same seat returns true without waiting for it to
                // finish. The key comparison ignores case, so IDs that differ only in case share
                // one guard.
                return true;
            }

            try
            {
                bool cleared;
                try
                {
                    // Clears only while the stored reservation still carries this atUtc, so a
                    // newer reservation written in between survives.
                    cleared = await ClientLocal.clearReservationIf(client, reservation.atUtc);
                }
                catch (Exception ex)
                {
                    wLogger.log(ex, $"[SeatReserve] Failed to release a member reservation. (seat={client.number}, reason={reason})");
                    // The finally block still removes the guard, so a later pass can retry this
                    // seat.
                    return false;
                }

                // The reservation already ended elsewhere — this release is a concluded no-op.
                if (!cleared)
                {
                    return true;
                }

                // Runs only when this call actually cleared the reservation.
                await transitEmptyAsync(client);

                var seatLabel = Session.buildSeatLabel(client.number, client.name);
                // The release log is written here only for Staff and Moved.
                if (reason == ReleaseReason.Staff || reason == ReleaseReason.Moved)
                {
                    writeReleaseLog(seatLabel, reservation);
                }

                // Team releases also record the team and the arrived login ID.
                var teamDetail = reservation.isTeam ? ", team=" + reservation._teamId + ", arrived=" + reservation.arrivedLoginId : "";
                wLogger.log($"[SeatReserve] Released a member reservation. (seat={seatLabel}, loginId={reservation.loginId}, " +
                            $"reason={reason}{teamDetail})");

                return true;
            }
            finally
            {
                // Removed on every exit, including early returns and exceptions. A leftover entry
                // would make every later release of this seat return true without acting.
                _releasing.TryRemove(client._id, out _);
            }
        }

        /// <summary>
        /// The release action log — seat reservation release, or seat team reservation release.
        /// Shared with the session layer so a reservation the session clears records the
        /// same history as one the background pass releases.
        /// </summary>
        public static void writeReleaseLog(string seatLabel, SeatReservation reservation)
        {
            // A team log carries the team name, using "" when it is null. A member log carries the
            // login ID and the account ID.
            if (reservation.isTeam)
            {
                SystemLog.write(SystemLogAction.SeatTeamReserveRelease, seatLabel,
                                new Dictionary<string, string> { ["team"] = reservation.teamName ?? "" });
            }
            else
            {
                SystemLog.write(SystemLogAction.SeatMemberReserveRelease, seatLabel,
                                new Dictionary<string, string> { ["member"] = reservation.loginId },
                                _accountId: reservation._accountId);
            }
        }

        /// <summary>
        /// Releases the client's reservation when its end time has passed. No-op otherwise.
        /// </summary>
        public static Task releaseIfExpiredAsync(ClientLocal client, DateTime nowUtc)
        {
            var reservation = client.reservation;
            // nowUtc equal to untilUtc counts as expired, the same boundary releaseExpiredAllAsync
            // uses.
            if (reservation == null || nowUtc < reservation.untilUtc)
            {
                return Task.CompletedTask;
            }

            return releaseAsync(client, ReleaseReason.Expired);
        }

        /// <summary>
        /// Releases every seat reservation that has passed its end time.
        /// </summary>
        public static async Task releaseExpiredAllAsync(DateTime nowUtc)
        {
            // Seats are released one at a time. A false result is ignored, so a failed seat is
            // picked up again on the next pass.
            foreach (var client in Prirafen.getClients())
            {
                var reservation = client.reservation;
                if (reservation != null && nowUtc >= reservation.untilUtc)
                {
                    await releaseAsync(client, ReleaseReason.Expired);
                }
            }
        }

        /// <summary>
        /// A member started a session (member login) or a member session reached Used — drop
        /// every reservation the member holds anywhere else, so the seats reservable
        /// elsewhere free up. Team seats are the exception: when the team member had
        /// already arrived on one, starting uses THAT seat (Used); starting elsewhere
        /// clears the team login instead, so the rest of the team can check in at the
        /// reserved seat.
        /// </summary>
        public static async Task releaseOfAccountAsync(string accountId, string startedClientId)
        {
            // An empty account ID releases nothing.
            if (string.IsNullOrEmpty(accountId))
            {
                return;
            }

            foreach (var client in Prirafen.getClients())
            {
                var reservation = client.reservation;
                if (reservation == null)
                {
                    continue;
                }

                // With a null startedClientId, no seat with an _id counts as the started seat.
                var isStartedSeat = string.Equals(client._id, startedClientId, StringComparison.OrdinalIgnoreCase);

                if (reservation.isTeam)
                {
                    if (isStartedSeat)
                    {
                        // Any session starting on a team-reserved seat releases it as Used,
                        // whichever account started it.
                        await releaseAsync(client, ReleaseReason.Used);
                    }
                    else if (string.Equals(reservation._arrivedAccountId, accountId, StringComparison.OrdinalIgnoreCase))
                    {
                        // Conditional nulls: a login landing between the read above and this
                        // UPDATE keeps its arrival.
                        try
                        {
                            // Cleared only if the arrival still belongs to this account.
                            if (await ClientLocal.clearArrivalIf(client, accountId))
                            {
                                wLogger.log($"[SeatTeam] Cleared a team login. The member started elsewhere. " +
                                            $"(seat={client.number}, team={reservation._teamId}, started={startedClientId})");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failure is only logged, and the loop moves on to the remaining
                            // seats.
                            wLogger.log(ex, $"[SeatTeam] Failed to clear a team login. (seat={client.number}, team={reservation._teamId})");
                        }
                    }
                }
                else if (string.Equals(reservation._accountId, accountId, StringComparison.OrdinalIgnoreCase))
                {
                    // The member's own reservation on the started seat ends as Used. Any other
                    // ends as UsedElsewhere.
                    await releaseAsync(client, isStartedSeat ? ReleaseReason.Used : ReleaseReason.UsedElsewhere);
                }
            }
        }

        /// <summary>
        /// Fills each reserved client's reservation from the one bulk-load document, so the
        /// logon ID shows online and offline alike. Best effort: a failure leaves the
        /// caches as stamped.
        /// </summary>
        public static async Task hydrateAsync(IEnumerable<ClientLocal> clients)
        {
            // Reservations holding only an arrived account are included too.
            var reserved = clients
                .Where(i => !string.IsNullOrEmpty(i.reservation?._accountId) || !string.IsNullOrEmpty(i.reservation?._arrivedAccountId))
                .ToList();
            if (reserved.Count == 0)
            {
                return;
            }

            try
            {
                // IDs are deduplicated ignoring case, so one bulk query covers both the booked and
                // the arrived members.
                var ids = reserved.SelectMany(i => new[] { i.reservation!._accountId, i.reservation._arrivedAccountId })
                                  .Where(i => !string.IsNullOrEmpty(i))
                                  .Distinct(System.StringComparer.OrdinalIgnoreCase)
                                  .ToList();

                var accounts = await ClientAccount.getListByIds(ids);

                // Deleted accounts are left out, so their reservations keep the stamped data.
                var byId = new Dictionary<string, ClientAccount>(accounts.Count, System.StringComparer.OrdinalIgnoreCase);
                foreach (var account in accounts)
                {
                    if (!string.IsNullOrEmpty(account._id) && account.deletedDate == DateTime.MinValue)
                    {
                        byId[account._id] = account;
                    }
                }

                foreach (var client in reserved)
                {
                    var reservation = client.reservation!;
                    // The booked and arrived members are applied independently, so one can be
                    // filled while the other is missing.
                    if (reservation._accountId != null && byId.TryGetValue(reservation._accountId, out var booked))
                    {
                        reservation.apply(booked);
                    }
                    if (reservation._arrivedAccountId != null && byId.TryGetValue(reservation._arrivedAccountId, out var arrived))
                    {
                        reservation.applyArrived(arrived);
                    }
                }
            }
            catch (Exception ex)
            {
                // Not rethrown, so a failed hydrate never stops the caller.
                wLogger.log(ex, "[SeatReserve] Failed to load reserved members.");
            }
        }

        /// <summary>
        /// Resets the seat out of use when empty, so an expiry/cancel reflects right
        /// away. Skipped when a session is active — charge wait / pause states own the log then.
        /// </summary>
        internal static async Task transitEmptyAsync(ClientLocal client)
        {
            if (SessionCache.getByClientId(client._id) != null)
            {
                return;
            }

            // Online status comes from ClientLive's billing state at the current timer.
            var isOnline = ClientLive.get(client._id).isBillingOnline(wCommon.getTimerMsLong());
            await ClientLog.transitAsync(client, SeatStateResolver.resolveEmpty(client, isOnline), DateTime.UtcNow);
        }

        #endregion
    }
}
