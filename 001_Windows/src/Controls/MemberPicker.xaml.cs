using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelvoVex.Utils;

namespace BelvoVex.Controls
{
	/// <summary>
	/// 회원을 아이디 부분검색으로 고르는 재사용 검색기.
	/// 입력하는 동안 일치 회원을 보여 주고(한 명이면 Enter로 바로 선택) 확정되면 <see cref="selected"/>를 올린다.
	/// </summary>
	public partial class MemberPicker : UserControl
	{
		/// <summary>
		/// 회원이 확정(클릭·Enter·일치 1건)될 때 올라온다.
		/// </summary>
		public event Action<MemberLookupItem>? selected;

		/// <summary>
		/// loadAsync마다 새로 받는 회원목록(전체).
		/// </summary>
		private List<MemberLookupItem> _all = new();

		/// <summary>
		/// 현재 선택된 회원 — 필터 재구성 때 선택 강조를 유지하는 기준이다.
		/// </summary>
		private MemberLookupItem? _member;

		/// <summary>
		/// 프로그램이 후보 목록을 다시 구성하는 동안 SelectionChanged를 무시한다 — 화면에서 고른 회원을 다른 객체로 갈아 끼우지 않기 위함이다.
		/// </summary>
		private bool _isFiltering;

		/// <summary>
		/// 프로그램이 검색칸 글자를 대신 채우는 동안(확정될 때) TextChanged를 무시한다 — 후보 목록을 되그리지 않는다.
		/// </summary>
		private bool _isSettingText;

		public MemberPicker()
		{
			InitializeComponent();
		}

		/// <summary>
		/// 회원목록을 받아 둔다 — 후보 목록은 입력하는 동안 <see cref="MemberLookup.filter"/>로 바로 구성된다.
		/// </summary>
		public async Task loadAsync()
		{
			List<MemberLookupItem> items = await Busy.runAsync(Window.GetWindow(this), L.i["MemberSales_BusyMembers"],
				() => MemberLookup.loadAsync(null));

			// _all is replaced as a whole. An already selected member is still highlighted later
			// because it is matched by _id.
			_all = items;
		}

		/// <summary>아이디(대소문자 무시)로 회원을 골라 선택 흐름(<see cref="selected"/>)을 부른다. 일치 회원이 없으면 false.</summary>
		public bool selectById(string accountId)
		{
			// Ids are compared ignoring case, and the first match wins if several ids differ only
			// in case.
			MemberLookupItem? match = _all.FirstOrDefault(i => string.Equals(i._id, accountId, StringComparison.OrdinalIgnoreCase));

			if (match == null)
			{
				return false;
			}

			selectMember(match);
			return true;
		}

		/// <summary>선택된 회원과 후보 목록을 비워 처음 상태로 돌린다.</summary>
		public void clear()
		{
			_member = null;
			// This stops the cleared text from rebuilding the candidate list through
			// onSearchChanged.
			_isSettingText = true;

			try
			{
				txtSearch.Text = "";
			}
			finally
			{
				_isSettingText = false;
			}

			_isFiltering = true;

			try
			{
				// SelectionChanged raised by dropping the item source is ignored, so no member is
				// selected while clearing.
				listCandidates.ItemsSource = null;
				listCandidates.SelectedItem = null;
			}
			finally
			{
				_isFiltering = false;
			}

			candidateBox.Visibility = Visibility.Collapsed;
			lblCandidateHint.Visibility = Visibility.Collapsed;
		}
		#region events

		/// <summary>입력할 때마다 후보 목록을 다시 구성한다.</summary>
		private void onSearchChanged(object sender, TextChangedEventArgs e)
		{
			// 생성자의 InitializeComponent가 채우는 TextChanged는 후보 목록(listCandidates)이 아직 만들어지기 전에 온다.
			if (listCandidates == null)
			{
				return;
			}

			if (_isSettingText)
			{
				return;
			}

			renderCandidates();
		}

		private void onSearchKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Enter)
			{
				return;
			}

			e.Handled = true;
			pickSingleOrShow();
		}

		/// <summary>검색(돋보기) 버튼 — Enter와 같게 일치 1건이면 곧바로 고른다(1건이 아니면 목록만 펼침).</summary>
		private void onSearchClick(object sender, RoutedEventArgs e)
		{
			pickSingleOrShow();
		}

		/// <summary>입력칸의 현재 글자로 일치 회원을 추려, 정확히 한 명이면 그 회원을 고르고 아니면 목록을 펼친다(Enter·검색 버튼 공용).</summary>
		private void pickSingleOrShow()
		{
			List<MemberLookupItem> matches = renderCandidates();

			// With zero or several matches, nothing is chosen and the candidate list is left for a
			// manual pick.
			if (matches.Count == 1)
			{
				selectMember(matches[0]);
			}
		}

		/// <summary>
		/// 후보 목록을 현재 글자로 다시 구성하고, 일치 건수를 돌려준다 — 입력칸이 비어 있지 않으면 후보 목록을 펼친다.
		/// </summary>
		private List<MemberLookupItem> renderCandidates()
		{
			List<MemberLookupItem> matches = MemberLookup.filter(_all, txtSearch.Text, 50);

			_isFiltering = true;

			try
			{
				listCandidates.ItemsSource = matches;

				if (_member != null)
				{
					// The match is by _id, not by reference, so the highlight survives a loadAsync
					// that replaces _all with new objects.
					listCandidates.SelectedItem = matches.FirstOrDefault(i => i._id == _member._id);
				}
			}
			finally
			{
				_isFiltering = false;
			}

			// A blank or whitespace-only entry hides the candidate box whatever the match count.
			candidateBox.Visibility = txtSearch.Text.Trim().Length == 0 ? Visibility.Collapsed : Visibility.Visible;
			lblCandidateHint.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

			return matches;
		}

		/// <summary>목록을 직접 고르면(방향키로 이동할 때도) 텍스트를 그 아이디로 채우고 선택 흐름으로 넘어간다.</summary>
		private void onCandidateChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isFiltering)
			{
				return;
			}

			// Moving through the list with the arrow keys fires this on each step, so selected is
			// raised for every row passed.
			if (listCandidates.SelectedItem is MemberLookupItem member)
			{
				selectMember(member);
			}
		}

		/// <summary>선택 회원을 걸고 입력칸을 채운 뒤 목록을 접고 선택 흐름(<see cref="selected"/>)을 올린다.</summary>
		private void selectMember(MemberLookupItem item)
		{
			_member = item;
			_isSettingText = true;

			try
			{
				// The box shows loginId, while selectById compares against _id.
				txtSearch.Text = item.loginId;
				txtSearch.CaretIndex = txtSearch.Text.Length;
			}
			finally
			{
				_isSettingText = false;
			}

			candidateBox.Visibility = Visibility.Collapsed;

			selected?.Invoke(item);
		}
		#endregion events
	}
}
