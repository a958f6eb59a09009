using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Windows;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Utils
{
    public static class StaffSeatActions
    {
        /// <summary>
        /// 충전 창을 연다. 계정이 없는 시트는 "회원이 아닙니다"를 보여 주고 끝낸다.
        /// </summary>
        public static async Task openChargeAsync(Window owner, string clientId, string accountId, ChargeMode mode)
        {
            if (!Permission.has(ChargeWindow.getPermission(mode)))
            {
                return;
            }

            string title = ChargeWindow.getTitle(mode);

            if (string.IsNullOrEmpty(accountId))
            {
                Alert.info(owner, L.i["Seat_NoMember"], title);
                return;
            }

            if (!Global.isDbReady)
            {
                Alert.info(owner, L.i["Common_DbNotReady"], title);
                return;
            }

            // 연장 충전일 때 이 시트에 콤보가 아닌 충전 요청이 이미 있으면 한 번 더 확인한다.
            if (mode == ChargeMode.Extend)
            {
                ChargeRequest? pending = ChargeRequestCache.getByClientId(clientId);

                if (pending != null && !pending.isCombo() && !Alert.confirm(owner,
                    L.i.f("Seat_ChargePendingConfirmFormat", Money.format(pending.amount)),
                    title))
                {
                    return;
                }
            }

            ClientAccount? account = null;
            string groupName = "";

            try
            {
                (account, groupName) = await Busy.runAsync(owner, L.i["Seat_BusyLoadingMember"], async () =>
                {
                    ClientAccount? found = await ClientAccount.getById(accountId);

                    if (found == null)
                    {
                        return (null as ClientAccount, "");
                    }

                    List<MemberGroup> groups = await MemberGroup.getListSorted();
                    MemberGroup? group = groups.FirstOrDefault(i => i._id == found._memberGroupId);

                    return (found, group?.name ?? "-");
                });
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Member] Failed to load an account for a seat charge. (accountId=" + accountId + ")");
            }

            if (account == null)
            {
                Alert.info(owner, L.i["Seat_MemberLoadFailed"], title);
                return;
            }

            // 연장·보너스 충전창이 열려 있는 동안 이 계정을 직원 충전 중으로 둔다.
            bool enterCharge = mode == ChargeMode.Extend || mode == ChargeMode.Bonus;

            if (enterCharge)
            {
                SessionService.beginStaffCharge(account._id);
            }

            try
            {
                ChargeWindow window = new ChargeWindow(ChargeTarget.from(account, groupName), mode)
                {
                    Owner = owner
                };

                window.ShowDialog();
            }
            finally
            {
                if (enterCharge)
                {
                    SessionService.endStaffCharge(account._id);
                }
            }
        }

        /// <summary>
        /// 강제 종료 확인 문구. 직원 종료 시각까지 계산한 금액을 보여 준다.
        /// 스태프 세션은 금액 없이 기본 문구를 보여 준다.
        /// </summary>
        public static string buildEndConfirm(Session session)
        {
            long beginMs = session.getBillingNowMs(Billing.toEpochMs(session.getStaffCloseAt(DateTime.UtcNow)));

            // 잔액이 바닥나는 시각을 넘겨 계산하지 않는다.
            string amount = session.getCostAt(Math.Min(beginMs, session.getExhaustMs()))
                .ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

            string message = session.isStaff() ? L.i["Seat_EndConfirm"] : L.i.f("Seat_EndConfirmAmountFormat", amount);

            return $"{session.getSeatLabel()} · {StaffSeatMove.getMemberLabel(session)}\n{message}";
        }

        /// <summary>
        /// 시트 세션을 강제 종료하고 정산한다. 종료 시각은 세션의 직원 종료 시각을 따른다.
        /// </summary>
        public static async Task<(List<string> closed, List<string> failed, bool isSettleFailed)> closeSessionsAsync(
            IReadOnlyList<string> clientIds,
            bool chargeWaitOnly = false)
        {
            List<string> closed = new List<string>(clientIds.Count);
            List<string> failed = new List<string>();
            bool isSettleFailed = false;

            foreach (string clientId in clientIds)
            {
                Session? session = SessionCache.getByClientId(clientId);

                if (session == null)
                {
                    closed.Add(clientId);
                    continue;
                }

                // 아직 확인 중인 세션은 종료하지 않고 실패로 돌린다.
                if (SessionService.isUnconfirmed(session, ClientLive.get(session._clientId)))
                {
                    wLogger.log("[Session] Skipped force-closing a seat that is still being checked. (seat=" + session.getSeatLabel() + ")");
                    failed.Add(clientId);
                    continue;
                }

                // 충전 대기만 종료할 때는 여전히 충전 대기 중인 세션만 닫는다.
                FilterDefinition<Session>? closeFilter = chargeWaitOnly
                    ? Session.F.Eq(i => i.state, (int)SessionState.PendingClose)
                      & Session.F.Eq(i => i.pendingReason, (int)PendingReason.ChargeWait)
                    : null;

                Session? closedSession = await SessionService.closeAsync(
                    session,
                    CloseReason.StaffForced,
                    session.getStaffCloseAt(DateTime.UtcNow),
                    closeFilter);

                if (closedSession == null)
                {
                    if (SessionCache.getByClientId(clientId) == null)
                    {
                        // 종료되지 않았어도 세션이 이미 사라졌으면 종료된 것으로 친다.
                        closed.Add(clientId);
                        continue;
                    }

                    wLogger.log("[Session] Failed to close a session by staff. (seat=" + session.getSeatLabel() + ")");
                    failed.Add(clientId);
                    continue;
                }

                // 정산에 실패하면 호출자에게 알린다.
                if (!await SessionService.settleAsync(closedSession))
                {
                    isSettleFailed = true;
                }

                closed.Add(clientId);
            }

            return (closed, failed, isSettleFailed);
        }
    }

    /// <summary>
    /// One row of the seat move picker. Every idle, billing-online seat gets a row, and a
    /// blocked seat is flagged instead of left out.
    /// </summary>
    public class SeatMoveTarget
    {
        public ClientLocal client { get; init; }
        public string seatGroupName { get; init; } = "";
        // 이 시트에서의 요금. 스태프이거나 그룹이 없는 시트면 0이다.
        public long rate { get; init; }
        public string? seatGroupId { get; init; }
        public bool isBlocked { get; init; }
    }

    /// <summary>
    /// Staff seat move. Moves a session to another idle seat after a confirmation that shows
    /// what the move does to the rate and the combo.
    /// </summary>
    public static class StaffSeatMove
    {
        /// <summary>
        /// Why a staff seat move cannot touch this session, as a label key. Null when it can.
        /// </summary>
        public static string? getBlockReasonKey(Session session)
        {
            // 종료 유예 기한이 지난 세션은 옮기지 않는다.
            if (session.getState() == SessionState.PendingClose && DateTime.UtcNow > session.getPendingDeadline())
            {
                return "Seat_MoveSessionExpired";
            }

            DateTime? autoEnd = session.autoEndUtc;

            if (autoEnd != null && DateTime.UtcNow >= autoEnd)
            {
                return "Seat_MoveSessionExpired";
            }

            if (session.getState() == SessionState.Active && !session.awaitingSeat)
            {
                // 시트에서 세션이 아직 확인되지 않았으면 옮기지 않는다.
                bool isSeatChecking = ClientLive.get(session._clientId).lastSessionUtc == default;

                if (isSeatChecking)
                {
                    return "Seat_MoveSeatChecking";
                }
            }

            return null;
        }

        /// <summary>
        /// Name shown for the session: a member's name, or with a staff prefix for staff.
        /// </summary>
        public static string getMemberLabel(Session session)
        {
            if (!session.isStaff())
            {
                return session.displayName;
            }

            return L.i.f("Seat_StaffPrefixFormat", session.displayName);
        }

        /// <summary>
        /// Shows why the move cannot touch this session, if it cannot. False when the move may continue.
        /// </summary>
        public static bool refuseIfBlocked(Window owner, Session session)
        {
            string? reasonKey = getBlockReasonKey(session);

            if (reasonKey == null)
            {
                return false;
            }

            wLogger.log($"[Session] Refused a staff seat move. (reason={reasonKey}, seat={session.getSeatLabel()}, loginId={session.loginId})");
            Alert.info(owner, L.i[reasonKey], L.i["Seat_MenuMove"]);
            return true;
        }

        /// <summary>
        /// Rate the session would run on at this target. Staff runs free; a member gets the
        /// seat rate for their account.
        /// </summary>
        public static async Task<long?> loadRateAsync(Session session, string clientId)
        {
            if (session.isStaff())
            {
                return 0;
            }

            return await SessionService.loadSeatRateAsync(session._accountId, clientId);
        }

        /// <summary>
        /// 옮길 시트가 지금 비어 있고, 과금 연결이 살아 있으며, 막혀 있지 않은지.
        /// </summary>
        public static bool isTargetIdle(string toClientId)
        {
            if (string.IsNullOrEmpty(toClientId) || SessionCache.getByClientId(toClientId) != null)
            {
                return false;
            }

            if (!ClientLive.get(toClientId).isBillingOnline(wCommon.getTimerMsLong()))
            {
                return false;
            }

            Lanrenor.SeatBlock block = Prirafen.getClient(toClientId)?.getSeatBlock() ?? Lanrenor.SeatBlock.None;
            return block == Lanrenor.SeatBlock.None;
        }

        /// <summary>
        /// Every idle, billing-online seat other than the session's own.
        /// </summary>
        public static async Task<List<SeatMoveTarget>> loadTargetsAsync(Session session)
        {
            string? memberGroupId = null;

            if (!session.isStaff())
            {
                ClientAccount? account = await ClientAccount.getById(session._accountId);
                memberGroupId = account?._memberGroupId;
            }

            List<ClientLocal> clients = await ClientLocal.getListSortedByIp();
            clients.Sort(ClientLocal.compareByLabel);

            // 시트 그룹별 요금을 찾기 위한 사전.
            Dictionary<string, SeatGroup> groups = (await SeatGroup.getListSorted())
                .Where(i => !string.IsNullOrEmpty(i._id))
                .ToDictionary(i => i._id!);

            List<SeatMoveTarget> targets = new List<SeatMoveTarget>();
            long timerMs = wCommon.getTimerMsLong();

            foreach (ClientLocal client in clients)
            {
                if (string.IsNullOrEmpty(client._id))
                {
                    continue;
                }

                if (string.Equals(client._id, session._clientId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (SessionCache.getByClientId(client._id) != null)
                {
                    continue;
                }

                // 과금 연결이 끊긴 시트는 뺀다.
                if (!ClientLive.get(client._id).isBillingOnline(timerMs))
                {
                    continue;
                }

                SeatGroup? group = null;

                if (!string.IsNullOrEmpty(client._seatGroupId))
                {
                    groups.TryGetValue(client._seatGroupId, out group);
                }

                targets.Add(new SeatMoveTarget
                {
                    client = client,
                    seatGroupName = group?.name ?? "",
                    rate = session.isStaff() || group == null ? 0 : group.getPrice(memberGroupId),
                    seatGroupId = group?._id,
                    isBlocked = client.getSeatBlock() != Lanrenor.SeatBlock.None
                });
            }

            return targets;
        }

        /// <summary>
        /// What the target seat's combo would be for this member, without starting anything.
        /// Only shown in the confirmation; the move resolves the combo again itself.
        /// Null for staff, for sessions without a combo, or when the preview fails.
        /// </summary>
        public static async Task<ComboResolution?> previewComboAsync(Session session, string toClientId, long rate)
        {
            if (session.isStaff() || !session.isComboActive())
            {
                return null;
            }

            try
            {
                string? seatGroupId = await ComboService.loadSeatGroupIdAsync(toClientId);

                return await ComboService.resolveAsync(
                    session._accountId,
                    seatGroupId,
                    rate,
                    DateTime.UtcNow,
                    preferTicketId: null);
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Session] Failed to preview the combo for a seat move. (loginId=" + session.loginId + ")");
                return null;
            }
        }

        /// <summary>
        /// Whether the session's combo would not carry over to the previewed combo.
        /// False when there is no preview.
        /// </summary>
        public static bool isComboLost(Session session, ComboResolution? after)
        {
            if (after == null || !session.isComboActive())
            {
                return false;
            }

            return after.ticket?._id != session._comboTicketId;
        }

        /// <summary>
        /// One line for the confirmation window.
        /// </summary>
        public static string describeEffect(Session session, long rate, ComboResolution? comboAfter = null)
        {
            if (session.isStaff())
            {
                return L.i["Seat_MoveEffectStaff"];
            }

            if (rate <= 0)
            {
                return L.i["Seat_MoveEffectNoRate"];
            }

            if (rate == session.segmentRate && !session.isComboActive())
            {
                return L.i["Seat_MoveEffectSameRate"];
            }

            // 콤보가 켜져 있으면 옮긴 뒤 콤보가 어떻게 되는지 알려 준다.
            if (session.isComboActive())
            {
                if (comboAfter == null)
                {
                    return L.i.f("Seat_MoveEffectComboFormat", Money.format(rate));
                }

                if (comboAfter.ticket?._id == session._comboTicketId)
                {
                    return L.i.f("Seat_MoveEffectComboKeepFormat", session.comboName ?? "", Money.format(rate));
                }

                if (comboAfter.ticket == null)
                {
                    return L.i.f("Seat_MoveEffectComboLostFormat", session.comboName ?? "", Money.format(rate));
                }

                return L.i.f("Seat_MoveEffectComboOtherFormat", session.comboName ?? "", comboAfter.ticket.comboName);
            }

            long nowMs = session.getBillingNowMs(Billing.nowMs());
            string remainNow = getRemainText(session, session.segmentRate, nowMs);
            string remainThen = getRemainText(session, rate, nowMs);

            return L.i.f("Seat_MoveEffectChangeFormat", Money.format(session.segmentRate), Money.format(rate), remainNow, remainThen);
        }

        private static string getRemainText(Session session, long rate, long nowMs)
        {
            long beginMs = Billing.toEpochMs(session.segmentStartUtc);
            long fullMinutes = Billing.fullMinutes(beginMs, nowMs);
            long costNow = session.settledMinuteVnd + fullMinutes * session.segmentRate;
            long exhaustMs = Billing.exhaustMs(session.segmentRate > 0 ? beginMs + fullMinutes * 60000 : nowMs, costNow, rate, session.getBillingBalance());

            if (exhaustMs == long.MaxValue)
            {
                return L.i["Seat_MoveRemainUnlimited"];
            }

            long remainMs = exhaustMs - nowMs;

            if (remainMs <= 0)
            {
                return "0:00";
            }

            long remainMinutes = (remainMs + 59999) / 60000;
            return $"{remainMinutes / 60}:{remainMinutes % 60:D2}";
        }

        /// <summary>
        /// Confirms and moves the session to another seat. Returns false with the reason
        /// already shown.
        /// </summary>
        public static async Task<(bool moved, Session? current)> runAsync(
            Window owner,
            Session session,
            string toClientId,
            string toLabel,
            long rate,
            string via)
        {
            string title = L.i["Seat_MenuMove"];

            if (!Global.isDbReady)
            {
                Alert.info(owner, L.i["Common_DbNotReady"], title);
                return (false, null);
            }

            // 옮길 수 없는 세션이면 먼저 막는다.
            if (refuseIfBlocked(owner, session))
            {
                return (false, null);
            }

            if (!session.isStaff() && rate <= 0)
            {
                Alert.info(owner, L.i["Seat_MoveFeeNotConfigured"], title);
                return (false, null);
            }

            // 콤보 손님이면 옮긴 뒤의 콤보를 확인창에 보여 준다.
            ComboResolution? comboAfter = await previewComboAsync(session, toClientId, rate);

            if (!Alert.confirm(owner, L.i.f("Seat_MoveConfirmFormat", getMemberLabel(session), session.getSeatLabel(), toLabel, describeEffect(session, rate, comboAfter) is var note && note.Length > 0 ? "\n" + note : ""), title))
            {
                return (false, null);
            }

            // 확인창이 떠 있는 사이 세션이 끝났으면 옮기지 않는다.
            if (SessionCache.getByClientId(session._clientId)?._id != session._id)
            {
                Alert.info(owner, L.i["Seat_NotInUse"], title);
                return (false, null);
            }

            // 확인 직후 다시 한 번 막힘 여부를 본다.
            if (refuseIfBlocked(owner, session))
            {
                return (false, null);
            }

            // 옮길 시트가 아직 비어 있는지 옮기기 직전에 다시 본다.
            if (!isTargetIdle(toClientId))
            {
                Alert.info(owner, L.i["Seat_MoveTargetNotIdle"], title);
                return (false, null);
            }

            string fromLabel = session.getSeatLabel();

            var (result, current) = await Busy.runAsync(owner, L.i["Seat_MoveBusyMoving"],
                () => SessionService.moveSeatAsync(session, toClientId, DateTime.UtcNow, bySeat: false, preferTicketId: null, allowTakeover: false));

            if (result != SessionStartResult.Ok)
            {
                Alert.info(owner, L.i[getMessageKey(result)], title);
                return (false, null);
            }

            wLogger.log($"[Session] Moved by staff. (loginId={session.loginId}, from={fromLabel}, to={toLabel}, " +
                $"staff={Global.currentAccount?._id}, via={via})");

            return (true, current);
        }

        /// <summary>
        /// Label key for a failed move.
        /// </summary>
        public static string getMessageKey(SessionStartResult result)
        {
            switch (result)
            {
                case SessionStartResult.InsufficientBalance:
                    return "Seat_MoveInsufficient";

                case SessionStartResult.FeeNotConfigured:
                    return "Seat_MoveFeeNotConfigured";

                case SessionStartResult.AlreadyInUse:
                    return "Seat_MoveAlreadyTaken";

                case SessionStartResult.SeatNotFound:
                    return "Seat_StartSeatNotFound";

                case SessionStartResult.TooManySeatMoves:
                    return "Seat_MoveTooMany";

                default:
                    return "Seat_StartLocalDbFailed";
            }
        }
    }
}
