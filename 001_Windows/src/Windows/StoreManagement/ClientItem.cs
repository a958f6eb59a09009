/*
 * Bindable row model for a client. The identity and group fields are fixed at init. Setters for
 * number, name and isSelected raise PropertyChanged only when the value actually changes. ipText
 * and groupName are computed and raise no event of their own, so notifyAll sends a null property
 * name, which WPF bindings treat as every property changing.
 */
using BelvoVex.Utils;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using norveRio;

namespace BelvoVex.Windows.StoreManagement
{
    public class ClientItem : INotifyPropertyChanged
    {
        public string    _id        { get; init; } = "";
        public long      ip         { get; init; }
        public string    mac        { get; init; } = "";
        public string ipText
        {
            // The long is cast to uint, which keeps the low 32 bits in the default unchecked
            // context.
            get => wCommon.ipUIntToString((uint)ip);
        }

        private int _number;
        public int number
        {
            get => _number;
            set
            {
                if (_number == value) return;
                _number = value;
                notify();
            }
        }
        
        private string _name = "";
        public string name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                notify();
            }
        }

        public string    groupId      { get; init; } = "";
        
        public string    groupRawName { get; init; } = "";
        public string    groupName
        {
            get
            {
                // An empty raw name falls back to the Common_Unassigned entry; the text is looked
                // up on each read, so notifyAll refreshes it.
                if (groupRawName.Length > 0)
                {
                    return groupRawName;
                }
                
                return L.i["Common_Unassigned"];
            }
        }

        private bool _isSelected;
        public bool isSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                notify();
            }
        }

        public void notifyAll()
        {
            PropertyChanged?.Invoke(this, new(null));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling setter's property name.
        /// </summary>
        void notify([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new(propertyName));
        }
    }
}
