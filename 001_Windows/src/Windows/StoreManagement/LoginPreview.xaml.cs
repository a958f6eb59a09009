using BelvoVex.Utils;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using norveRio;
using Lanrenor;

namespace BelvoVex.Windows.StoreManagement;

/// <summary>
/// Live preview of the login screen in Appearance settings panel.
/// </summary>
public partial class LoginPreview : UserControl
{
    /// <summary>
    /// The login strings, bound together with this panel's language box,
    /// so the preview reads like the real login screen.
    /// </summary>
    private readonly L _lang = new L();

    public LoginPreview()
    {
        InitializeComponent();
        root.DataContext = _lang;
        languageBox.ItemsSource = ClientLanguages.getList();
        setLanguage(null);
    }

    /// <summary>
    /// Dismisses the language drop-down if it is open (e.g. when a click lands on the wallpaper).
    /// Returns true if it was open.
    /// </summary>
    public bool tryCloseLanguageList()
    {
        if (!languageBox.IsDropDownOpen)
        {
            return false;
        }

        languageBox.IsDropDownOpen = false;
        return true;
    }

    /// <summary>
    /// Gets the language code previewed in the language selector.
    /// </summary>
    public string languageCode
    {
        get => (languageBox.SelectedValue as string) ?? "vi-vn";
    }

    /// <summary>
    /// Sets language code previewed in the language selector.
    /// </summary>
    public void setLanguage(string? code)
    {
        ClientLanguages.Item? language = ClientLanguages.find(code);
        languageBox.SelectedValue = language?.code ?? "vi-vn";
    }

    /// <summary>
    /// Localizes the preview to re-show its login strings at the newly chosen language.
    /// </summary>
    private void onLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (languageBox.SelectedValue is string code)
        {
            _lang.load(getTextLanguage(code));
        }
    }

    /// <summary>
    /// Returns the readable language, falls back to en-us if the code has no
    /// language pack.
    /// </summary>
    private static string getTextLanguage(string code)
    {
        string path = Path.Combine(wCommon.baseDirectory, "Languages", code + ".json");
        return File.Exists(path) ? code : "en-us";
    }

    /// <summary>
    /// Remembers whether a mouse press started on the language box or while its
    /// drop-down was open, so the matching mouse-up does not reach the wallpaper's
    /// click handler.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _isPickingLanguage = languageBox.IsDropDownOpen || languageBox.IsMouseOver;
        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_isPickingLanguage)
        {
            e.Handled = true;
        }

        base.OnMouseLeftButtonUp(e);
    }

    private bool _isPickingLanguage = false;

    /// <summary>
    /// Applies store appearance settings to the login screen preview.
    /// </summary>
    public void apply(BitmapImage? wallpaperImage, WallpaperFit fit, string notice, bool showNotice)
    {
        // Wallpaper.
        wallpaper.Source = wallpaperImage;
        wallpaper.Stretch = toStretch(fit);
        scrim.Visibility = wallpaperImage == null ? Visibility.Collapsed : Visibility.Visible;

        noticeBar.Visibility = showNotice ? Visibility.Visible : Visibility.Collapsed;
        noticeText.Text = notice;
    }

    /// <summary>
    /// Re-aligns the login form when the seat number changes size.
    /// </summary>
    private void onSeatSizeChanged(object sender, SizeChangedEventArgs e)
    {
        alignFormToSeat();
    }

    /// <summary>
    /// Places the form's top margin at the seat number's top margin plus the
    /// baseline of its text, measured with FormattedText.
    /// </summary>
    private void alignFormToSeat()
    {
        if (titleSeat.Text.Length == 0)
        {
            return;
        }

        FormattedText metrics =
            new FormattedText(
                titleSeat.Text,
                System.Globalization.CultureInfo.CurrentCulture,
                titleSeat.FlowDirection,
                new Typeface(
                    titleSeat.FontFamily,
                    titleSeat.FontStyle,
                    titleSeat.FontWeight,
                    titleSeat.FontStretch),
                titleSeat.FontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(titleSeat).PixelsPerDip);

        Thickness formMargin = formPanel.Margin;
        double visibleSeatBottom =
            titleSeat.Margin.Top
            + metrics.Baseline;
        formPanel.Margin = new Thickness(
            formMargin.Left,
            visibleSeatBottom,
            formMargin.Right,
            formMargin.Bottom);
    }

    /// <summary>
    /// Maps WPF wallpaper fit setting to stretch mode.
    /// </summary>
    public static Stretch toStretch(WallpaperFit fit)
    {
        switch (fit)
        {
            case WallpaperFit.UniformToFill:
                return Stretch.UniformToFill;
            case WallpaperFit.Fill:
                return Stretch.Fill;
            default:
                return Stretch.Uniform;
        }
    }
}
