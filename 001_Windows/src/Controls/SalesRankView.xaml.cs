/*
 * Shows three sales rankings (products, charge amounts and combos) from one SalesRanks result,
 * with each row shaped as a SalesRankItem and the top three badges highlighted. The view holds
 * either the last ranks or the key of a failure message, never both: repaint clears the key and
 * renderEmpty clears the ranks. applyLanguage uses that state to redraw without reading the
 * database. The detail buttons reload the full rows for one ranking, together with staff names,
 * and open a modal window with the same member label.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Lanrenor;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Windows;
using norveRio;

namespace BelvoVex.Controls
{
    /// <summary>판매 랭킹 목록의 한 줄 표시 내용(순위·이름·금액·보조 문구·순위 배지 색)</summary>
    public class SalesRankItem
    {
        public string rankText { get; init; } = "";
        public string name { get; init; } = "";
        public string valueText { get; init; } = "";
        public string subText { get; init; } = "";
        /// <summary>
        /// These defaults are the colours buildRank gives ranks below the top three.
        /// </summary>
        public string rankBackground { get; init; } = "#C7D2E0";
        public string rankForeground { get; init; } = "#5A6B82";
    }

    public partial class SalesRankView : UserControl
    {
        /// <summary>
        /// Each key serves twice: as the list's empty text and as the alert shown when its detail
        /// button is pressed with no rows.
        /// </summary>
        private const string _emptyProductKey = "DailySales_EmptyProduct";
        private const string _emptyChargeKey = "DailySales_EmptyCharge";
        private const string _emptyComboKey = "DailySales_EmptyCombo";

        private SalesRanks? _ranks;
        /// <summary>상세 창에 넘길 회원 조건 라벨. 없으면 null.</summary>
        private string? _memberLabel;
        private string _failKey = "";

        public SalesRankView()
            => InitializeComponent();

        /// <summary>언어를 바꾸면 저장해 둔 집계로 목록·빈 상태 문구를 다시 그린다(DB를 다시 읽지 않는다).</summary>
        public void applyLanguage()
        {
            // A failure is checked first because renderEmpty leaves _ranks null; repainting it
            // would otherwise be skipped and the message would stay in the old language.
            if (_failKey.Length > 0)
            {
                renderEmpty(_failKey);
            }
            else if (_ranks != null)
            {
                repaint(_ranks);
            }
        }

        /// <summary>
        /// 집계를 받아 목록을 그린다. memberLabel은 화면별 회원 조건을 실어 상세 창이 같은 문구를 읽게 한다.
        /// </summary>
        public void render(SalesRanks ranks, string? memberLabel = null)
        {
            // The member label is stored only here, so a repaint triggered by a language change
            // keeps the label from the last render.
            _memberLabel = memberLabel;
            repaint(ranks);
        }

        private void repaint(SalesRanks ranks)
        {
            _ranks = ranks;
            _failKey = "";
            renderProducts(ranks.products);
            renderCharges(ranks.charges);
            renderCombos(ranks.combos);
        }

        private void renderProducts(List<ProductSaleRank> ranks)
        {
            var items = new List<SalesRankItem>(ranks.Count);
            for (var i = 0; i < ranks.Count; i++)
            {
                items.Add(buildRank(i, ranks[i].name,
                    $"{Money.format(ranks[i].amount)} ₫",
                    L.i.f("DailySales_QtyFormat", count(ranks[i].quantity))));
            }
            renderRank(listProductRank, lblProductRankEmpty, L.i[_emptyProductKey], items);
        }

        private void renderCharges(List<ChargeAmountRank> ranks)
        {
            var items = new List<SalesRankItem>(ranks.Count);
            for (var i = 0; i < ranks.Count; i++)
            {
                // Charge rows have no name of their own; the formatted unit amount is used as the
                // row title.
                items.Add(buildRank(i,
                    L.i.f("DailySales_ChargeUnitFormat", Money.format(ranks[i].unitAmount)),
                    $"{Money.format(ranks[i].total)} ₫",
                    L.i.f("Revenue_CountFormat", count(ranks[i].count))));
            }
            renderRank(listChargeRank, lblChargeRankEmpty, L.i[_emptyChargeKey], items);
        }

        private void renderCombos(List<ComboSaleRank> ranks)
        {
            var items = new List<SalesRankItem>(ranks.Count);
            for (var i = 0; i < ranks.Count; i++)
            {
                items.Add(buildRank(i, ranks[i].comboName,
                    $"{Money.format(ranks[i].amount)} ₫",
                    L.i.f("DailySales_ComboCountFormat", count(ranks[i].count))));
            }
            renderRank(listComboRank, lblComboRankEmpty, L.i[_emptyComboKey], items);
        }

        /// <summary>
        /// The invariant culture keeps group separators fixed whatever the UI locale, so 1234567
        /// always shows as "1,234,567".
        /// </summary>
        private static string count(long value)
            => value.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>
        /// The empty text is always set but shown only when the list has no items.
        /// </summary>
        private static void renderRank(ItemsControl list, TextBlock label, string emptyText, List<SalesRankItem> items)
        {
            list.ItemsSource = items;
            label.Text = emptyText;
            label.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static SalesRankItem buildRank(int index, string name, string valueText, string subText)
        {
            // The index is zero-based: indices 0 to 2 show ranks "1" to "3" on the dark badge, and
            // index 3 shows "4" with the default colours.
            var first = index < 3;
            return new SalesRankItem
            {
                rankText = (index + 1).ToString(),
                name = string.IsNullOrEmpty(name) ? "-" : name,
                valueText = valueText,
                subText = subText,
                rankBackground = first ? "#1C2B4A" : "#C7D2E0",
                rankForeground = first ? "#FFFFFF" : "#5A6B82"
            };
        }

        /// <summary>로딩 실패 — 이전 값을 지우고 빈 상태만 보인다(실패는 예외가 아니라 이 안전상태로 처리)</summary>
        public void renderEmpty(string messageKey)
        {
            _failKey = messageKey;
            _ranks = null;
            foreach (var (list, label) in new (ItemsControl, TextBlock)[]
                     {
                         (listProductRank, lblProductRankEmpty),
                         (listChargeRank, lblChargeRankEmpty),
                         (listComboRank, lblComboRankEmpty)
                     })
            {
                // Clearing ItemsSource removes rows from an earlier success, so only the failure
                // message is visible in all three lists.
                list.ItemsSource = null;
                label.Text = L.i[messageKey];
                label.Visibility = Visibility.Visible;
            }
        }

        private async void onDetailClick(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            // The button's Tag must hold a SalesRankKind; any value other than Product or Charge
            // is handled as combos.
            var kind = (SalesRankKind)((FrameworkElement)sender).Tag;
            var ranks = _ranks;
            // 실패 상태에서 눌리면 이유를 알려준다 — 데이터 없이 빈 목록 창을 열지 않는다
            if (ranks == null)
            {
                // With no ranks and no failure key, which happens before the first render, a
                // general load-failed message is shown.
                Alert.info(owner, L.i[_failKey.Length > 0 ? _failKey : "Revenue_LoadFailed"]);
                return;
            }
            var (count, emptyKey) = kind switch
            {
                SalesRankKind.Product => (ranks.products.Count, _emptyProductKey),
                SalesRankKind.Charge => (ranks.charges.Count, _emptyChargeKey),
                _ => (ranks.combos.Count, _emptyComboKey)
            };
            // An empty ranking is reported with its own empty text instead of opening an empty
            // detail window.
            if (count == 0)
            {
                Alert.info(owner, L.i[emptyKey]);
                return;
            }

            // The query comes from the ranks snapshot, so the detail covers the same period and
            // staff filter as the lists on screen.
            var query = ranks.query;
            List<SalesRankDetailRow> rows;
            Dictionary<string, string> staffNames;
            try
            {
                // 전체 판매 건을 다시 조회하는 무거운 작업이라 비동기로 (UI에서 DB 금지)
                (rows, staffNames) = await Busy.runAsync(owner, L.i["RankDetail_Busy"], async () =>
                {
                    // Both loads start before either is awaited, so they run concurrently; after
                    // WhenAll the Result reads return at once because both tasks are already done.
                    var detailTask = SalesRanking.getDetailAsync(kind, query);
                    var staffTask = StaffFilter.loadAsync("Sales");
                    await Task.WhenAll(detailTask, staffTask);
                    return (detailTask.Result, staffTask.Result.Item2);
                });
            }
            catch (Exception ex)
            {
                wLogger.log(ex,
                    $"[Sales] Failed to load the sales ranking detail. (kind={kind} from={query.from:yyyy-MM-dd} " +
                    $"to={query.to:yyyy-MM-dd} staff={query._counterAccountId ?? "all"} member={_memberLabel ?? "all"})");
                Alert.info(owner, L.i["Revenue_LoadFailed"]);
                return;
            }
            // No staff id means all staff. An id missing from the loaded names falls back to the
            // raw id instead of throwing.
            var staffLabel = string.IsNullOrEmpty(query._counterAccountId)
                ? L.i["Common_All"]
                : staffNames.GetValueOrDefault(query._counterAccountId, query._counterAccountId);
            var window = new SalesRankDetailWindow(kind, query, rows, staffLabel, _memberLabel)
            {
                Owner = owner
            };
            window.ShowDialog();
        }
    }
}
