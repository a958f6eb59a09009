/*
 * Renders a revenue summary as three value cards (total, PC, product) and a tile list with one
 * tile per payment method, followed by a given-back tile. render() stores its arguments so that
 * applyLanguage() can redraw with the same data after a language switch. renderEmpty() clears the
 * stored totals, so applyLanguage() does nothing after it. isPeriodView recolours the total card
 * on load, shows share-of-total lines in the PC and product cards instead of change lines, and
 * adds a share to each method tile. Change lines compare against an optional baseline and stay
 * hidden when either the baseline or its label key is missing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelvoVex.Utils;
using Lanrenor;

namespace BelvoVex.Controls
{
	// 매출 3칸(합계/PC/상품)과 결제수단별 타일. 데이터(RevenueTotals)만 받아 그리며,
	// 기간 보기는 isPeriodView로 켠다.
	public partial class SalesSummaryView
	{
		// 켜면 합계 카드 색을 바꾸고, 결제수단 타일·PC/상품 칸에 비중(%)을 함께 보여 준다.
		public bool isPeriodView { get; set; }

		/// <summary>
		/// Holds the last data passed to render(). It is null before the first render() and after
		/// renderEmpty(), and while it is null applyLanguage() returns without drawing.
		/// </summary>
		private RevenueTotals? _totals;

		// applyLanguage()로 다시 그릴 때 그대로 쓰기 위해 참고값과 그 기준명을 보관한다.
		// null이면 비교 없음.
		private RevenueTotals? _baseline;
		private string? _baselineLabelKey;

		public SalesSummaryView()
		{
			InitializeComponent();
			// isPeriodView can only be assigned after the constructor runs, so the colour change
			// waits for Loaded.
			Loaded += onLoaded;
		}

		public void applyLanguage()
		{
			if (_totals == null) return;
			render(_totals, _baseline, _baselineLabelKey);
		}

		private void onLoaded(object sender, RoutedEventArgs e)
		{
			// The ordinary view keeps the colours from the XAML.
			if (!isPeriodView) return;

			cardTotal.Background = brush("#1C2B4A");
			lblTotalCaption.Foreground = brush("#9DB2D8");
			lblTotalValue.Foreground = brush("#FFFFFF");
			lblTotalSub.Foreground = brush("#9DB2D8");
		}

		// baseline/baselineLabelKey는 비교할 이전 참고값(선택) — null이면 증감을 표시하지 않는다.
		public void render(RevenueTotals totals, RevenueTotals? baseline, string? baselineLabelKey)
		{
			_totals = totals;
			_baseline = baseline;
			_baselineLabelKey = baselineLabelKey;

			lblTotalValue.Text = Money.format(totals.total) + " ₫";
			lblPcValue.Text = Money.format(totals.pc) + " ₫";
			lblProductValue.Text = Money.format(totals.product) + " ₫";

			// The total card gets a change line in both views, but only when a baseline and label
			// key are given.
			renderDelta(lblTotalSub, totals.total, baseline?.total, baselineLabelKey);

			if (isPeriodView)
			{
				// 기간 보기에선 PC/상품 칸에 증감 대신 합계 대비 비중을 보여 준다
				lblPcSub.Text = L.i.f("Revenue_ShareFormat", share(totals.getShare(totals.pc)));
				lblProductSub.Text = L.i.f("Revenue_ShareFormat", share(totals.getShare(totals.product)));
				lblPcSub.Visibility = Visibility.Visible;
				lblProductSub.Visibility = Visibility.Visible;
			}
			else
			{
				renderDelta(lblPcSub, totals.pc, baseline?.pc, baselineLabelKey);
				renderDelta(lblProductSub, totals.product, baseline?.product, baselineLabelKey);
			}

			renderMethods(totals);
		}

		private void renderDelta(TextBlock label, long value, long? baseline, string? baselineLabelKey)
		{
			if (baseline == null || string.IsNullOrEmpty(baselineLabelKey))
			{
				label.Text = "";
				label.Visibility = Visibility.Collapsed;
				return;
			}

			label.Visibility = Visibility.Visible;
			var label2 = L.i[baselineLabelKey];

			// A zero baseline would divide by zero, so a dash is shown in place of a percentage.
			if (baseline.Value == 0)
			{
				// "증가율로 따질 기준이 없다"는 뜻의 짧은 표시
				label.Text = "— " + label2;
				label.Foreground = brush(isPeriodView ? "#9DB2D8" : "#9DAEC4");
				return;
			}

			// 기준이 음수여도 같은 부호 규칙이 되도록 절대값으로 나눈다.
			var changeRate = (value - baseline.Value) * 100.0 / Math.Abs(baseline.Value);
			// For example, value 120 against baseline 100 gives 20, shown as "▲ 20.0%", and value
			// 80 gives -20, shown as "▼ 20.0%". No change counts as up.
			var isUp = changeRate >= 0;
			label.Text = (isUp ? "▲" : "▼") + " " + share(Math.Abs(changeRate)) + "% " + label2;
			// The lighter green and red are used only for the total label in period view, where
			// they sit on the dark card set in onLoaded.
			label.Foreground = isPeriodView && label == lblTotalSub
				? brush(isUp ? "#5FD08A" : "#F09A8A")
				: brush(isUp ? "#2E9E5B" : "#C0392B");
		}

		private void renderMethods(RevenueTotals totals)
		{
			var list = new List<SalesTile>();

			// Tiles follow the order of Revenue.methodsInOrder. Each int is cast to PayMethod for
			// the amount and count lookups but passed to getName as an int.
			foreach (int method in Revenue.methodsInOrder)
			{
				var amount = totals.getAmount((PayMethod)method);
				list.Add(new SalesTile {
					caption = PayMethods.getName(method),
					valueText = Money.format(amount) + " ₫",
					subText = isPeriodView
						? L.i.f("Revenue_CountShareFormat", count(totals.getCount((PayMethod)method)), share(totals.getShare(amount)))
						: L.i.f("Revenue_CountFormat", count(totals.getCount((PayMethod)method)))
				});
			}

			// The given-back tile is always added last, with its own warm colours and a count but
			// no share.
			list.Add(new SalesTile {
				caption = L.i["Revenue_GivenBack"],
				valueText = Money.format(totals.givenBack) + " ₫",
				subText = L.i.f("Revenue_GivenBackSubFormat", count(totals.givenBackCount)),
				background = "#FDF0EC",
				borderBrush = "#F0C9BC",
				captionForeground = "#B4593C",
				valueForeground = "#C0392B"
			});

			// Assigning a new list replaces every tile at once.
			listMethods.ItemsSource = list;
		}

		// 보여 줄 데이터가 없을 때 칸을 비우고 타일을 지운다.
		public void renderEmpty()
		{
			// With _totals cleared, a later applyLanguage() leaves these dashes in place.
			_totals = null;

			lblTotalValue.Text = "-";
			lblPcValue.Text = "-";
			lblProductValue.Text = "-";

			var labels = new[] { lblTotalSub, lblPcSub, lblProductSub };
			foreach (var label in labels)
			{
				label.Text = "";
				label.Visibility = Visibility.Collapsed;
			}

			listMethods.ItemsSource = null;
		}

		/// <summary>
		/// Invariant culture keeps the separators fixed whatever the machine locale, so 1234567
		/// becomes "1,234,567".
		/// </summary>
		private static string count(long value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

		/// <summary>
		/// The value is rounded to one decimal with a dot, so 12.345 becomes "12.3".
		/// </summary>
		private static string share(double value) => value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

		private static SolidColorBrush brush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
	}
}
