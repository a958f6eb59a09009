/*
 * Holds one MongoDB server entry for binding. Host starts empty and port starts at 27017. Only
 * canRemove raises PropertyChanged, and only when its value actually changes.
 */
using System.ComponentModel;

namespace BelvoVex.Windows.SystemSettings;

public class MongoServer : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string host { get; set; } = "";
    public int port { get; set; } = 27017;

    private bool _canRemove = true;
    public bool canRemove
    {
        get => _canRemove;
        set
        {
            if (_canRemove == value) return;
            _canRemove = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(canRemove)));
        }
    }
}
