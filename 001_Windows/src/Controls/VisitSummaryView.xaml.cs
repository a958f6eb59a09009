/*
 * Fills visit statistics into a store panel and a member panel. The isMemberView setter shows one
 * panel and collapses the other. render() writes both panels every time, so switching views needs
 * no redraw. The last totals or the last message key is kept so that applyLanguage() can redraw
 * the same state.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Utils;
using Lanrenor;

namespace BelvoVex.Controls
{
	// 방문자·재방문율·하루 평균 이용시간과 금액을 매장 보기 또는 회원 보기로 보여 준다.
	public partial class VisitSummaryView
	{
		private bool _isMemberView;
		private VisitTotals? _totals;
		// renderEmpty() 뒤에 언어를 바꿔도 같은 메시지를 다시 그릴 수 있도록 메시지 키를 보관한다.
		private string? _messageKey;

		public bool isMemberView
		{
			get { return _isMemberView; }
			set
			{
				// Only visibility changes here, and nothing is re-rendered, because render()
				// already fills both panels.
				_isMemberView = value;
				// 매장·회원 보기를 같은 XAML 안에 두고 표시만 바꾼다
				panelStore.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
				panelMember.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public VisitSummaryView()
		{
			InitializeComponent();
		}

		public void applyLanguage()
		{
			if (_totals != null)
			{
				render(_totals);
				return;
			}

			// 아직 그린 데이터가 없으면 renderEmpty()로 보관해 둔 메시지 키를 그대로 되살린다.
			if (_messageKey != null)
				renderEmpty(_messageKey);
		}

		public void render(VisitTotals totals)
		{
			_totals = totals;
			_messageKey = null;
			lblMessage.Visibility = Visibility.Collapsed;

			// Math.Round defaults to rounding half to even, so 90.5 minutes becomes 90 and 91.5
			// becomes 92.
			var avgTime = Lanrenor.ComboText.formatDuration((long)Math.Round(totals.avgDailyMinutes));
			var avgAmount = Money.format((long)Math.Round(totals.avgDailyAmount)) + " ₫";

			lblVisitors.Text = L.i.f("Visit_PeopleFormat", count(totals.visitors));
			lblVisitorsSub.Text = L.i.f("Visit_VisitsSubFormat", count(totals.visits));
			// The rate is shown with one decimal in invariant culture, so 33.333 appears as
			// "33.3%".
			lblRevisit.Text = totals.revisitRate.ToString("0.0", CultureInfo.InvariantCulture) + "%";
			lblRevisitSub.Text = L.i.f("Visit_RevisitSubFormat", count(totals.revisitors));
			lblAvgTime.Text = avgTime;
			lblAvgAmount.Text = avgAmount;

			lblMemberVisits.Text = L.i.f("Visit_TimesFormat", count(totals.visits));
			lblMemberVisitsSub.Text = L.i.f("Visit_VisitDaysSubFormat", count(totals.visitDays));
			lblMemberAvgTime.Text = avgTime;
			lblMemberAvgAmount.Text = avgAmount;
		}

		public void renderEmpty(string messageKey)
		{
			_totals = null;
			_messageKey = messageKey;
			lblMessage.Text = L.i[messageKey];
			lblMessage.Visibility = Visibility.Visible;

			var labels = new[] { lblVisitors, lblRevisit, lblAvgTime, lblAvgAmount, lblMemberVisits, lblMemberAvgTime, lblMemberAvgAmount };
			foreach (var label in labels)
			{
				label.Text = "-";
			}

			// The secondary lines are emptied rather than dashed, so only the main values show a
			// placeholder.
			lblVisitorsSub.Text = "";
			lblRevisitSub.Text = "";
			lblMemberVisitsSub.Text = "";
		}

		/// <summary>
		/// This gives the same invariant grouping as in the other views, so 12000 becomes "12,000".
		/// </summary>
		private static string count(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
	}
}
