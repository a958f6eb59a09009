using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using norveRio;

using BelvoVex.Controls;
using BelvoVex.Models;

namespace BelvoVex.Windows.ProductManagement
{
    /// <summary>
    /// 여러 상품에 주문 제한 시간을 일괄 적용하는 창이다.
    /// </summary>
    public partial class ProductOrderBlockWindow : Window
    {
        // 대상 이름을 확인창에 표시할 최대 개수
        private const int _maxNamesShown = 5;

        // 적용 대상
        private readonly List<Product> _targets;

        // 대상들이 현재 동일하게 설정돼 있는지
        private readonly bool _isUniform;

        // 중복 적용 가드
        private bool _isApplying;

        // 변경 저장 여부
        public bool isChanged { get; private set; }
        public ProductOrderBlockWindow(List<Product> targets)
        {
            InitializeComponent();

            _targets = targets;
            // Each target is compared with the first one; an empty list counts as not uniform, so
            // the mixed notice shows.
            _isUniform = targets.Count > 0 && targets.All(i => i.hasSameOrderBlock(targets[0]));

            // 대상이 많을 때는 이름을 일부만 보여주고 전체는 툴팁으로
            List<string> names = targets.Select(i => i.name).ToList();
            // With 7 names this shows the first 5 followed by ", …" and puts all 7 in the tooltip;
            // exactly 5 names get no ellipsis and no tooltip.
            string namesText = string.Join(", ", names.Take(_maxNamesShown)) + (names.Count > _maxNamesShown ? ", …" : "");
            lblTargets.Text = L.i.f("Product_OrderBlockTargetsFormat", names.Count, namesText);
            if (names.Count > _maxNamesShown)
            {
                lblTargets.ToolTip = string.Join("\n", names);
            }

            // 대상들이 동일하고 설정이 있을 때만 그 값으로 시작하고, 아니면 기본값으로 시작한다
            Product sample = targets.FirstOrDefault();
            // && binds tighter than ||: unlimited means there are no targets, or blocking is
            // disabled and no ranges remain after normalization.
            bool isUnlimited = sample == null || !sample.orderBlockEnabled && Lanrenor.OrderBlockTime.normalize(sample.orderBlockRanges).Count == 0;
            if (_isUniform && !isUnlimited)
            {
                // sample is non-null here because _isUniform requires at least one target.
                orderBlockEditor.set(sample.orderBlockEnabled, sample.orderBlockRanges);
            }
            else
            {
                // The default starts enabled with no ranges.
                orderBlockEditor.set(true, null);
            }

            // 대상들의 설정이 서로 다르면 알린다
            lblMixed.Visibility = _isUniform ? Visibility.Collapsed : Visibility.Visible;
        }

        // 적용 (즉시 반영) — 설정값을 검증한 뒤 대상 전체를 한 번에 갱신한다
        private async void onApplyClick(object sender, RoutedEventArgs e)
        {
            if (_isApplying)
            {
                return;
            }

            // 이 창은 모달이라 연 뒤 권한이 바뀔 수 있으므로 쓰기 직전에도 확인
            if (!Permission.has("product.edit"))
            {
                return;
            }

            // DB 미준비 — 일괄 갱신 불가
            if (!Global.isDbReady)
            {
                Alert.info(this, L.i["Common_DbNotReady"]);
                return;
            }

            // 설정값 검증 — 잘못된 값은 안내하고 멈춘다
            string error = orderBlockEditor.validate(out bool enabled, out List<Lanrenor.OrderBlockRange> ranges);
            // validate returns null when the values are valid.
            if (error != null)
            {
                Alert.info(this, error);
                return;
            }

            // 대상 id — 아직 저장하지 않은 상품 등은 id가 없으니 제외
            List<string> ids = _targets.Select(i => i._id).Where(i => !string.IsNullOrEmpty(i)).ToList();
            // If every target is unsaved, nothing is written and the window stays open without a
            // message.
            if (ids.Count == 0)
            {
                return;
            }

            string rangesText = Lanrenor.OrderBlockTime.format(ranges);
            // The counts come from ids, so unsaved targets are excluded from the number shown.
            string confirmText = enabled
                ? L.i.f("Product_OrderBlockConfirmOnFormat", ids.Count, rangesText)
                : L.i.f("Product_OrderBlockConfirmOffFormat", ids.Count);
            if (!Alert.confirm(this, confirmText, L.i["Product_OrderBlockTitle"]))
            {
                return;
            }

            // 설정이 서로 다른 대상들을 비활성화만 할 때는 각자의 기존 시간을 보존한다
            List<Lanrenor.OrderBlockRange> rangesToWrite = enabled || _isUniform ? ranges : null;

            // The guard and the disabled button stay set on success because the window closes;
            // only the failure path restores them.
            _isApplying = true;
            btnApply.IsEnabled = false;
            // DB 쓰기 실패(네트워크 끊김 등)는 알리고 다시 시도할 수 있게 둔다
            try
            {
                await Product.updateOrderBlockByIds(ids, enabled, rangesToWrite);
                wLogger.log($"[Product] Applied order-block times. (count={ids.Count}, enabled={enabled}, ranges={rangesText}, " +
                                                $"keepRanges={rangesToWrite == null})");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Product] Failed to apply order-block times. (count={ids.Count})");
                Alert.info(this, L.i["Product_OrderBlockApplyFailed"]);
                btnApply.IsEnabled = true;
                _isApplying = false;
                return;
            }

            // 감사 로그에는 개수와, 활성일 때만 적용한 시간을 기록
            SystemLog.write(SystemLogAction.ProductOrderBlockApplied,
                            target: ids.Count == 1 ? _targets[0].name : null,
                            texts: enabled ? new Dictionary<string, string> { ["ranges"] = rangesText } : null,
                            numbers: new Dictionary<string, long>
                            {
                                ["count"] = ids.Count,
                                ["enabled"] = enabled ? 1 : 0
                            });

            // Set only after the database write and the audit entry, so the caller sees a change
            // only when the write succeeded.
            isChanged = true;
            Close();
        }

        private void onCancelClick(object sender, RoutedEventArgs e) => Close();
    }
}
