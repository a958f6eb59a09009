/*
 * Edits a list of database servers, given as host and port, plus auth and replica-set fields, and
 * converts them to and from a DbSettings object. The servers collection is bound to the UI, and
 * every change to it recomputes whether each row may be removed, so the list never drops below one
 * entry. The password lives either in a masked PasswordBox or in a plain TextBox. Toggling copies
 * the value across, and reading or loading uses whichever box is currently active.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BelvoVex.Windows.SystemSettings {
    public partial class DbSettingsPanel : UserControl {
        /// <summary>
        /// The initial entry is added before the CollectionChanged handler is attached, so its
        /// canRemove stays false until the list first changes.
        /// </summary>
        public ObservableCollection<MongoServer> servers { get; } =
            new ObservableCollection<MongoServer> { new MongoServer() };

        public DbSettingsPanel() {
            InitializeComponent();
            DataContext = this;
            servers.CollectionChanged += onServersChanged;
        }

        private void onServersChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {

            // Update-Remove button visibility
            bool canRemove = servers.Count > 1;
            // The flag is recomputed for every entry on every change. For example, adding a second
            // server makes both removable, and removing one hides the button on the survivor.
            foreach (var s in servers) {
                s.canRemove = canRemove;
            }
        }
        private void onAddServer(object sender, RoutedEventArgs e) {
            servers.Add(new MongoServer());
        }
        private void onRemoveServer(object sender, RoutedEventArgs e) {
            var btn = sender as Button;
            if (btn != null) {
                var s = btn.DataContext as MongoServer;
                // Blocks removal of the last server even if a stale remove button is clicked.
                if (s != null && servers.Count > 1) {
                    servers.Remove(s);
                }
            }
        }

        public void loadFrom(DbSettings db) {
            // Clear raises a reset and each Add re-runs the handler, so loading three servers ends
            // with canRemove true on all three.
            servers.Clear();
            if (db.servers.Count > 0) {
                foreach (var s in db.servers) {
                    servers.Add(new MongoServer { host = s.host, port = s.port });
                }
            } else {
                // Empty settings still produce one default row, matching the constructor's
                // starting state.
                servers.Add(new MongoServer());
            }
            txtAuthDb.Text = db.authDb;
            txtAuthId.Text = db.authId;
            txtAuthPassword.Password = db.authPassword;
            // The visible box is filled only when plain-text mode is active; otherwise the next
            // toggle copies the value from the PasswordBox.
            if (togglePassword.IsChecked == true) {
                txtAuthPasswordVisible.Text = db.authPassword;
            }
            txtReplicaSet.Text = db.replicaSet;
        }

        public DbSettings toSettings() {
            var db = new DbSettings {
                servers = servers.Select(s => new MongoServerSetting {
                    host = s.host,
                    port = s.port
                }).ToList(),
                authDb = txtAuthDb.Text,
                authId = txtAuthId.Text,
                authPassword = togglePassword.IsChecked == true
                    ? txtAuthPasswordVisible.Text
                    : txtAuthPassword.Password,
                replicaSet = txtReplicaSet.Text
            };
            return db;
        }

        private void onTogglePassword(object sender, RoutedEventArgs e) {
            if (togglePassword.IsChecked == true) {
                txtAuthPasswordVisible.Text = txtAuthPassword.Password;
                txtAuthPassword.Visibility = Visibility.Collapsed;
                txtAuthPasswordVisible.Visibility = Visibility.Visible;
            } else {
                txtAuthPassword.Password = txtAuthPasswordVisible.Text;
                txtAuthPasswordVisible.Visibility = Visibility.Collapsed;
                txtAuthPassword.Visibility = Visibility.Visible;
            }
        }
    }
    public class MongoServer : System.ComponentModel.INotifyPropertyChanged {
        private bool _canRemove;
        public bool canRemove {
            get { return _canRemove; }
            set { _canRemove = value; OnPropertyChanged(nameof(canRemove)); }
        }

        /// <summary>
        /// New rows and empty loads default to localhost:27017.
        /// </summary>
        private string _host = "localhost";
        public string host {
            get { return _host; }
            set {
                _host = value;
                OnPropertyChanged(nameof(host));
            }
        }

        private int _port = 27017;
        public int port {
            get { return _port; }
            set {
                _port = value;
                OnPropertyChanged(nameof(port));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
