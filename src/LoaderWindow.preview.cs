/*
 * Lays the window out off-screen at 660 and 960 pixels wide and 540 high, checking that login
 * fields, buttons and release notes keep usable sizes. Each passed check's name is collected, and
 * the first failure throws InvalidDataException carrying that name. Calling ShowAccount switches
 * panels, and the API client is disposed at the end.
 */
using System.Windows;
using System.Windows.Controls;
using Pusula.Loader.Core;
namespace Pusula.Loader;
public sealed partial class LoaderWindow
{
    internal List<string> VerifyLayout()
    {
        var checks = new List<string>();
        void Check(bool valid, string name)
        {
            if (!valid) throw new InvalidDataException(name);
            checks.Add(name);
        }
        var root = (FrameworkElement)Content!;
        foreach (var width in new[] { 660d, 960d })
        {
            // Reset on each pass because ShowAccount in the previous pass left _ready showing.
            _login.Visibility = Visibility.Visible; _ready.Visibility = Visibility.Collapsed;
            root.Measure(new Size(width, 540)); root.Arrange(new Rect(0, 0, width, 540)); root.UpdateLayout();
            Check(_username.ActualWidth >= 300 && _password.ActualWidth >= 300, $"{width}px: login inputs remain usable");
            Check(_loginButton.ActualHeight >= 40, $"{width}px: login button remains usable");
            // Maps the username box's right edge into root coordinates, so a box wider than the
            // window fails here.
            Check(_username.TranslatePoint(new Point(_username.ActualWidth, 0), root).X <= width, $"{width}px: fields stay inside the window");
            ShowAccount(new("preview", "kaptan", "admin", true));
            _version.Text = "Güncel sürüm: 2.26.0\nKolay hesap seçimi, NPC’ye özel eşyalar, tam can filtresi ve görev önceliği.";
            root.Measure(new Size(width, 540)); root.Arrange(new Rect(0, 0, width, 540)); root.UpdateLayout();
            Check(_open.ActualWidth >= 300 && _open.ActualHeight >= 40, $"{width}px: account actions fit");
            Check(_version.ActualWidth <= 440, $"{width}px: release notes wrap within the form");
        }
        // After this the window's API client is disposed, so it cannot make requests.
        _api.Dispose();
        return checks;
    }
}
