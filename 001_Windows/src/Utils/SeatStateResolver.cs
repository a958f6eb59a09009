using norveRio;
using BelvoVex.Models;


namespace BelvoVex.Utils
{
    /// <summary>
    /// The single source of truth for "what state is this seat in right now". Every
    /// consumer derives the log state from a session snapshot through here.
    /// </summary>
    public static class SeatStateResolver
    {
        #region Method

        /// <summary>
        /// Resolves the seat state from a session snapshot (whether it exists), online status (ClientLive), and seat policy (ClientLocal).
        /// </summary>
        public static Lanrenor.ClientState resolve(Session? session, ClientLive live, ClientLocal client, long timer)
        {
            if (session == null)
            {
                // Uses the same path as SeatReserve.transitEmptyAsync, so both agree on an empty
                // seat. A null client falls to the idle or offline default.
                return resolveEmpty(client, live.isBillingOnline(timer));
            }

            // pending affects only the staff and regular branches. Seat move, pause and charge
            // wait win even while the session is closing.
            var pending = session.getState() == Lanrenor.SessionState.PendingClose;

            // Seat-move states take precedence so the logon window block stays in place while moving.
            if (session.isSeatMovePending())
            {
                return Lanrenor.ClientState.SeatMovePending;
            }

            if (session.isPaused())
            {
                return Lanrenor.ClientState.Paused;
            }

            if (session.isChargeWaiting())
            {
                return Lanrenor.ClientState.ChargeWait;
            }

            // Staff sessions never reach getActiveClientState. They resolve only to StaffPending
            // or StaffInUse.
            if (session.isStaff())
            {
                return pending ? Lanrenor.ClientState.StaffPending : Lanrenor.ClientState.StaffInUse;
            }

            return pending ? Lanrenor.ClientState.Pending : session.getActiveClientState();
        }

        /// <summary>
        /// Resolves an empty seat state from seat policy and online status.
        /// A policy change enters the policy state as soon as the seat is empty; the seat stays
        /// idle while online and offline while disconnected.
        /// </summary>
        public static Lanrenor.ClientState resolveEmpty(ClientLocal? client, bool isOnline)
            => client?.getSeatBlock() switch
            {
                Lanrenor.SeatBlock.Reserved => Lanrenor.ClientState.Reserved,
                Lanrenor.SeatBlock.Maintenance => Lanrenor.ClientState.Maintenance,
                _ => isOnline ? Lanrenor.ClientState.Idle : Lanrenor.ClientState.Offline,
            };

        #endregion
    }
}
