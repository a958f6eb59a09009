using BelvoVex.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BelvoVex.Windows.StoreManagement;

/// <summary>
/// Picks the products of a combo together with the quantity of each
/// </summary>
public partial class ComboProductPickWindow : System.Windows.Window {
    /// <summary>
    /// Held until onLoaded, because the rows can only be set once the picker has loaded.
    /// </summary>
    private readonly List<ProductOrderLine> _initial;

    /// <summary>
    /// The rows that were confirmed; null when the window was closed without confirming
    /// </summary>
    public List<ComboProduct>? result { get; private set; }

    /// <summary>
    /// Builds the chooser. comboName only changes the title; an empty name shows the plain title
    /// </summary>
    public ComboProductPickWindow(string comboName, List<ProductOrderLine> initial) {
        InitializeComponent();

        _initial = initial;

        // The name is trimmed, so surrounding spaces never appear in the title.
        lblTitle.Text = string.IsNullOrWhiteSpace(comboName) ? L.i["ComboEdit_PickTitle"] : L.i.f("ComboEdit_PickTitleFormat", comboName.Trim());
        picker.listTitle = L.i["ComboEdit_PickListTitle"];
        picker.totalCaption = L.i["ComboEdit_PickTotalCaption"];

        // the picker raises a message that belongs under the rows,
        // so it is forwarded into this window's own message line
        picker.warned += text => messageText.Text = text;

        // the message is about the earlier state, which no longer holds as soon as anything changes
        picker.changed += () => messageText.Text = "";

        // the height cap and the rows are set once the window has loaded
        Loaded += onLoaded;
    }

    private async void onLoaded(object? sender, RoutedEventArgs e) {
        // the window never grows past the screen's work area; when the products don't fit, the list scrolls inside its row
        MaxHeight = SystemParameters.WorkArea.Height - 40d;
        await picker.loadAsync();

        // the saved rows are set only after the picker has loaded; a message raised while setting them is shown under the rows
        picker.setLines(_initial);
        // An empty message leaves the line as the picker's warned and changed handlers left it.
        if (picker.message.Length > 0) messageText.Text = picker.message;
    }

    private void onCancelClick(object? sender, RoutedEventArgs e) {
        Close();
    }

    // confirmation copies the rows with a product and a positive quantity; closing any other way leaves result null
    private void onConfirmClick(object? sender, RoutedEventArgs e) {
        // Confirming with no usable rows gives an empty list, not null, so an emptied combo stays
        // distinguishable from a cancel.
        result = picker.buildLines()
            .Where(i => !string.IsNullOrEmpty(i._productId) && i.quantity > 0)
            .Select(i => new ComboProduct { _productId = i._productId, name = i.name, quantity = i.quantity })
            .ToList();

        Close();
    }
}
