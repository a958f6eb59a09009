/*
 * Switches the user interface language at runtime and keeps WPF formatting in step with it. apply
 * loads the language, saves it to the settings, sets the thread culture, sets the XmlLanguage of
 * every open window and refreshes their date pickers, and finally asks each window implementing
 * ILocalizable to repaint its own text. applyCulture and applyThreadCulture read the already
 * loaded L.i.code and do nothing when it is empty, so they can also be called on their own.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// The language switch.
/// </summary>
public static class LanguageSwitch
{
    /// <summary>
    /// Applies a language to everything the application has already built.
    /// </summary>
    /// <param name="code">Language code</param>
    public static void apply(string code)
    {
        // Selecting the current language changes nothing: no reload, no save, no repaint.
        if (code == L.i.code)
            return;

        // Must run first, because applyThreadCulture and applyCulture read L.i.code rather than
        // the parameter.
        L.i.load(code);
        Global.settings.language = code;
        Global.saveSettings();

        applyThreadCulture();

        foreach (Window window in Application.Current.Windows)
            applyCulture(window);

        // ToList takes a snapshot before any window code runs, and each repaint is isolated so one
        // failing window doesn't stop the rest.
        foreach (var component in Application.Current.Windows
            .OfType<ILocalizable>()
            .ToList())
        {
            try
            {
                component.applyLanguage();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[L] Failed to repaint a window. (" + component.GetType().Name + ")");
            }
        }

        wLogger.log("[L] Language changed. (code=" + code + ")");
    }

    /// <summary>
    /// Applies the current language to a window.
    /// </summary>
    /// <param name="window">Window</param>
    public static void applyCulture(Window window)
    {
        if (L.i.code.Length == 0)
            return;

        try
        {
            // GetLanguage throws for a malformed tag; that is caught and logged below.
            var language = XmlLanguage.GetLanguage(L.i.code);
            window.Language = language;

            refreshDatePickers(window, language);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[L] Failed to set the window language. (code=" + L.i.code + ")");
        }
    }

    /// <summary>
    /// Rebuilds the month heading of every date picker.
    /// </summary>
    /// <param name="root">Root element</param>
    /// <param name="language">Language</param>
    private static void refreshDatePickers(DependencyObject root, XmlLanguage language)
    {
        foreach (var item in findChildren<DatePicker>(root))
        {
            try
            {
                item.Language = language;
                // Applying the template makes sure the template parts exist, so FindName can
                // locate the popup on a picker that has never been shown.
                item.ApplyTemplate();

                if (item.Template?.FindName("PART_Popup", item) is not Popup popup)
                    continue;

                if (popup.Child is not System.Windows.Controls.Calendar calendar)
                    continue;

                calendar.Language = language;

                // Switching to another mode and back makes the calendar rebuild its heading in the
                // new language; for example, Month goes through Year, while Year or Decade goes
                // through Month.
                var mode = calendar.DisplayMode;
                calendar.DisplayMode = mode == CalendarMode.Month ? CalendarMode.Year : CalendarMode.Month;
                calendar.DisplayMode = mode;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[L] Failed to refresh a date picker.");
            }
        }
    }

    /// <summary>
    /// Yields every child of a type.
    /// </summary>
    /// <param name="root">Root element</param>
    private static IEnumerable<T> findChildren<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first and lazy: a match is yielded and its own children are still searched, so
        // nested date pickers are found too.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);

            if (child is T t)
                yield return t;

            foreach (var sub in findChildren<T>(child))
                yield return sub;
        }
    }

    /// <summary>
    /// Applies the current language to the thread culture.
    /// </summary>
    public static void applyThreadCulture()
    {
        if (L.i.code.Length == 0)
            return;

        try
        {
            // An unknown code throws CultureNotFoundException, which is caught and logged; the
            // current thread is set directly as well, because the process default does not replace
            // a culture already assigned to this thread.
            var culture = CultureInfo.GetCultureInfo(L.i.code);
            CultureInfo.DefaultThreadCurrentCulture = culture;
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[L] Failed to set the thread culture. (code=" + L.i.code + ")");
        }
    }
}
