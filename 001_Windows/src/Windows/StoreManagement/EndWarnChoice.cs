using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BelvoVex.Windows.StoreManagement;

/// <summary>
/// One checkbox per end-of-use warning option (in minutes); the selection is always kept normalized
/// </summary>
public sealed class EndWarnChoice {
    private bool _syncing;

    private readonly List<(int minute, CheckBox box)> _boxes = new();

    /// <summary>
    /// Starts from what normalize returns for null, so selected has a value even before set is
    /// called.
    /// </summary>
    private int[] _selected = Lanrenor.EndWarn.normalize(null);

    /// <summary>
    /// The selected warning minutes
    /// </summary>
    public int[] selected => _selected;

    /// <summary>
    /// Replaces the selection and ticks the checkboxes to match
    /// </summary>
    public void set(IEnumerable<int> minutes) {
        _selected = Lanrenor.EndWarn.normalize(minutes);
        sync();
    }

    /// <summary>
    /// Adds a checkbox for every option to the host panel
    /// </summary>
    public void attach(Panel host) {
        // IsChecked comes from the current selection, so set may be called before or after attach.
        foreach (int minute in Lanrenor.EndWarn.options) {
            CheckBox box = new() {
                FontSize = 13d,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0d, 0d, 20d, 4d),
                IsChecked = _selected.Contains(minute),
                Content = L.i.f("StoreOp_EndWarnMinuteFormat", minute)
            };
            box.Checked += onBoxChanged;
            box.Unchecked += onBoxChanged;
            _boxes.Add((minute, box));
            host.Children.Add(box);
        }
    }

    /// <summary>
    /// Rewrites the checkbox captions in the current language
    /// </summary>
    public void applyLanguage() {
        foreach ((int minute, CheckBox box) in _boxes) {
            box.Content = L.i.f("StoreOp_EndWarnMinuteFormat", minute);
        }
    }

    private void onBoxChanged(object sender, RoutedEventArgs e) {
        if (_syncing) {
            return;
        }

        // Matched by reference; a sender not added through attach makes First throw.
        int minute = _boxes.First(i => i.box == sender).minute;
        HashSet<int> selection = _selected.ToHashSet();
        if (((CheckBox)sender).IsChecked == true) {
            selection.Add(minute);
        }
        else {
            selection.Remove(minute);
        }

        // The click is passed through normalize and written back, so a box whose minute normalize
        // adds or drops is ticked or unticked again at once.
        _selected = Lanrenor.EndWarn.normalize(selection);
        sync();
    }

    private void sync() {
        _syncing = true;
        // finally clears the flag even if a box throws, so later clicks are not ignored.
        try {
            foreach ((int minute, CheckBox box) in _boxes) {
                box.IsChecked = _selected.Contains(minute);
            }
        }
        finally {
            _syncing = false;
        }
    }
}
