using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelvoVex.Controls;

/// <summary>
/// Một dòng trong dialog quản lý danh mục đơn giản: tên và số bản ghi đang dùng tên đó.
/// <para/>
/// <see cref="countText"/> được định dạng bằng khóa <see cref="countFormatKey"/>;
/// gọi <see cref="refreshText"/> khi đổi ngôn ngữ.
/// </summary>
public class MasterNameItem : INotifyPropertyChanged {
        public string _id { get; init; } = "";
        public string countFormatKey { get; init; } = "";

        private string _name = "";
        private int _count;

        public string name {
            get => _name;
            set {
                // The setter raises a change even when the value is the same.
                _name = value;
                notify();
            }
        }

        public int count {
            get => _count;
            set {
                _count = value;
                notify();
                // countText is derived from _count, so it has to be raised along with count.
                notify(nameof(countText));
            }
        }

        /// <summary>
        /// This is formatted on every read with the current language. Nothing is cached, which is
        /// why refreshText only raises the change.
        /// </summary>
        public string countText => L.i.f(countFormatKey, _count);

        public void refreshText() {
            notify(nameof(countText));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void notify([CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(propertyName));
        }
}
