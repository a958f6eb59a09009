using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using norveRio;

using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows.Notification
{
    /// <summary>
    /// 하드웨어 변경 알림 창에서 한 줄의 디테일 행.
    /// </summary>
    public class HardwareChangeDetailLine
    {
        public string partText { get; init; } = "";
        public string beforeText { get; init; } = "";
        public string afterText { get; init; } = "";
        public string kindText { get; init; } = "";

        // 부품이 사라진(Removed) 행 표시용
        public bool isRemoved { get; init; }

        // 전후 값이 모두 비면 값 줄을 숨긴다
        public Visibility valueVisibility => beforeText.Length + afterText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 좌석 하드웨어 변경 알림 창을 표시하고 확인 기록을 저장한다.
    /// </summary>
    public partial class HardwareChangeWindow : Window
    {
        // 이 창이 보여 주는 변경 레코드
        private readonly HardwareChange _change;

        // 중복 확인 방지
        private bool _isConfirming;
        public HardwareChangeWindow(HardwareChangeItem item)
        {
            InitializeComponent();

            _change = item.source;

            lblSeat.Text = item.seatText;
            lblDetected.Text = item.detectedText;
            lblLastUser.Text = item.lastUserText;
            lblLastEnd.Text = item.lastEndText;

            // 바뀐 항목 — 항목이 없는 레코드는 '상세 없음' 한 줄을 보인다
            List<HardwareDiffEntry> entries = _change.getEntries();
            // The placeholder line sets only partText, so its before/after texts stay empty and
            // valueVisibility collapses its value line.
            listChanges.ItemsSource = entries.Count > 0
                                    ? entries.Select(e => new HardwareChangeDetailLine
                                    {
                                        partText = HardwareDiff.getPartName(e.part),
                                        beforeText = HardwareDiff.getSideText(e.before),
                                        afterText = HardwareDiff.getSideText(e.after),
                                        kindText = HardwareDiff.getKindName(e.kind),
                                        isRemoved = e.kind == HardwareChangeKind.Removed
                                    }).ToList()
                                    : new List<HardwareChangeDetailLine> { new() { partText = L.i["HwChange_NoDetail"] } };

            // 이미 확인된 것을 다시 연 경우의 화면
            if (_change.isConfirmed())
            {
                cardConfirmed.Visibility = Visibility.Visible;
                // Assumes a confirmed record always carries confirmedAt; a missing confirmer name
                // falls back to the unknown label.
                lblConfirmed.Text = (_change._confirmedBy ?? L.i["Common_Unknown"]) + " · " +
                                    HardwareChangePanel.formatTime(_change.confirmedAt!.Value);

                // With the confirm button hidden, the default moves to the cancel button so Enter
                // closes the window instead of targeting a hidden button.
                btnConfirm.Visibility = Visibility.Collapsed;
                btnConfirm.IsDefault = false;
                btnCancel.IsDefault = true;

                lblConfirmNote.Visibility = Visibility.Collapsed;
                btnCancel.Content = L.i["Common_Close"];
            }
        }

        // 닫기 — 저장 없이 닫는다
        private void onCancelClick(object sender, RoutedEventArgs e) => Close();

        // 확인 — 확인 시각과 확인자를 기록한다
        private async void onConfirmClick(object sender, RoutedEventArgs e)
        {
            // 이 창은 모달이라 연 뒤 권한이 바뀔 수 있으므로 쓰기 직전에도 확인
            if (!Permission.has("seat.hardwareConfirm"))
            {
                return;
            }

            // Without an id there is no record to update conditionally on the server.
            if (_isConfirming || string.IsNullOrEmpty(_change._id))
            {
                return;
            }

            string title = L.i["HwChange_DetailTitle"];

            if (!Global.isDbReady)
            {
                Alert.info(this, L.i["Common_DbNotReady"], title);
                return;
            }

            // 확인자 — 로그인 계정이 없으면 null
            string? staffId = Global.currentAccount?._id;
            // Set before the await so a second click while the busy overlay runs returns early;
            // the finally block clears it on success and failure alike.
            _isConfirming = true;
            bool won;
            try
            {
                // 조건부 갱신 — 이미 다른 곳에서 확인했으면 false를 돌려준다
                won = await Busy.runAsync(this, L.i["HwChange_BusyConfirming"], () => HardwareChange.confirmAsync(_change._id!, staffId, DateTime.UtcNow));
            }
            catch (Exception ex)
            {
                // Returning here keeps the window open and the cache entry in place, so the user
                // can try again.
                wLogger.log(ex, $"[Hardware] Failed to confirm a hardware change. (id={_change._id})");

                Alert.info(this, L.i["HwChange_ConfirmFailed"], title);
                return;
            }
            finally
            {
                _isConfirming = false;
            }

            // 서버 반영이 확인된 뒤에만 로컬 캐시에서 지운다
            HardwareChangeCache.remove(_change._id!);

            if (won)
            {
                // Invariant culture keeps the seat number format in the log independent of the UI
                // locale.
                wLogger.log($"[Hardware] Confirmed a hardware change. (id={_change._id}, seat={_change.seatNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}, by={staffId})");
            }
            else
            {
                // 다른 곳에서 먼저 확인함
                Alert.info(this, L.i["HwChange_AlreadyConfirmed"], title);
            }

            // Both outcomes close the dialog with a true result, since in either case the record
            // is now confirmed.
            DialogResult = true;
        }
    }
}
