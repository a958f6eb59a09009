/*
 * Shows the average seat utilization as text and as a proportional bar, plus a 24-slot hourly bar
 * chart. Rates are percentages, but chart values are integer tenths of a percent, so the chart's
 * fixed maximum of 100% is 1000. render() falls back to renderEmpty() with a message key when
 * there are no seats or no record. Whichever state was last drawn is stored so that
 * applyLanguage() can rebuild it. Hours that were not observed become blank bars rather than zero
 * bars.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using BelvoVex.Utils;
using Lanrenor;

namespace BelvoVex.Controls
{
	// 좌석 평균 가동률과 시간대별(0~23시) 가동률 막대를 보여 준다.
	public partial class UtilizationView
	{
		// 막대 값은 0.1% 단위 정수로 다룬다.
		private const long _scale = 10;  // % x10 = 10^-1 %
		private UtilizationTotals? _totals;
		private bool _isPeriod;
		// renderEmpty() 뒤에도 applyLanguage()에서 다시 그릴 수 있도록 메시지 키를 보관한다.
		private string? _messageKey;

		public UtilizationView()
		{
			InitializeComponent();
			chart.fixedMax = 100 * _scale;  // 가동률(%)이 가질 수 있는 최대값
			chart.visibleSlots = 24;  // 0~23시 전부
			// A chart value of 725 shows as "72.5%", while 700 drops the decimal and shows as
			// "70%".
			chart.formatValue = v => percent(v / (double)_scale, v % _scale == 0 ? "0" : "0.0");
		}

		public void applyLanguage()
		{
			if (_totals != null)
			{
				render(_totals, _isPeriod);
				return;
			}

			if (_messageKey != null)
			{
				renderEmpty(_messageKey);
				return;
			}

			// With neither data nor a message the view has not been drawn yet, so only the chart
			// refreshes its own text.
			chart.applyLanguage();
		}

		public void render(UtilizationTotals totals, bool isPeriod)
		{
			// The seat check runs first, so zero seats report that message even when there is also
			// no record.
			if (totals.seats == 0)
			{
				renderEmpty("Utilization_NoSeats");
				return;
			}

			if (!totals.hasRecord)
			{
				renderEmpty("Utilization_NoRecord");
				return;
			}

			_totals = totals;
			_isPeriod = isPeriod;
			// Clearing the message key sends applyLanguage() down the data path.
			_messageKey = null;
			lblMessage.Visibility = System.Windows.Visibility.Collapsed;

			var average = totals.averageRate;
			lblRate.Text = percent(average);
			// setBar expects a ratio from 0 to 1 and clamps it, so an average above 100% fills the
			// bar.
			setBar(average / 100.0);
			lblSeats.Text = L.i.f("Utilization_SeatsFormat", count(totals.seats));

			chart.setData(Enumerable.Range(0, 24)
				.Select(hour => buildPoint(totals, hour, isPeriod))
				.ToList());
		}

		public void renderEmpty(string messageKey)
		{
			// Storing the key without totals lets applyLanguage() show this same message in the
			// new language.
			_totals = null;
			_messageKey = messageKey;
			lblMessage.Text = L.i[messageKey];
			lblMessage.Visibility = System.Windows.Visibility.Visible;

			lblRate.Text = "-";
			setBar(0);
			lblSeats.Text = "";

			// 시간대도 전부 빈칸으로 보여 준다(값 0으로 채우지 않음).
			chart.setData(Enumerable.Range(0, 24)
				.Select(hour => new BarChartPoint { label = hourLabel(hour), isBlank = true })
				.ToList());
		}

		// 관측하지 않은 시간대는 0%가 아닌 빈칸으로 둔다.
		private static BarChartPoint buildPoint(UtilizationTotals totals, int hour, bool isPeriod)
		{
			var label = hourLabel(hour);

			if (!totals.isObserved(hour))
				return new BarChartPoint { label = label, isBlank = true };

			var rate = totals.getRate(hour);
			// Period tips show the average seats used and the observed-day count for the hour.
			// Today tips show the raw used count for the hour.
			var tip = isPeriod
				? L.i.f("Utilization_BarTipPeriodFormat", label, percent(rate), totals.getAverageUsed(hour).ToString("0.0", CultureInfo.InvariantCulture), count(totals.seats), count(totals.observedDays[hour]))
				: L.i.f("Utilization_BarTipTodayFormat", label, percent(rate), count(totals.usedPoints[hour]), count(totals.seats));

			// For example, a rate of 37.25 becomes 372.5 and rounds away from zero to 373, which
			// displays as "37.3%".
			return new BarChartPoint { label = label, tooltip = tip, value = (long)Math.Round(rate * _scale, MidpointRounding.AwayFromZero) };
		}

		private void setBar(double ratio)
		{
			// Two star columns split the width, so a ratio of 0.3 gives 0.3* filled and 0.7*
			// remaining.
			ratio = Math.Clamp(ratio, 0, 1);
			colFilled.Width = new System.Windows.GridLength(ratio, System.Windows.GridUnitType.Star);
			colRest.Width = new System.Windows.GridLength(1 - ratio, System.Windows.GridUnitType.Star);
		}

		private static string hourLabel(int hour) => L.i.f("Utilization_HourFormat", hour.ToString(CultureInfo.InvariantCulture));

		private static string percent(double value, string format = "0.0") => value.ToString(format, CultureInfo.InvariantCulture) + "%";

		private static string count(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
	}
}
