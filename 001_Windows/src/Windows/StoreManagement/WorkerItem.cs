using System.ComponentModel;
using System.Windows;
using BelvoVex.Models;

namespace BelvoVex.Windows.StoreManagement
{
    /// <summary>
    /// One account in the staff list on the left side.
    /// </summary>
    public class WorkerItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _isSelectMode;

        /// <summary>Whether the mobile binding of this account is known yet.</summary>
        private bool _isMobileKnown;

        /// <summary>The bound mobile login, or null when none is bound.</summary>
        private string _mobileLoginId;

        public Account account { get; init; }

        /// <summary>
        /// The row text; the admin account is marked as such.
        /// </summary>
        public string displayName
        {
            get
            {
                return account._id == "admin"
                    ? $"{format(account)} (Admin)"
                    : format(account);
            }
        }

        /// <summary>"Name (id)" when a name is registered, "id" alone when it's empty.</summary>
        public static string format(Account account)
        {
            return string.IsNullOrWhiteSpace(account.getName())
                ? account._id
                : account.getName() + " (" + account._id + ")";
        }

        /// <summary>For the hover tooltip; null while the account has no phone.</summary>
        public string phone => string.IsNullOrWhiteSpace(account.getPhone()) ? null : account.getPhone();
        public bool hasPhone => !string.IsNullOrWhiteSpace(account.phone);

        /// <summary>Sets the mobile binding state and tells the row.</summary>
        public void setMobile(bool isKnown, string loginId)
        {
            if (_isMobileKnown == isKnown && _mobileLoginId == loginId)
            {
                return;
            }
            _isMobileKnown = isKnown;
            _mobileLoginId = loginId;
            notify("mobileVisibility");
            notify("isMobileBound");
            notify("mobileText");
        }

        /// <summary>
        /// Whether a mobile login is bound to this account.
        /// </summary>
        public bool isMobileBound => _mobileLoginId != null;

        /// <summary>
        /// The bound mobile login, or the "Mobile_RowNone" text when nothing is bound.
        /// </summary>
        public string mobileText => _mobileLoginId == null
            ? L.i["Mobile_RowNone"]
            : L.i.f("Mobile_RowFormat", _mobileLoginId);
        public Visibility mobileVisibility => _isMobileKnown ? Visibility.Visible : Visibility.Collapsed;

        public void refreshMobileText() => notify("mobileText");

        /// <summary>Whether this account can be deleted at all. The admin account never can.</summary>
        public bool canDelete => account._id != "admin";

        public bool isSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                notify("isSelected");
            }
        }

        public bool isSelectMode
        {
            get { return _isSelectMode; }
            set
            {
                if (_isSelectMode == value)
                {
                    return;
                }
                _isSelectMode = value;
                notify("editVisibility");
                notify("deleteVisibility");
            }
        }

        public Visibility editVisibility => _isSelectMode ? Visibility.Collapsed : Visibility.Visible;

        public Visibility deleteVisibility => (!_isSelectMode && canDelete) ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler PropertyChanged;
        private void notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
