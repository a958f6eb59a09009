/*
 * Holds the display and command state of one seat tile for WPF data binding: its identity (number,
 * name, label, ip), its session state, and text values supplied from outside. Each settable
 * property writes a backing field and returns early when the value is unchanged. It then raises
 * PropertyChanged for itself and for the computed properties that read that field, so bindings
 * such as stateText or canPause refresh. The computed members are recalculated on every get from
 * the integer _state, compared with Lanrenor.ClientState values, together with flags such as
 * _isChecking, _isConnected, _teamId and _accountId. The layout, selection and drag properties
 * only store values for the view, and notifyAll refreshes every binding at once.
 */
using BelvoVex.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using norveRio;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace BelvoVex.Windows
{
    /// <summary>
    /// No setter validates or cross-checks its value. Callers must supply consistent combinations
    /// themselves, such as a Reserved state together with its wait text or team id.
    /// </summary>
    public class Seat : INotifyPropertyChanged
    {
        public string _clientId;

        /// <summary>
        /// The brushes are static, so every Seat instance shares these eight objects, and
        /// stateBrush only hands one of them out without allocating.
        /// </summary>
        private static readonly Brush _idleBrush = freeze(74, 222, 128);
        private static readonly Brush _inUseBrush = freeze(255, 215, 0);
        private static readonly Brush _pendingBrush = freeze(224, 169, 106);
        private static readonly Brush _offlineBrush = freeze(102, 102, 102);
        private static readonly Brush _reservedBrush = freeze(192, 132, 252);
        private static readonly Brush _maintenanceBrush = freeze(248, 113, 113);
        private static readonly Brush _pausedBrush = freeze(96, 165, 250);
        private static readonly Brush _chargeWaitBrush = freeze(244, 114, 182);

        /// <summary>
        /// Builds a SolidColorBrush from the three bytes and freezes it. A frozen WPF brush cannot
        /// be modified afterwards and can be read from any thread, which is what allows one static
        /// instance to serve every tile.
        /// </summary>
        private static Brush freeze(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// number, name, seatLabel, ip and hasPosition are plain auto-properties that raise no
        /// event, so notifyAll is the member here that refreshes bindings on them, including ipText
        /// and infoText, which are derived from ip.
        /// </summary>
        public int number { get; set; }

        public string name { get; set; } = "";

        public string seatLabel { get; set; } = "";

        public long ip { get; set; }

        /// <summary>
        /// The cast to uint keeps only the low 32 bits of ip in the default unchecked context, so
        /// 4294967297 is passed on as 1.
        /// </summary>
        public string ipText => wCommon.ipUIntToString((uint)ip);

        #region 상태

        private int _state;

        /// <summary>
        /// Setting the same value returns before any event is raised. A new value notifies state
        /// and each text, brush and gate property that reads _state, so any new derived property
        /// based on _state must be added to this list or its binding will show a stale value.
        /// </summary>
        public int state
        {
            get => _state;
            set
            {
                if (_state == value) return;
                _state = value;
                notify(nameof(state));
                notify(nameof(stateText));
                notify(nameof(stateBrush));
                notify(nameof(isOccupied));
                notify(nameof(canForceEnd));
                notify(nameof(canLogin));
                notify(nameof(canMemberLogin));
                notify(nameof(canMoveSeat));
                notify(nameof(canUpdate));
                notify(nameof(isBlocked));
                notify(nameof(canMemberReserve));
                notify(nameof(isTeamReserved));
                notify(nameof(canTeamReserve));
                notify(nameof(canReserve));
                notify(nameof(canMaintain));
                notify(nameof(canUnblock));
                notify(nameof(canPause));
                notify(nameof(canReleasePause));
                notify(nameof(canScreenLock));
                notify(nameof(canScreenUnlock));
                notify(nameof(autoEndLineText));
                notify(nameof(hasAutoEndLine));
            }
        }

        private string _memberName = "";

        /// <summary>
        /// hasMember is recomputed from this field's length, so a string is expected here rather
        /// than null. The same holds for the other text properties paired with a has* flag.
        /// </summary>
        public string memberName
        {
            get => _memberName;
            set
            {
                if (_memberName == value) return;
                _memberName = value;
                notify(nameof(memberName));
                notify(nameof(hasMember));
            }
        }

        private string _usageTime = "";

        public string usageTime
        {
            get => _usageTime;
            set
            {
                if (_usageTime == value) return;
                _usageTime = value;
                notify(nameof(usageTime));
            }
        }

        private string _price = "";

        public string price
        {
            get => _price;
            set
            {
                if (_price == value) return;
                _price = value;
                notify(nameof(price));
            }
        }

        private string _chargeRequestText = "";

        /// <summary>
        /// hasChargeRequest is notified together with the text because it is derived from the
        /// text's length.
        /// </summary>
        public string chargeRequestText
        {
            get => _chargeRequestText;
            set
            {
                if (_chargeRequestText == value) return;
                _chargeRequestText = value;
                notify(nameof(chargeRequestText));
                notify(nameof(hasChargeRequest));
            }
        }

        /// <summary>
        /// Only the length is checked, so any non-empty text, even "0", counts as a pending charge
        /// request.
        /// </summary>
        public bool hasChargeRequest => _chargeRequestText.Length > 0;

        private string _productOrderText = "";

        /// <summary>직원이 처리해야 하는 주문 대기 수량입니다.</summary>
        public string productOrderText
        {
            get => _productOrderText;
            set
            {
                if (_productOrderText == value) return;
                _productOrderText = value;
                notify(nameof(productOrderText));
                notify(nameof(hasProductOrder));
            }
        }

        public bool hasProductOrder => _productOrderText.Length > 0;

        private string _comboText = "";

        public string comboText
        {
            get => _comboText;
            set
            {
                if (_comboText == value) return;
                _comboText = value;
                notify(nameof(comboText));
                notify(nameof(hasCombo));
            }
        }

        public bool hasCombo => _comboText.Length > 0;

        private bool _isChecking;

        /// <summary>
        /// While this flag is true, stateText shows the checking label ahead of every other rule.
        /// It also turns off canForceEnd, canPause and canScreenLock and hides the auto-end line,
        /// which is why those properties are notified here.
        /// </summary>
        public bool isChecking
        {
            get => _isChecking;
            set
            {
                if (_isChecking == value) return;
                _isChecking = value;
                notify(nameof(isChecking));
                notify(nameof(stateText));
                notify(nameof(canForceEnd));
                notify(nameof(canPause));
                notify(nameof(canScreenLock));
                notify(nameof(autoEndLineText));
                notify(nameof(hasAutoEndLine));
            }
        }

        private bool _isUnlock;

        /// <summary>
        /// Second in stateText's priority, so it only shows when _isChecking is false.
        /// </summary>
        public bool isUnlock
        {
            get => _isUnlock;
            set
            {
                if (_isUnlock == value) return;
                _isUnlock = value;
                notify(nameof(isUnlock));
                notify(nameof(stateText));
            }
        }

        private string _waitRemainText = "";

        /// <summary>
        /// Read by stateText in the Paused, ChargeWait and Reserved branches and passed as the
        /// second argument of the team format. No gate reads it, so stateText is the only derived
        /// property notified.
        /// </summary>
        public string waitRemainText
        {
            get => _waitRemainText;
            set
            {
                if (_waitRemainText == value) return;
                _waitRemainText = value;
                notify(nameof(waitRemainText));
                notify(nameof(stateText));
            }
        }

        private string _autoEndRemainText = "";
        private bool _isAwaitingSeat;

        /// <summary>PC 부팅 후 정상 좌석 복귀를 기다리는 예약 좌석입니다.</summary>
        public bool isAwaitingSeat
        {
            get => _isAwaitingSeat;
            set
            {
                if (_isAwaitingSeat == value) return;
                _isAwaitingSeat = value;
                notify(nameof(isAwaitingSeat));
                notify(nameof(stateText));
                notify(nameof(autoEndLineText));
                notify(nameof(hasAutoEndLine));
            }
        }

        /// <summary>카운터의 예약 자동 종료까지 남은 시간입니다.</summary>
        public string autoEndRemainText
        {
            get => _autoEndRemainText;
            set
            {
                if (_autoEndRemainText == value) return;
                _autoEndRemainText = value;
                notify(nameof(autoEndRemainText));
                notify(nameof(stateText));
                notify(nameof(autoEndLineText));
                notify(nameof(hasAutoEndLine));
            }
        }

        /// <summary>
        /// Returns an empty string whenever hasAutoEndLine is false, so the bound line shows
        /// nothing instead of a format with a blank time.
        /// </summary>
        public string autoEndLineText => hasAutoEndLine
            ? L.i.f("Seat_TileAutoEndFormat", _autoEndRemainText)
            : "";

        /// <summary>
        /// Example: with _autoEndRemainText "05:00", _isChecking false, _isAwaitingSeat true and
        /// _state InUse, the last term is false, so there is no separate line because stateText
        /// already includes "05:00".
        /// </summary>
        public bool hasAutoEndLine =>
            _autoEndRemainText.Length > 0 &&
            !_isChecking &&
            !(_isAwaitingSeat && _state == (int)Lanrenor.ClientState.InUse);

        /// <summary>
        /// The first matching rule wins, in this order: checking, unlock, awaiting seat while
        /// InUse, Paused with wait text, ChargeWait with wait text, team Reserved, Reserved with
        /// wait text, and finally ClientLog.getStateName. A Paused seat with empty _waitRemainText
        /// therefore falls through to the plain state name.
        /// </summary>
        public string stateText
        {
            get
            {
                if (_isChecking) return L.i["Seat_TileChecking"];
                if (_isUnlock) return L.i["Seat_UnlockTileName"];
                if (_isAwaitingSeat && _state == (int)Lanrenor.ClientState.InUse)
                {
                    return _autoEndRemainText.Length > 0
                        ? L.i.f("Seat_TileAwaitSeatFormat", _autoEndRemainText)
                        : L.i["Seat_TileAwaitSeat"];
                }
                if (_state == (int)Lanrenor.ClientState.Paused && _waitRemainText.Length > 0)
                    return L.i.f("Seat_TilePausedFormat", _waitRemainText);
                if (_state == (int)Lanrenor.ClientState.ChargeWait && _waitRemainText.Length > 0)
                    return L.i.f("Seat_TileChargeWaitFormat", _waitRemainText);
                // The team branch runs even when _waitRemainText is empty. For example, Reserved
                // with _teamId "T1" and no wait text still uses a team format and passes an empty
                // string as its second argument.
                if (_state == (int)Lanrenor.ClientState.Reserved && _teamId.Length > 0)
                {
                    // The arguments are always the progress text first and the wait text second,
                    // whichever of the two keys is chosen by _isTeamArrived.
                    return L.i.f(_isTeamArrived
                            ? "Seat_TileTeamArrivedFormat"
                            : "Seat_TileTeamFormat", _teamProgressText, _waitRemainText);
                }
                if (_state == (int)Lanrenor.ClientState.Reserved && _waitRemainText.Length > 0)
                    return L.i.f("Seat_TileReservedFormat", _waitRemainText);
                return ClientLog.getStateName(_state);
            }
        }

        /// <summary>
        /// Any state not listed, including Booted and any integer outside the named cases, falls to
        /// _offlineBrush.
        /// </summary>
        public Brush stateBrush
        {
            get
            {
                switch ((Lanrenor.ClientState)_state)
                {
                    case Lanrenor.ClientState.InUse:
                    case Lanrenor.ClientState.StaffInUse:
                    case Lanrenor.ClientState.ScreenLocked: return _inUseBrush;
                    case Lanrenor.ClientState.Pending:
                    case Lanrenor.ClientState.StaffPending:
                    case Lanrenor.ClientState.SeatMovePending: return _pendingBrush;
                    case Lanrenor.ClientState.Idle: return _idleBrush;
                    case Lanrenor.ClientState.Reserved: return _reservedBrush;
                    case Lanrenor.ClientState.Maintenance: return _maintenanceBrush;
                    case Lanrenor.ClientState.Paused: return _pausedBrush;
                    case Lanrenor.ClientState.ChargeWait: return _chargeWaitBrush;
                    default: return _offlineBrush;
                }
            }
        }

        /// <summary>
        /// canUnblock and the blocked branch of canUpdate both reuse this, so changing which states
        /// count as blocked changes those gates too.
        /// </summary>
        public bool isBlocked => _state == (int)Lanrenor.ClientState.Maintenance ||
                                 _state == (int)Lanrenor.ClientState.Reserved;

        /// <summary>
        /// Maintenance is included, so a seat under maintenance can be moved to reservation
        /// directly. canMaintain likewise accepts Reserved, which lets the two blocked states
        /// switch back and forth.
        /// </summary>
        public bool canReserve => _state == (int)Lanrenor.ClientState.Booted ||
                                  _state == (int)Lanrenor.ClientState.Idle ||
                                  _state == (int)Lanrenor.ClientState.Maintenance;

        public bool canMaintain => _state == (int)Lanrenor.ClientState.Booted ||
                                   _state == (int)Lanrenor.ClientState.Idle ||
                                   _state == (int)Lanrenor.ClientState.Reserved;

        public bool canUnblock => isBlocked;

        /// <summary>
        /// A Reserved seat without a team id still allows a member reservation. Once a team id is
        /// set on a Reserved seat, isTeamReserved turns true and this gate closes.
        /// </summary>
        public bool canMemberReserve => (_state == (int)Lanrenor.ClientState.Booted ||
                                         _state == (int)Lanrenor.ClientState.Idle ||
                                         _state == (int)Lanrenor.ClientState.Reserved) && !isTeamReserved;

        private string _teamId = "";

        /// <summary>단체예약 ID.</summary>
        public string teamId
        {
            get => _teamId;
            set
            {
                if (_teamId == value) return;
                _teamId = value;
                notify(nameof(teamId));
                notify(nameof(isTeamReserved));
                notify(nameof(canTeamReserve));
                notify(nameof(canMemberReserve));
                notify(nameof(stateText));
            }
        }

        private string _teamText = "";

        public string teamText
        {
            get => _teamText;
            set
            {
                if (_teamText == value) return;
                _teamText = value;
                notify(nameof(teamText));
                notify(nameof(hasTeamText));
            }
        }

        public bool hasTeamText => _teamText.Length > 0;

        private string _teamProgressText = "";

        public string teamProgressText
        {
            get => _teamProgressText;
            set
            {
                if (_teamProgressText == value) return;
                _teamProgressText = value;
                notify(nameof(teamProgressText));
                notify(nameof(stateText));
            }
        }

        private bool _isTeamArrived;

        public bool isTeamArrived
        {
            get => _isTeamArrived;
            set
            {
                if (_isTeamArrived == value) return;
                _isTeamArrived = value;
                notify(nameof(isTeamArrived));
                notify(nameof(stateText));
            }
        }

        /// <summary>
        /// Both conditions are needed: a team id left on an Idle or Booted seat reports false here,
        /// and so does a Reserved seat with an empty id.
        /// </summary>
        public bool isTeamReserved => _state == (int)Lanrenor.ClientState.Reserved && _teamId.Length > 0;

        public bool canTeamReserve => isTeamReserved;

        /// <summary>
        /// Unlike the reservation gates, this excludes Reserved, so a seat already held by any
        /// reservation cannot be added to a new team.
        /// </summary>
        public bool canJoinNewTeam => _state == (int)Lanrenor.ClientState.Booted || _state == (int)Lanrenor.ClientState.Idle;

        /// <summary>
        /// Covers eight states, including Paused and ChargeWait, so canMoveSeat and canForceEnd
        /// stay available while a session is paused or waiting for a charge.
        /// </summary>
        public bool isOccupied => _state == (int)Lanrenor.ClientState.InUse ||
                                  _state == (int)Lanrenor.ClientState.Pending ||
                                  _state == (int)Lanrenor.ClientState.StaffInUse ||
                                  _state == (int)Lanrenor.ClientState.StaffPending ||
                                  _state == (int)Lanrenor.ClientState.SeatMovePending ||
                                  _state == (int)Lanrenor.ClientState.ScreenLocked ||
                                  _state == (int)Lanrenor.ClientState.Paused ||
                                  _state == (int)Lanrenor.ClientState.ChargeWait;

        /// <summary>
        /// A seat that is occupied but currently in the checking phase cannot be force-ended.
        /// </summary>
        public bool canForceEnd => isOccupied && !_isChecking;

        /// <summary>
        /// Pausing is allowed from InUse or ScreenLocked, but releasing is tied to Paused alone.
        /// ChargeWait, although occupied, opens neither gate.
        /// </summary>
        public bool canPause => (_state == (int)Lanrenor.ClientState.InUse || _state == (int)Lanrenor.ClientState.ScreenLocked) && !_isChecking;
        public bool canReleasePause => _state == (int)Lanrenor.ClientState.Paused;
        public bool canScreenLock => _state == (int)Lanrenor.ClientState.InUse && !_isChecking;
        public bool canScreenUnlock => _state == (int)Lanrenor.ClientState.ScreenLocked;
        public bool canMoveSeat => isOccupied;

        /// <summary>
        /// canStaffOpen reuses this value, so both allow only Booted. canMemberLogin also accepts
        /// Idle.
        /// </summary>
        public bool canLogin => _state == (int)Lanrenor.ClientState.Booted;

        public bool canMemberLogin => _state == (int)Lanrenor.ClientState.Booted || _state == (int)Lanrenor.ClientState.Idle;
        public bool canStaffOpen => canLogin;
        /// <summary>
        /// Booted allows an update regardless of connection, but a blocked seat also needs
        /// _isConnected. For example, Maintenance with isConnected false gives false.
        /// </summary>
        public bool canUpdate => _state == (int)Lanrenor.ClientState.Booted ||
                                 (isBlocked && _isConnected);

        private bool _isConnected;

        /// <summary>
        /// Besides its own flag, this notifies the two power gates, which are its exact opposites,
        /// and canUpdate, which reads _isConnected in its blocked branch.
        /// </summary>
        public bool isConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected == value) return;
                _isConnected = value;
                notify(nameof(isConnected));
                notify(nameof(canPowerOn));
                notify(nameof(canPowerControl));
                notify(nameof(canUpdate));
            }
        }

        private bool _needsCleaning;

        /// <summary>사용 종료 후 컴퓨터를 종료하기 전까지 유지되는 카운터 전용 정리 표시</summary>
        public bool needsCleaning
        {
            get => _needsCleaning;
            set
            {
                if (_needsCleaning == value) return;
                _needsCleaning = value;
                notify(nameof(needsCleaning));
            }
        }

        private bool _needsIntegrityCheck;

        /// <summary>핵심 파일 해쉬 점검에서 이상이 발견되어 추가 조치가 필요한 상태.</summary>
        public bool needsIntegrityCheck
        {
            get => _needsIntegrityCheck;
            set
            {
                if (_needsIntegrityCheck == value) return;
                _needsIntegrityCheck = value;
                notify(nameof(needsIntegrityCheck));
            }
        }

        private string _integrityFiles = "";

        /// <summary>해쉬 불일치 또는 결측 파일 경로. 여러 파일은 줄바꿈으로 구분합니다.</summary>
        public string integrityFiles
        {
            get => _integrityFiles;
            set
            {
                if (_integrityFiles == value) return;
                _integrityFiles = value;
                notify(nameof(integrityFiles));
            }
        }

        /// <summary>
        /// Always the negation of canPowerControl, so exactly one of the two power gates is true at
        /// any time.
        /// </summary>
        public bool canPowerOn => !_isConnected;

        public bool canPowerControl => _isConnected;

        // 카운터에서 좌석 타일은 항상 단일 대상이므로, 메뉴의 다중 선택 핸들러가
        // "이 좌석 하나"를 명확히 처리하도록 노출 게이트를 고정으로 둔다.
        public bool isSingleTarget => true;

        /// <summary>
        /// Derived from the member name's length, so an empty name means no member even if
        /// accountId is set. The member-only gates depend on _accountId instead.
        /// </summary>
        public bool hasMember => _memberName.Length > 0;

        // 카운터 상단의 전역 검색/ALL 토글로 숨겨진 경우 true. 타일
        // 가시성(Visibility 2=숨김)에 직접 묶어 IsFiltered 조회를 생략한다.
        private bool _isFiltered;

        /// <summary>에이전트 버전. 알 수 없으면 빈 문자열.</summary>
        private string _version = "";

        /// <summary>클라이언트 버전 hover 툴팁용 현재 foreground 프로세스명.</summary>
        private string _processName = "";

        /// <summary>클라이언트 버전 hover 툴팁용 현재 foreground 창 제목.</summary>
        private string _windowTitle = "";

        public string version
        {
            get => _version;
            set
            {
                if (_version == value) return;
                _version = value;
                notify(nameof(version));
                notify(nameof(infoText));
            }
        }

        /// <summary>
        /// 타일 하단 좌측 라인: IP + 버전 합성 문자열. 버전이 비면 IP만.
        /// </summary>
        public string infoText => _version.Length == 0 ? ipText : ipText + " · v" + _version;

        public string processName
        {
            get => _processName;
            set
            {
                if (_processName == value) return;
                _processName = value;
                notify(nameof(processName));
            }
        }

        public string windowTitle
        {
            get => _windowTitle;
            set
            {
                if (_windowTitle == value) return;
                _windowTitle = value;
                notify(nameof(windowTitle));
            }
        }

        /// <summary>
        /// Also notifies tileVisibility, because the tile's Visibility binding reads that property
        /// rather than this flag.
        /// </summary>
        public bool isFiltered
        {
            get => _isFiltered;
            set
            {
                if (_isFiltered == value) return;
                _isFiltered = value;
                notify(nameof(isFiltered));
                notify(nameof(tileVisibility));
            }
        }

        /// <summary>타일 XAML Visibility 바인딩용 - 숨김 필터가 켜지면 Collapsed(2)</summary>
        public Visibility tileVisibility => _isFiltered ? Visibility.Collapsed : Visibility.Visible;

        #endregion

        #region 관제실 좌석 식별

        private string _accountId;

        /// <summary>
        /// 좌석의 회원 account._id. null/"" 이면 회원 대상 기능은 비활성화된다.
        /// </summary>
        public string accountId
        {
            get => _accountId;
            set
            {
                if (_accountId == value) return;
                _accountId = value;
                notify(nameof(accountId));
                notify(nameof(canSellProduct));
                notify(nameof(canMessage));
                notify(nameof(canCharge));
                notify(nameof(canSellCombo));
            }
        }

        /// <summary>accountId 로 식별되는 회원 좌석일 때만 활성화.</summary>
        public bool canSellProduct => !string.IsNullOrEmpty(_accountId);
        public bool canMessage => !string.IsNullOrEmpty(_accountId);
        public bool canCharge => !string.IsNullOrEmpty(_accountId);

        public bool canSellCombo => !string.IsNullOrEmpty(_accountId);

        private bool _canExchangeCombo;

        /// <summary>
        /// Stored as set by the caller, unlike canSellCombo, which is derived from accountId.
        /// Nothing else here reads it.
        /// </summary>
        public bool canExchangeCombo
        {
            get => _canExchangeCombo;
            set
            {
                if (_canExchangeCombo == value) return;
                _canExchangeCombo = value;
                notify(nameof(canExchangeCombo));
            }
        }

        #endregion

        #region 실제 좌석 레이아웃

        private double _layoutX;
        private double _layoutY;
        private int _layoutScalePercent = 100;

        /// <summary>
        /// The equality check on doubles is exact, so any tiny difference in the coordinate raises
        /// a notification.
        /// </summary>
        public double layoutX
        {
            get => _layoutX;
            set
            {
                if (_layoutX == value) return;
                _layoutX = value;
                notify(nameof(layoutX));
            }
        }

        public double layoutY
        {
            get => _layoutY;
            set
            {
                if (_layoutY == value) return;
                _layoutY = value;
                notify(nameof(layoutY));
            }
        }

        /// <summary>좌석 칸만 키우는 타일 크기 비율. 글씨/간격 옵션은 바꾸지 않는다.</summary>
        public int layoutScalePercent
        {
            get => _layoutScalePercent;
            set
            {
                if (_layoutScalePercent == value) return;
                _layoutScalePercent = value;
                notify(nameof(layoutScalePercent));
                notify(nameof(layoutScale));
            }
        }

        /// <summary>
        /// Dividing by 100.0 produces a double without integer truncation, for example 125 becomes
        /// 1.25 and the default 100 becomes 1.0.
        /// </summary>
        public double layoutScale => _layoutScalePercent / 100.0;

        /// <summary>DB 좌표가 저장된 좌석만 실제 레이아웃에 표시됩니다.</summary>
        public bool hasPosition { get; set; }

        #endregion

        #region 관제실 선택 상태

        private bool _isSelected;

        /// <summary>
        /// 관제실 전용 선택 상태.
        /// </summary>
        public bool isSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                notify(nameof(isSelected));
                notify(nameof(resizeHandleVisibility));
            }
        }

        /// <summary>선택된 실제 레이아웃 타일의 고정 크기 조절 핸들.</summary>
        public Visibility resizeHandleVisibility =>
            _isSelected ? Visibility.Visible : Visibility.Collapsed;

        #endregion

        #region 선택 이동 드래그 상태

        private bool _isPicked;
        private bool _isMoveSource;
        private bool _isMoveTarget;
        private int _zIndex;

        /// <summary>
        /// 드래그 대기(pick) 상태.
        /// </summary>
        public bool isPicked
        {
            get => _isPicked;
            set
            {
                if (_isPicked == value) return;
                _isPicked = value;
                notify(nameof(isPicked));
            }
        }

        /// <summary>좌석 이동 드래그 출발지 표시.</summary>
        public bool isMoveSource
        {
            get => _isMoveSource;
            set
            {
                if (_isMoveSource == value) return;
                _isMoveSource = value;
                notify(nameof(isMoveSource));
            }
        }

        /// <summary>좌석 이동 드래그 목적지 표시.</summary>
        public bool isMoveTarget
        {
            get => _isMoveTarget;
            set
            {
                if (_isMoveTarget == value) return;
                _isMoveTarget = value;
                notify(nameof(isMoveTarget));
            }
        }

        /// <summary>겹친 타일 중 활성 타일을 맨 앞으로 올리는 안정 순서.</summary>
        public int zIndex
        {
            get => _zIndex;
            set
            {
                if (_zIndex == value) return;
                _zIndex = value;
                notify(nameof(zIndex));
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on the calling thread, and it does nothing when there are no subscribers because
        /// of the null-conditional invoke.
        /// </summary>
        private void notify(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// A null property name in PropertyChangedEventArgs tells WPF bindings that every property
        /// changed, which also covers the auto-properties that never raise their own event.
        /// </summary>
        public void notifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

        #endregion
    }
}
