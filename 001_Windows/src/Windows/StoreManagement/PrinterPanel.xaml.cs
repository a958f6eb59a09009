using System;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Utils.Printing;

namespace BelvoVex.Windows.StoreManagement
{
    /// <summary>
    /// Printer panel in the store-management window: this PC's receipt printer
    /// and paper width (kept in this PC's settings), and the receipt language
    /// (kept in the store's record so every counter prints alike).
    /// </summary>
    public partial class PrinterPanel : UserControl, ILocalizable
    {
        private string _savedPrinter = "";
        private int _savedPaperMm = ReceiptSettings.defaultPaperMm;
        private string _savedLanguage = StoreLocal.defaultClientLanguage;

        public PrinterPanel()
        {
            InitializeComponent();

            cmbPaper.ItemsSource = ReceiptSettings.paperSizes;
            cmbLanguage.ItemsSource = ClientLanguages.getList();

            Loaded += onLoaded;
            IsVisibleChanged += onIsVisibleChanged;
        }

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
        /// The captions are bound to the language strings; the printer names and
        /// the paper widths have nothing to translate.
        /// </summary>
        public void applyLanguage()
        {
        }

        private async System.Threading.Tasks.Task loadAsync()
        {
            ReceiptSettings receipt = Global.settings.receipt;
            _savedPrinter = receipt.printerName ?? "";
            _savedPaperMm = receipt.getPaperMm();

            string storeId = Global.settings.storeId;
            if (Global.isDbReady && !string.IsNullOrEmpty(storeId))
            {
                try
                {
                    StoreLocal store = await StoreLocal.getById(storeId);
                    _savedLanguage = store?.getReceiptLanguage() ?? StoreLocal.defaultClientLanguage;
                }
                catch (Exception ex)
                {
                    norveRio.wLogger.log(ex, "[Printer] Failed to load the receipt language.");
                }
            }

            fill();
        }

        /// <summary>
        /// Fills the controls from the last loaded (or saved) values.
        /// </summary>
        private void fill()
        {
            fillPrinters();
            cmbPaper.SelectedItem = _savedPaperMm;
            cmbLanguage.SelectedValue = _savedLanguage;
        }

        /// <summary>
        /// Lists the installed printers. A saved printer that is gone stays in the
        /// list, so it is not dropped without anyone noticing.
        /// </summary>
        private void fillPrinters()
        {
            var names = ReceiptPrinter.getPrinterNames();
            if (_savedPrinter.Length > 0 && !names.Contains(_savedPrinter, StringComparer.OrdinalIgnoreCase))
            {
                names.Insert(0, _savedPrinter);
            }
            cmbPrinter.ItemsSource = names;
            cmbPrinter.SelectedItem = _savedPrinter.Length > 0 ? _savedPrinter : null;
        }

        private string printerName => cmbPrinter.SelectedItem as string ?? "";
        private int paperMm => cmbPaper.SelectedItem is int mm ? mm : _savedPaperMm;
        private string language => cmbLanguage.SelectedValue as string ?? _savedLanguage;

        /// <summary>
        /// Whether the choices still need to be saved.
        /// </summary>
        public bool hasDirty
        {
            get
            {
                return printerName != _savedPrinter
                    || paperMm != _savedPaperMm
                    || language != _savedLanguage;
            }
        }

        /// <summary>
        /// Saves the printer and paper in this PC's settings and the language in the store's record.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> saveAsync()
        {
            if (!hasDirty)
            {
                return true;   // Nothing there to save.
            }

            string printer = printerName;
            int paper = paperMm;
            string lang = language;

            if (lang != _savedLanguage)
            {
                string storeId = Global.settings.storeId;
                if (!Global.isDbReady || string.IsNullOrEmpty(storeId))
                {
                    return false;
                }
                try
                {
                    await StoreLocal.updateOneById(storeId, true, StoreLocal.U.Set(x => x.receiptLanguage, lang));
                }
                catch (Exception ex)
                {
                    norveRio.wLogger.log(ex, "[Printer] Failed to save the receipt language.");
                    return false;
                }
                SystemLog.writeSettings(SettingsField.ReceiptLanguage, _savedLanguage, lang);
                _savedLanguage = lang;
            }

            if (printer != _savedPrinter || paper != _savedPaperMm)
            {
                Global.settings.receipt.printerName = printer;
                Global.settings.receipt.paperMm = paper;
                Global.saveSettings();
                SystemLog.writeSettings(SettingsField.ReceiptPrinter, _savedPrinter, printer);
                SystemLog.writeSettings(SettingsField.ReceiptPaperMm, _savedPaperMm, paper);
                _savedPrinter = printer;
                _savedPaperMm = paper;
            }

            norveRio.wLogger.log($"[Printer] Saved the receipt settings. (printer={printer}, paperMm={paper}, language={lang})");
            fill();
            return true;
        }

        private void onRefreshClick(object sender, RoutedEventArgs e)
        {
            string picked = printerName;
            fillPrinters();
            if (picked.Length > 0)
            {
                cmbPrinter.SelectedItem = picked;
            }
        }

        /// <summary>
        /// Previews and prints a sample receipt with the choices on screen (saved or not).
        /// </summary>
        private async void onTestPrintClick(object sender, RoutedEventArgs e)
        {
            await OrderReceipt.printSampleAsync(Window.GetWindow(this), printerName, paperMm, language);
        }
    }
}
