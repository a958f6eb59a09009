/*
 * Row models for the low-balance notification lists. Waiting-session rows change their remaining
 * time, urgency and request text in place and raise PropertyChanged, so bound views update without
 * the list being rebuilt. History rows are init-only snapshots of closed sessions and raise no
 * change events.
 */
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows.Notification;

public class LowBalanceWaitItem : System.ComponentModel.INotifyPropertyChanged
{
    // Session._id.
    public string sessionId { get; init; } = "";

    public string clientId { get; init; }
    public string accountId { get; init; }

    public string remainText
    {
        get => _remainText;
        set
        {
            // Setting an equal value raises no notification, so repeated updates with the same
            // text do not redraw the row.
            if (_remainText == value)
            {
                return;
            }
            _remainText = value;
            notify();
        }
    }

    public bool isUrgent
    {
        get => _isUrgent;
        set
        {
            if (_isUrgent == value)
            {
                return;
            }
            _isUrgent = value;
            notify();
        }
    }

    public string requestText
    {
        get => _requestText;
        set
        {
            if (_requestText == value)
            {
                return;
            }
            _requestText = value;
            notify();
        }
    }

    public string seatText { get; init; } = "";

    public string memberText { get; init; } = "";

    public string exhaustedText { get; init; } = "";

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling setter's property name, so each setter can call
    /// notify() without arguments.
    /// </summary>
    private void notify([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new(propertyName));
    private bool _isUrgent;
    private string _remainText = "", _requestText = "";
}

/// <summary>
/// Init-only with no change notification, so showing a different value means replacing the row.
/// </summary>
public class LowBalanceHistoryItem
{
    // 원본 세션.
    public Session source { get; init; }

    // 종료 시각 표시형.
    public string closedText { get; init; } = "";

    public string seatText { get; init; } = "";

    public string memberText { get; init; } = "";

    public string exhaustedText { get; init; } = "";

    public string resultText { get; init; } = "";

    public string amountText { get; init; } = "";
}
