/*
 * Window that shows a login screen preview, built from the given wallpaper, fit, notice and
 * language. Escape first closes an open language list, otherwise the window; any mouse click
 * closes it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BelvoVex;
using BelvoVex.Windows;
using Lanrenor;

namespace BelvoVex.Windows.StoreManagement;

// 로그인 화면 미리보기.
public partial class PreviewWindow : Window {
    public PreviewWindow(BitmapImage wallpaper, WallpaperFit fit, string notice, bool showNotice, string languageCode) {
        InitializeComponent();
        preview.apply(wallpaper, fit, notice, showNotice);
        preview.setLanguage(languageCode);
    }

    // 언어 목록이 열려 있으면 ESC 는 목록만 닫고 창은 닫지 않는다.
    private void onPreviewKeyDown(object sender, KeyEventArgs e) {
        if (e.Key != Key.Escape) return;
        // Escape is marked handled in both branches, including when it only closes the language
        // list.
        e.Handled = true;
        if (preview.tryCloseLanguageList()) return;
        Close();
    }

    private void onClick(object sender, MouseButtonEventArgs e) => Close();
}
