/*
 * A bindable row for the member-assignment list. The identity fields are set once when the row is
 * created. Only isSelected can change afterwards, and each real change raises PropertyChanged so
 * the bound checkbox stays in step.
 */
using System.ComponentModel;

namespace BelvoVex.Windows
{
	/// <summary>회원 배정 팝업의 한 줄 — 체크 상태가 바뀌면 알린다.</summary>
	public class MemberAssignItem : INotifyPropertyChanged
	{
		public string _id { get; init; } = "";
		public string loginId { get; init; } = "";
		public string name { get; init; } = "";
		public string groupId { get; init; } = "";
		public string groupName { get; init; } = "";
		public string registerDateText { get; init; } = "";

		private bool _isSelected;
		public bool isSelected
		{
			get => _isSelected;
			set
			{
				// Setting the same value again returns here without raising a change event.
				if (_isSelected == value) return;
				_isSelected = value;
				notify ();
			}
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		private void notify ([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
			=> PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
	}
}
