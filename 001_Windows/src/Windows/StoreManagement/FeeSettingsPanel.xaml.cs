using BelvoVex.Models;
using BelvoVex.Utils;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BelvoVex.Windows.StoreManagement;

/// <summary>
/// Settings panel combining the billing sub-panels: rate per seat, combos, policy
/// and charge unit.
/// </summary>
public partial class FeeSettingsPanel : UserControl, ILocalizable
{
    /// <summary>
    /// One settings sub-tab button and its panel.
    /// </summary>
    private readonly (Button tabButton, UIElement panel)[] _subTabMap;

    /// <summary>
    /// Constructors: builds the tab-to-panel map.
    /// </summary>
    public FeeSettingsPanel()
    {
        InitializeComponent();
        // Order matters here. applyPermissions falls back to the first enabled button in this
        // sequence.
        _subTabMap = new[]
        {
            (subTabBtnSeat, (UIElement)subPanelSeat),
            (subTabBtnCombo, (UIElement)subPanelCombo),
            (subTabBtnPolicy, (UIElement)subPanelPolicy),
            (subTabBtnChargeUnit, (UIElement)subPanelChargeUnit)
        };
    }

    /// <summary>
    /// Switch the settings panel tab.
    /// </summary>
    private void onSubTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            selectSubTab(btn);
        }
    }

    /// <summary>
    /// Highlight the clicked tab and show one panel at a time.
    /// </summary>
    private void selectSubTab(Button clicked)
    {
        foreach ((Button tabButton, UIElement panel) in _subTabMap)
        {
            bool isSel = ReferenceEquals(tabButton, clicked);
            // Tag marks the selected button, and null clears the mark on the others.
            tabButton.Tag = isSel ? "Selected" : null;
            panel.Visibility = isSel ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Apply the permissions of the sub-panels to the tab buttons.
    /// When the seat tab is disabled, move the view to an allowed one.
    /// </summary>
    public void applyPermissions()
    {
        Permission.gate(subTabBtnSeat, "store.feeSeat");
        Permission.gate(subTabBtnCombo, "store.feeCombo");
        // Charge unit shares the policy permission.
        Permission.gate(subTabBtnPolicy, "store.feePolicy");
        Permission.gate(subTabBtnChargeUnit, "store.feePolicy");

        // If the seat tab stays enabled, the current selection is left as it is. If no tab is
        // enabled, nothing is selected.
        if (!subTabBtnSeat.IsEnabled)
        {
            // Move the view to the first allowed tab.
            Button? firstAllowed = _subTabMap.Select(t => t.tabButton).FirstOrDefault(b => b.IsEnabled);
            if (firstAllowed != null)
            {
                selectSubTab(firstAllowed);
            }
        }
    }

    /// <summary>
    /// Re-render the sub-panels whose panels hold generated strings.
    /// </summary>
    public void applyLanguage()
    {
        subPanelSeat.applyLanguage();
        // The policy panel is not rebuilt here.
        subPanelCombo.applyLanguage();
        subPanelChargeUnit.applyLanguage();
    }

    /// <summary>
    /// Check if there are any unsaved changes (seat rate, policy or charge unit).
    /// </summary>
    public bool hasDirty
    {
        // The combo panel is not counted, because its changes are written by the editor dialog
        // when it is saved.
        get => subPanelSeat.hasDirty || subPanelPolicy.hasDirty || subPanelChargeUnit.hasDirty;
    }

    /// <summary>
    /// Save the three editable sub-panels: rate per seat, policy and charge unit.
    /// </summary>
    public async Task<bool> saveAsync()
    {
        // The three saves run in sequence, and each one runs even if an earlier one failed. The
        // result is true only when all three succeed.
        bool isSeatOk = await subPanelSeat.saveAsync();
        bool isPolicyOk = await subPanelPolicy.saveAsync();
        bool isChargeUnitOk = await subPanelChargeUnit.saveAsync();
        return isSeatOk && isPolicyOk && isChargeUnitOk;
    }
}
