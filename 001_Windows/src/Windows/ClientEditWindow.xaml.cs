/*
 * Lets the user register clients over a contiguous IPv4 range, or edit one existing client, with a
 * seat number, a name and an optional seat group. On load it reads the local IPv4 address and the
 * seat group list, then fills the form in new or edit mode depending on whether a client was
 * passed in. Each text change reruns tryParseIpRange and refreshes the end number and preview.
 * Submit reruns the same parsing and checks stored clients for IP and number clashes, then inserts
 * one record per address or updates the single record. After a successful save it calls
 * ClientSync.onClientsChanged, sets isSaved and closes.
 */
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace BelvoVex.Windows;

public partial class ClientEditWindow : Window
{
    /// <summary>
    /// Upper bound on the last seat number in a range; saveAsync rejects start number 9990 with 20
    /// addresses because 9990 + 20 - 1 = 10009.
    /// </summary>
    private const int _maxNumber = 9999;
    private static string unassignedName => L.i["Common_Unassigned"];

    /// <summary>
    /// Null means the window creates new clients; otherwise it holds the client being edited, which
    /// selects edit mode in onLoaded and excludes this client's own _id from the duplicate checks.
    /// </summary>
    private readonly StoreManagement.ClientItem? _editing;

    /// <summary>
    /// Bytes of the local IPv4 address, read once on load; only the first three are used, to
    /// prefill the fixed part of the range in new mode, and it stays null when no address is found.
    /// </summary>
    private byte[]? _localIp;

    /// <summary>
    /// Stops a second submit from starting while an earlier saveAsync is still awaiting the
    /// database.
    /// </summary>
    private bool _isSaving;

    public bool isSaved { get; private set; }

    public ClientEditWindow(StoreManagement.ClientItem? editing = null)
    {
        InitializeComponent();
        _editing = editing;
        Loaded += onLoaded;
    }


    /// <summary>
    /// The seat group list is loaded before either mode runs, since both modes select an item from
    /// cmbSeatGroup.ItemsSource.
    /// </summary>
    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        _localIp = Ip.getLocalIpv4()?.GetAddressBytes();
        await loadSeatGroupChoices();
        if (_editing == null)
        {
            setNewMode();
        }
        else
        {
            setEditMode(_editing);
        }
    }

    
    /// <summary>
    /// Builds the combo items from stored seat groups in the order SeatGroup.getListSorted returns
    /// them, then appends the unassigned entry. A database failure is logged and leaves only that
    /// entry, so the form still opens.
    /// </summary>
    private async Task loadSeatGroupChoices()
    {
        var choices = new List<GroupChoice>();
        if (Global.isDbReady == true)
        {
            try
            {
                var groups = await SeatGroup.getListSorted();
                foreach (var g in groups)
                {
                    choices.Add(new GroupChoice
                    {
                        _id = g._id ?? "",
                        name = g.name,
                    });
                }
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Client] Failed to load seat groups.");
            }
        }

        // Added after every real group, so it is the last item in the list.
        choices.Add(new GroupChoice { name = unassignedName });
        cmbSeatGroup.ItemsSource = choices;
    }

    private void selectDefaultSeatGroupChoice()
    {
        if (cmbSeatGroup.ItemsSource is not IEnumerable<GroupChoice> choices)
        {
            return;
        }

        // Prefers the first real group, meaning a non-empty _id; if the list holds only the
        // unassigned entry, that entry is chosen.
        cmbSeatGroup.SelectedItem = choices.FirstOrDefault(i => i._id.Length > 0) ??  choices.FirstOrDefault();
    }

    private void selectSeatGroupChoice(string groupId)
    {
        if (cmbSeatGroup.ItemsSource is not IEnumerable<GroupChoice> choices)
        {
            return;
        }
        // When no choice matches groupId, the first item is selected instead.
        cmbSeatGroup.SelectedItem = choices.FirstOrDefault(i => i._id == groupId) ?? choices.FirstOrDefault();
    }

    private string? getSelectedSeatGroupId()
    {
        // An empty _id or no selection yields null, so no group id is stored.
        var groupId = (cmbSeatGroup.SelectedItem as GroupChoice)?._id ?? "";
        return groupId.Length == 0 ? null : groupId;
    }


    private void setNewMode()
    {
        // Only the first three octets come from the local address; the user types the last octet
        // range, which is why txtIpDStart gets focus.
        txtIpA.Text = _localIp != null ? _localIp[0].ToString() : "";
        txtIpB.Text = _localIp != null ? _localIp[1].ToString() : "";
        txtIpC.Text = _localIp != null ? _localIp[2].ToString() : "";

        selectDefaultSeatGroupChoice();

        Title = lblTitle.Text = L.i["ClientEdit_TitleNew"];
        lblSubtitle.Text = L.i["ClientEdit_DescNew"];
        btnSubmit.Content = L.i["ClientEdit_BtnCreate"];
        updateFormPreview();
        txtIpDStart.Focus();
    }

    private void setEditMode(StoreManagement.ClientItem item)
    {
        var ip =(uint)item.ip;
        txtIpA.Text = ((ip >> 24) & 0xFF).ToString();
        txtIpB.Text = ((ip >> 16) & 0xFF).ToString();
        txtIpC.Text = ((ip >> 8) & 0xFF).ToString();
        txtIpDStart.Text = (ip & 0xFF).ToString();
        // Editing covers a single address, so the end octet mirrors the start and is disabled;
        // onIpRangeChanged keeps the two in step.
        txtIpDEnd.Text = (ip & 0xFF).ToString();
        txtIpDEnd.IsEnabled = false;

        txtStartNumber.Text = item.number.ToString();
        txtName.Text = item.name;
        selectSeatGroupChoice(item.groupId);

        Title = lblTitle.Text = L.i["ClientEdit_TitleEdit"];
        lblSubtitle.Text = L.i["ClientEdit_DescEdit"];
        btnSubmit.Content = L.i["Common_Edit"];
        updateFormPreview();
        txtName.Focus();
    }


    private static bool tryParseOctet(string text, out int value)
    {
        // Accepts only whole numbers from 0 to 255 after trimming; text such as 256 or -1 fails.
        return int.TryParse(text.Trim(), out value) && value is >= 0 and <= 255;
    }

    /// <summary>
    /// Combines the octet boxes into a start and end address that share the first three octets.
    /// Example: 10.0.0 with last octets 5 and 8 gives start 0x0A000005 and end 0x0A000008, four
    /// addresses.
    /// </summary>
    private bool tryParseIpRange(out uint start, out uint end)
    {
        start = 0;
        end = 0;

        if (!tryParseOctet(txtIpA.Text, out var a)
            || !tryParseOctet(txtIpB.Text, out var b)
            || !tryParseOctet(txtIpC.Text, out var c)
            || !tryParseOctet(txtIpDStart.Text, out var dStart))
        {
            return false;
        }

        var dEndText = txtIpDEnd.Text.Trim();
        int dEnd;
        // A blank end octet means a single address.
        if (dEndText.Length == 0)
        {
            dEnd = dStart;
        }
        else if (!tryParseOctet(dEndText, out dEnd))
        {
            return false;
        }

        // A reversed range is rejected rather than swapped.
        if (dEnd < dStart)
        {
            return false;
        }

        var prefix = (uint)((a << 24) | (b << 16) | (c << 8));
        start = prefix | (uint)dStart;
        end = prefix | (uint)dEnd;
        return start != 0;
    }


    private void onIpRangeChanged(object sender, TextChangedEventArgs e)
    {
        // This handler can run while the form is still being built, before txtStartNumber is
        // assigned; in that case it does nothing.
        if (txtStartNumber == null)
        {
            return;
        }

        if (_editing == null)
        {
            // In new mode the start number follows the start octet, so typing 20 sets the seat
            // number to 20. In edit mode the number is left alone, and the end octet is copied
            // from the start instead.
            if (tryParseOctet(txtIpDStart.Text, out var d))
            {
                txtStartNumber.Text = d.ToString();
            }
        }
        else if (txtIpDEnd.Text != txtIpDStart.Text)
        {
            txtIpDEnd.Text = txtIpDStart.Text;
        }

        updateFormPreview();
    }

    private void onStartNumberChanged(object sender, TextChangedEventArgs e)
    {
        updateFormPreview();
    }

    private void updateFormPreview()
    {
        if (txtEndNumber == null || lblPreview == null)
        {
            return;
        }

        if (tryParseIpRange(out var start, out var end) == false)
        {
            txtEndNumber.Text = "-";
            lblPreview.Text = L.i["ClientEdit_PreviewEmpty"];
            return;
        }

        // Inclusive count: last octets 5 to 8 give 8 - 5 + 1 = 4.
        var count = (int)(end - start) + 1;

        if (!int.TryParse(txtStartNumber.Text.Trim(), out var startNumber) || startNumber < 0)
        {
            txtEndNumber.Text = "-";
            lblPreview.Text = L.i["ClientEdit_PreviewBadNumber"];
            return;
        }
        // The preview does not apply _maxNumber; only saveAsync enforces that limit.
        var endNumber = startNumber + count - 1;
        txtEndNumber.Text = endNumber.ToString();
        lblPreview.Text = count == 1
            ? L.i.f("ClientEdit_PreviewOneFormat", wCommon.ipUIntToString(start), startNumber)
            : L.i.f("ClientEdit_PreviewRangeFormat", wCommon.ipUIntToString(start), wCommon.ipUIntToString(end), count, startNumber, endNumber);
    }


    /// <summary>
    /// The finally block re-enables the button and clears the flag whether saveAsync returns early
    /// or throws.
    /// </summary>
    private async void onSubmitClick(object sender, RoutedEventArgs e)
    {
        if (_isSaving)
        {
            return;
        }
        _isSaving = true;
        btnSubmit.IsEnabled = false;
        try
        {
            await saveAsync();
        }
        finally
        {
            btnSubmit.IsEnabled = true;
            _isSaving = false;
        }
    }

    private async Task saveAsync()
    {
        if (Global.isDbReady != true)
        {
            Alert.info(this, L.i["Common_DbNotReady"]);
            return;
        }

        var storeId = Global.settings.storeId;
        if (string.IsNullOrEmpty(storeId))
        {
            Alert.info(this, L.i["ClientEdit_StoreNotReady"]);
            return;
        }

        if (tryParseIpRange(out var start, out var end) == false)
        {
            Alert.info(this, L.i["ClientEdit_ErrorIpRange"]);
            return;
        }

        var count = (int)(end - start) + 1;

        if (!int.TryParse(txtStartNumber.Text.Trim(), out var startNumber)
            || startNumber < 0
            || (startNumber + count - 1) > _maxNumber)
        {
            Alert.info(this, L.i.f("ClientEdit_ErrorNumberRangeFormat", _maxNumber));
            return;
        }
        var name = txtName.Text.Trim();
        if (name.Length == 0)
        {
            Alert.info(this, L.i["ClientEdit_ErrorNameEmpty"]);
            return;
        }

        try
        {
            // Any stored client whose ip falls anywhere in start..end blocks the save; the
            // ascending sort makes the reported clash the lowest such address.
            var filterDup = ClientLocal.F.Gte(i => i.ip, start)
                & ClientLocal.F.Lte(i => i.ip, end);
            if (_editing != null)
            {
                // When editing, the client's own record is excluded, so keeping its current
                // address or number does not count as a clash.
                filterDup &= ClientLocal.F.Ne(i => i._id, _editing._id);
            }

            var dup = await ClientLocal.get(filterDup, ClientLocal.S.Ascending(i => i.ip));
            if (dup != null)
            {
                Alert.info(this, L.i.f("ClientEdit_ErrorDuplicateIpFormat", wCommon.ipUIntToString((uint)dup.ip)));
                return;
            }
            
            var endNumber = startNumber + count - 1;
            // Seat numbers are checked the same way over startNumber..endNumber.
            var filterDupNumber = ClientLocal.F.Gte(i => i.number, startNumber)
                & ClientLocal.F.Lte(i => i.number, endNumber);
            if (_editing != null)
            {
                filterDupNumber &= ClientLocal.F.Ne(i => i._id, _editing._id);
            }

            var dupNumber = await ClientLocal.get(filterDupNumber, ClientLocal.S.Ascending(i => i.number));
            if (dupNumber != null)
            {
                Alert.info(this, L.i.f("ClientEdit_ErrorDuplicateNumberFormat", dupNumber.number, wCommon.ipUIntToString((uint)dupNumber.ip)));
                return;
            }
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Client] Failed to check duplicated ip or number.");
            Alert.info(this, L.i["ClientEdit_DuplicateCheckError"]);
            return;
        }

        if (_editing == null)
        {
            // Confirmation comes after all validation, so the prompt appears only for a range that
            // passed every check.
            if (!Alert.confirm(this, count == 1 ? L.i["ClientEdit_ConfirmCreateOne"] : L.i.f("ClientEdit_ConfirmCreateFormat", count)))
            {
                return;
            }

            try
            {
                // One timestamp is shared by every client in the batch.
                var now = DateTime.UtcNow;
                var groupId = getSelectedSeatGroupId();
                var models = new List<ClientLocal>(count);
                for (var i = 0; i < count; ++i)
                {
                    models.Add(new ClientLocal
                    {
                        _storeId = storeId,
                        ip = (uint)(start + i),
                        number = startNumber + i,
                        name = name,
                        _seatGroupId = groupId,
                        registerDate = now,
                    });
                }

                await ClientLocal.insert(models, true);
                SystemLog.write(SystemLogAction.SeatCreated,
                    wCommon.ipUIntToString(start) + "~" + wCommon.ipUIntToString(end),
                    numbers: new Dictionary<string, long> { ["count"] = count });
                wLogger.log($"[Client] Registered clients. (count={count}, ip={wCommon.ipUIntToString(start)}~{wCommon.ipUIntToString(end)})");
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Client] Failed to register clients.");
                Alert.info(this, L.i["ClientEdit_CreateError"]);

                isSaved = true;
                Close();
                return;
            }
        }
        else
        {
            if (!Alert.confirm(this, L.i["ClientEdit_ConfirmEdit"]))
            {
                return;
            }

            try
            {
                // Overwrites ip, number and name with the form values; the group id passed here is
                // null when no real group is selected.
                var update = ClientLocal.U
                    .Set(i => i.ip, start)
                    .Set(i => i.number, startNumber)
                    .Set(i => i.name, name)
                    .SetOrUnset(i => i._seatGroupId, getSelectedSeatGroupId());
                await ClientLocal.updateOneById(_editing._id, false, update);
                SystemLog.write(SystemLogAction.SeatEdited, Session.buildSeatLabel(startNumber, name));
                wLogger.log($"[Client] Updated client. (_id={_editing._id}, ip={wCommon.ipUIntToString(start)})");
            }
            catch (Exception e)
            {
                wLogger.log(e, $"[Client] Failed to update client. (_id={_editing._id})");
                Alert.info(this, L.i["ClientEdit_EditError"]);
                return;
            }
        }

        // Reached only after a successful insert or update.
        await ClientSync.onClientsChanged();
        isSaved = true;
        Close();
    }

    private void onCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
