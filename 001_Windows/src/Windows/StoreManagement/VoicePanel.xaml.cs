using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;

namespace BelvoVex.Windows.StoreManagement
{
    /// <summary>
    /// Voice panel in the store-management window: which counter events are
    /// spoken, the minutes before the end of a session at which the client
    /// announces it, and the language the preview buttons play back in.
    /// </summary>
    public partial class VoicePanel : UserControl, ILocalizable
    {
        private bool _isPreviewLanguagePicked;
        private bool _isSettingPreviewLanguage;

        private readonly Dictionary<VoiceEvent, CheckBox> _toggles = new Dictionary<VoiceEvent, CheckBox>();

        private int[] _savedCounterVoices = CounterVoice.normalize(null);
        private int[] _savedEndVoiceMinutes = Lanrenor.EndWarn.normalize(null);

        private readonly EndWarnChoice _voiceWarn = new EndWarnChoice();

        public VoicePanel()
        {
            InitializeComponent();

            buildCounterRows();
            _voiceWarn.attach(endVoicePanel);

            previewLanguageBox.ItemsSource = L.getList();
            setPreviewLanguage(L.i.code);

            Loaded += onLoaded;
            IsVisibleChanged += onIsVisibleChanged;
        }

        public void attachPopupWarn(EndWarnChoice popupWarn, bool canEdit)
        {
            popupWarn.attach(endPopupPanel);
            Permission.gate(endPopupSection, canEdit);
        }

        /// <summary>
        /// Draws one row per voice event: its name, its own toggle, and its own
        /// preview button — so a sound is never far from the toggle that controls it.
        /// </summary>
        private void buildCounterRows()
        {
            bool isFirst = true;

            foreach (VoiceEvent voiceEvent in CounterVoice.all)
            {
                if (!isFirst)
                {
                    counterRows.Children.Add(new Border { Style = (Style)FindResource("RowSeparatorStyle") });
                }
                isFirst = false;

                Grid row = new Grid { Margin = new Thickness(0, 10, 0, 10) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TextBlock label = new TextBlock { Style = (Style)FindResource("RowLabelStyle") };
                label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("[" + CounterVoice.getNameKey(voiceEvent) + "]") { Source = L.i });
                Grid.SetColumn(label, 0);
                row.Children.Add(label);

                CheckBox toggle = new CheckBox
                {
                    Style = (Style)FindResource("ToggleSwitchStyle"),
                    IsChecked = _savedCounterVoices.Contains((int)voiceEvent),
                    Margin = new Thickness(12, 0, 0, 0)
                };
                Grid.SetColumn(toggle, 1);
                row.Children.Add(toggle);

                _toggles[voiceEvent] = toggle;

                Button preview = new Button
                {
                    Style = (Style)FindResource("PreviewButtonStyle"),
                    Margin = new Thickness(16, 0, 0, 0),
                    Tag = voiceEvent
                };
                preview.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("[Voice_Preview]") { Source = L.i });
                preview.Click += onCounterPreviewClick;
                Grid.SetColumn(preview, 2);
                row.Children.Add(preview);

                counterRows.Children.Add(row);
            }
        }

        /// <summary>
        /// Loading on first show, and reloading whenever the window is shown again.
        /// </summary>
        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            await loadAsync();
        }

        private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Left exactly as it is, until it is saved or cancelled.
            if (!IsVisible || !IsLoaded || hasDirty)
            {
                return;
            }
            await loadAsync();
        }

        /// <summary>
        /// Whether the choices still need to be saved. The preview language never
        /// counts: it only drives the preview buttons.
        /// </summary>
        public bool hasDirty
        {
            get
            {
                return !selectedCounterVoices().SequenceEqual(_savedCounterVoices)
                    || !_voiceWarn.selected.SequenceEqual(_savedEndVoiceMinutes);
            }
        }

        private async System.Threading.Tasks.Task loadAsync()
        {
            if (!Global.isDbReady)
            {
                return;
            }
            string storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(storeId))
            {
                return;
            }

            StoreLocal store;
            try
            {
                store = await StoreLocal.getById(storeId);
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[Voice] Failed to load the voice settings.");
                return;
            }
            _savedCounterVoices = store?.getCounterVoices() ?? CounterVoice.normalize(null);
            _savedEndVoiceMinutes = store?.getClientEndVoiceMinutes() ?? Lanrenor.EndWarn.normalize(null);

            fill();
        }

        /// <summary>
        /// Fills the controls from the last loaded (or saved) values, without
        /// reading the database.
        /// </summary>
        private void fill()
        {
            foreach (KeyValuePair<VoiceEvent, CheckBox> pair in _toggles)
            {
                pair.Value.IsChecked = _savedCounterVoices.Contains((int)pair.Key);
            }
            _voiceWarn.@set(_savedEndVoiceMinutes);
        }

        /// <summary>
        /// The enabled events, in the list's own order so the stored value never
        /// depends on the order the checkboxes were ticked.
        /// </summary>
        private int[] selectedCounterVoices()
        {
            return CounterVoice.all
                .Where(e => _toggles[e].IsChecked == true)
                .Select(e => (int)e)
                .ToArray();
        }

        /// <summary>
        /// The settings field this event's number is written under in the change log.
        /// </summary>
        private static SettingsField getField(VoiceEvent e)
        {
            switch (e)
            {
                case VoiceEvent.PcStart: return SettingsField.VoicePcStart;
                case VoiceEvent.SeatMove: return SettingsField.VoiceSeatMove;
                case VoiceEvent.Message: return SettingsField.VoiceMessage;
                case VoiceEvent.ProductOrder: return SettingsField.VoiceProductOrder;
                case VoiceEvent.ChargeRequest: return SettingsField.VoiceChargeRequest;
                default: return SettingsField.VoiceComboRequest;
            }
        }

        /// <summary>
        /// Saves every setting this panel owns in the store's record.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> saveAsync()
        {
            if (!Global.isDbReady)
            {
                return !hasDirty;
            }
            if (!hasDirty)
            {
                return true;   // Nothing there to save.
            }

            string storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(storeId))
            {
                return false;
            }

            int[] counterVoices = selectedCounterVoices();
            int[] endVoiceMinutes = _voiceWarn.selected;

            try
            {
                await StoreLocal.updateOneById(storeId, true,
                    StoreLocal.U.Set(x => x.counterVoices, counterVoices.ToList())
                        .Set(x => x.clientEndVoiceMinutes, endVoiceMinutes.ToList()));
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[Voice] Failed to save the voice settings.");
                return false;
            }

            // One log row per field, with the old and the new value.
            foreach (VoiceEvent e in CounterVoice.all)
            {
                SystemLog.writeSettings(getField(e),
                    _savedCounterVoices.Contains((int)e) ? 1 : 0,
                    counterVoices.Contains((int)e) ? 1 : 0);
            }
            SystemLog.writeSettings(SettingsField.ClientEndVoiceMinutes,
                Lanrenor.EndWarn.toMask(_savedEndVoiceMinutes), Lanrenor.EndWarn.toMask(endVoiceMinutes));

            _savedCounterVoices = counterVoices;
            _savedEndVoiceMinutes = endVoiceMinutes;
            norveRio.wLogger.log($"[Voice] Saved the voice settings. (counter=[{string.Join(",", counterVoices)}], clientEndVoiceMinutes=[{string.Join(",", endVoiceMinutes)}])");

            Prirafen.refreshClientCacheAsync();

            // Show the values just saved.
            fill();
            return true;
        }

        // ---------------------------------------------------------------------
        // Preview buttons. Each one plays back in the chosen preview language
        // and shows the missing-file notice itself.
        // ---------------------------------------------------------------------

        private string previewLanguage()
        {
            return (previewLanguageBox.SelectedValue as string) ?? L.i.code;
        }

        private void setPreviewLanguage(string code)
        {
            _isSettingPreviewLanguage = true;
            try
            {
                previewLanguageBox.SelectedValue = code;
                if (previewLanguageBox.SelectedItem == null)
                {
                    previewLanguageBox.SelectedValue = "vi-vn";
                }
            }
            finally
            {
                _isSettingPreviewLanguage = false;
            }
        }

        private void onPreviewLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isSettingPreviewLanguage)
            {
                _isPreviewLanguagePicked = true;
            }
        }
        private void onCounterPreviewClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is VoiceEvent voiceEvent))
            {
                return;
            }

            string previewLanguage = this.previewLanguage();

            if (!CounterVoice.preview(voiceEvent, previewLanguage))
            {
                showMissing();
            }
        }
        private void onEndVoicePreviewClick(object sender, RoutedEventArgs e)
        {
            int minutes = _voiceWarn.selected.Length > 0 ? _voiceWarn.selected[0] : Lanrenor.EndWarn.options[0];

            if (!Lanrenor.VoicePlayer.preview(previewLanguage(), "time_warning", minutes))
            {
                showMissing();
            }
        }

        /// <summary>
        /// The notice for a missing voice file.
        /// </summary>
        private void showMissing()
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                Alert.info(window, L.i["Voice_FileMissing"]);
            }
        }

        public void applyLanguage()
        {
            _voiceWarn.applyLanguage();
            if (!_isPreviewLanguagePicked)
            {
                setPreviewLanguage(L.i.code);
            }
        }
    }
}
