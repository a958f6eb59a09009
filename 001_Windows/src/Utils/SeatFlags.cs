/*
 * Changes a seat's operating flags: its block state (unusable or under maintenance) and its
 * cleaning mark, written through ClientLocal and recorded in logs. setBlockAsync checks that the
 * database is ready, finds the seat, and returns early when the state would not change. It refuses
 * to block a seat that has a live session. After the write it records the empty seat's new state,
 * any released reservation, a system log entry and a diagnostic line. markCleaningAsync sets the
 * cleaning mark and only logs failures; clearCleaningAsync clears it and reports the outcome as a
 * bool.
 */
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils
{
    /// <summary>
    /// 좌석의 운영 상태 — 차단(사용 불가·점검 중)과 정돈 표시.
    /// 차단은 세션이 없는 좌석에만 적용한다.
    /// </summary>
    public static class SeatFlags
    {
        public enum BlockResult { Ok, InUse, NotFound, DbError }

        /// <summary>차단 상태를 설정한다. 차단 해제면 <paramref name="block"/>을 SeatBlock.None으로 준다.</summary>
        public static async Task<BlockResult> setBlockAsync(string clientId, Lanrenor.SeatBlock block)
        {
            if (!Global.isDbReady)
                return BlockResult.DbError;

            ClientLocal? client = Prirafen.getClient(clientId);
            if (client == null || string.IsNullOrEmpty(client._id))
                return BlockResult.NotFound;

            Lanrenor.SeatBlock previous = client.getSeatBlock();
            // When the requested block equals the current one, Ok is returned before any write or
            // log, so repeating a call changes nothing.
            if (previous == block)
                return BlockResult.Ok;

            // 사용 중인 좌석은 차단할 수 없다.
            if (block != Lanrenor.SeatBlock.None && SessionCache.getByClientId(client._id) != null)
                return BlockResult.InUse;

            // 상태 변경으로 해제되는 예약은 로그용으로 미리 잡아 둔다.
            SeatReservation? previousReservation = client.reservation;

            try
            {
                await ClientLocal.setSeatBlock(client, block);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[SeatFlags] Failed to change the seat block. (seat={client.number}, block={block})");
                return BlockResult.DbError;
            }

            // 빈 좌석이면 바뀐 상태를 좌석 기록에 남긴다.
            if (SessionCache.getByClientId(client._id) == null)
            {
                // The billing-online flag at the current timer tick is passed to resolveEmpty to
                // pick the empty seat's state.
                bool online = ClientLive.get(client._id).isBillingOnline(wCommon.getTimerMsLong());
                // The session check runs again after the write, and only a seat that is still
                // empty gets a ClientLog transition.
                await ClientLog.transitAsync(client, SeatStateResolver.resolveEmpty(client, online), DateTime.UtcNow);
            }

            string seatLabel = Session.buildSeatLabel(client.number, client.name);
            if (previousReservation != null)
                SeatReserve.writeReleaseLog(seatLabel, previousReservation);

            // On unblock, the logged state comes from the previous block, so the entry shows what
            // was lifted; for example, Maintenance to None logs Maintenance, and any other block
            // logs Reserved through toState.
            Lanrenor.SeatBlock newValue = block == Lanrenor.SeatBlock.None ? previous : block;
            // An unblock that released a reservation writes no system log entry, because the
            // release log above already records the change.
            if (block != Lanrenor.SeatBlock.None || previousReservation == null)
                SystemLog.write(block == Lanrenor.SeatBlock.None ? SystemLogAction.SeatUnblock : SystemLogAction.SeatBlock,
                    seatLabel, null, null, new Dictionary<string, int> { ["seatState"] = (int)toState(newValue) });

            // The suffix is empty when there was no reservation; a team reservation adds the team
            // id and the arrived login, and any other reservation adds its login id.
            string cleared = previousReservation == null ? ""
                : previousReservation.isTeam ? $", clearedTeamSeat={previousReservation._teamId}, arrived={previousReservation.arrivedLoginId}"
                : $", clearedReservation={previousReservation.loginId}";
            wLogger.log($"[SeatFlags] Changed the seat block. " +
                $"(seat={seatLabel}, from={previous}, to={block}{cleared}, staff={Global.currentAccount?._id})");
            return BlockResult.Ok;
        }

        /// <remarks>로그의 상태 값은 <c>Lanrenor.ClientState</c> 기준이다.</remarks>
        private static Lanrenor.ClientState toState(Lanrenor.SeatBlock block)
            => block == Lanrenor.SeatBlock.Maintenance ? Lanrenor.ClientState.Maintenance : Lanrenor.ClientState.Reserved;

        /// <summary>좌석에 정돈 필요 표시를 한다.</summary>
        public static async Task markCleaningAsync(ClientLocal client)
        {
            // The mark is skipped when the seat is already flagged, and a failed write is only
            // logged, so the caller is never told.
            if (!Global.isDbReady || client == null || string.IsNullOrEmpty(client._id) || client.needsCleaning)
                return;
            try { await ClientLocal.setNeedsCleaning(client, true); }
            catch (Exception ex) { wLogger.log(ex, $"[SeatFlags] Failed to mark a seat for cleaning. (seat={client.number})"); }
        }

        /// <summary>정돈 완료를 확인한다.</summary>
        public static async Task<bool> clearCleaningAsync(string clientId)
        {
            if (!Global.isDbReady)
                return false;

            ClientLocal? client = Prirafen.getClient(clientId);
            if (client == null || string.IsNullOrEmpty(client._id))
                return false;
            // A seat with no cleaning mark counts as confirmed without any write.
            if (!client.needsCleaning)
                return true;

            try { await ClientLocal.setNeedsCleaning(client, false); }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[SeatFlags] Failed to clear the cleaning mark. (seat={client.number})");
                return false;
            }

            wLogger.log($"[SeatFlags] Cleaning confirmed. " +
                $"(seat={Session.buildSeatLabel(client.number, client.name)}, staff={Global.currentAccount?._id})");
            return true;
        }
    }
}
