using System.Windows;
using System.Windows.Controls;

using BelvoVex.Utils;

namespace BelvoVex.Windows.StoreLog;

/// <summary>
/// Panel of the Sales main tab in Store Log: the shared staff filter over the
/// today sub-tab, the range sub-tab, and the member sub-tab.
/// </summary>
public partial class SalesPanel : UserControl
{
    // The sub button / panel pairs.
    private readonly (Button button, UIElement panel)[] _subTabMap;

    // True while the staff list is being filled and relabeled.
    // The staff selection changed handler is ignored while true.
    private bool _isFillingStaff;

    // One-time auto-apply guard.
    private bool _isStaffLoaded;

    public SalesPanel()
    {
        InitializeComponent();

        _subTabMap = new (Button button, UIElement panel)[]
        {
            (subTabBtnToday, subPanelToday),
            (subTabBtnPeriod, subPanelPeriod),
            (subTabBtnMember, subPanelMember),
        };

        // Fills the staff filter on first load.
        Loaded += onLoaded;
    }

    /// <summary>
    /// One-time initialization performed on the first Loaded.
    /// Fills the staff dropdown.
    /// </summary>
    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        // Set before the await because WPF raises Loaded again when the control is re-attached,
        // and the staff list is filled only once.
        if (_isStaffLoaded) return;
        _isStaffLoaded = true;

        (System.Collections.Generic.List<NamedFilterItem> staff, _) = await StaffFilter.loadAsync("Sales");

        // Filling can change the selection. Without this guard, onStaffChanged would push a staff
        // value to all three sub-panels.
        _isFillingStaff = true;
        try
        {
            StaffFilter.fill(cmbStaff, staff);
        }
        finally
        {
            // Reset in finally so a throwing fill does not leave staff changes ignored for good.
            _isFillingStaff = false;
        }
    }

    /// <summary>
    /// Propagates the staff selection to the sub-panels.
    /// </summary>
    private void onStaffChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isFillingStaff) return;

        string? staff = StaffFilter.getSelected(cmbStaff);
        subPanelToday.setStaff(staff);
        subPanelPeriod.setStaff(staff);
        subPanelMember.setStaff(staff);
    }

    /// <summary>
    /// Applies the current language.
    /// The staff selection is kept while relabeling.
    /// </summary>
    public void applyLanguage()
    {
        // Suppresses any SelectionChanged raised by relabeling, so the sub-panels are not reset
        // for an unchanged staff.
        _isFillingStaff = true;
        try
        {
            StaffFilter.relabel(cmbStaff);
        }
        finally
        {
            _isFillingStaff = false;
        }

        subPanelToday.applyLanguage();
        subPanelPeriod.applyLanguage();
        subPanelMember.applyLanguage();
    }

    /// <summary>
    /// Refreshes the sub-panels.
    /// </summary>
    public void refresh()
    {
        subPanelToday.refresh();
        subPanelPeriod.refresh();
        subPanelMember.refresh();
    }

    /// <summary>
    /// Sub tab toggler.
    /// Only one sub panel is visible at a time and the panels are refreshed.
    /// </summary>
    private void onSubTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button clicked) return;

        foreach ((Button button, UIElement panel) in _subTabMap)
        {
            // Reference comparison. The Tag string marks the selected button, and null clears the
            // others.
            bool isSelected = button == clicked;
            button.Tag        = isSelected ? "Selected" : null;
            panel.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
        }

        // Refreshes all three sub-panels, not only the one just shown.
        refresh();
    }
}
