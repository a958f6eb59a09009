using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Staff member filter shared by every window that filters orders or tickets by the
/// account that produced them.
/// </summary>
public static class StaffFilter
{
    /// <summary>
    /// Loads the filter items and the id to name map shown next to such a list.
    /// The first item is "all" and carries no value.
    /// </summary>
    public static async Task<(List<NamedFilterItem> items, Dictionary<string, string> names)> loadAsync(string logCategory)
    {
        List<NamedFilterItem> items = new List<NamedFilterItem> { createAll() };
        Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!Global.isDbReady)
        {
            return (items, names);
        }

        try
        {
            List<Account> accounts = await Account.getList(
                Account.F.Empty,
                Account.S.Ascending(i => i._id),
                null, 0, 0);

            foreach (Account account in accounts)
            {
                string displayName = account.getDisplayName();
                names[account._id] = displayName;

                items.Add(new NamedFilterItem
                {
                    name = displayName,
                    value = account._id
                });
            }
        }
        catch (Exception e)
        {
            wLogger.log(e, "[" + logCategory + "] Failed to load the staff list.");
        }

        return (items, names);
    }

    /// <summary>
    /// Binds loaded items to a combo box and selects "all".
    /// </summary>
    public static void fill(ComboBox combo, List<NamedFilterItem> items)
    {
        combo.ItemsSource = items;
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Keeps the "all" item translated to the current language after a culture change,
    /// without changing the selection.
    /// </summary>
    public static void relabel(ComboBox combo)
    {
        if (combo.ItemsSource is not List<NamedFilterItem> items || items.Count == 0)
        {
            return;
        }

        int selectedIndex = combo.SelectedIndex;
        items[0] = createAll();
        combo.ItemsSource = null;
        combo.ItemsSource = items;
        combo.SelectedIndex = selectedIndex < 0 ? 0 : selectedIndex;
    }

    /// <summary>
    /// Selected account id, or null for "all".
    /// </summary>
    public static string? getSelected(ComboBox combo)
    {
        return (combo.SelectedItem as NamedFilterItem)?.value;
    }

    private static NamedFilterItem createAll()
    {
        return new NamedFilterItem
        {
            name = L.i["Common_All"],
            value = null
        };
    }

}
