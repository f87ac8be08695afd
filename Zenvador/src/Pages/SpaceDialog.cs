using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Zenvador.Core.Archive;
using static Zenvador.Core.Archive.SpaceHost;
using CapturePreviewImageFormat = Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat;

namespace Zenvador.Pages;

/// <summary>
/// The Space page in a small window of its own. The page itself is Ixteza's;
/// Zenvador only hands it the sign-in that made the request. Links that lead off
/// the page open in the user's own browser.
/// </summary>
public static class SpaceDialog
{
    static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zenvador", "SpaceWeb");

    /// <summary>
    /// Returns Closed unless the page reports Done, or reports SignedOut while no picture is being
    /// taken. A null shot means no picture is wanted.
    /// </summary>
    public static async Task<SpaceResult> Show(XamlRoot root, ElementTheme theme, string? token, string shot = null)
    {
        var result = SpaceResult.Closed;

        // A little wider than the message boxes, so the page under it reads as a
        // page and not as a sentence in a frame. 560 wide, as tall as the window
        // allows: Space is a page, but it has to fit a laptop screen whole.
        var size = root.Size;
        // Height keeps 220 pixels of the window for the dialog's title, buttons and margins, held
        // between 420 and 680. A 900-high window gives 680; a 500-high one gives 420.
        var web = new WebView2
        {
            Width = 560,
            Height = Math.Clamp(size.Height - 220, 420, 680),
            DefaultBackgroundColor = Microsoft.UI.Colors.Transparent
        };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.7, FontSize = 12, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(web);
        panel.Children.Add(note);

        var dialog = new ContentDialog
        {
            Title = "Get space",
            Content = panel,
            CloseButtonText = "Close",
            RequestedTheme = theme,
            XamlRoot = root
        };
        // Let the dialog grow past its usual limits to fit the page.
        dialog.Resources["ContentDialogMaxWidth"] = 640.0;
        dialog.Resources["ContentDialogMaxHeight"] = 900.0;

        try
        {
            // The web data folder lives under the user's local app data, so the page's storage
            // lasts from one opening to the next.
            Directory.CreateDirectory(DataFolder);
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                null, DataFolder, new CoreWebView2EnvironmentOptions());
            await web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception error)
        {
            TestHook.Write("space.txt", "no webview: " + error.Message);
            // Without a working WebView2 runtime the dialog is never shown, and the caller learns
            // why from the result.
            return SpaceResult.NoWebView;
        }

        var core = web.CoreWebView2;

        // Space is the Ixteza web app and nothing else. Held to it: no host
        // objects, no menus, no dev tools, and links off it open outside.
        var settings = core.Settings;
        settings.AreHostObjectsAllowed = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreDevToolsEnabled = false;

        core.NavigationStarting += (_, e) =>
        {
            // Only the top page's own navigations are checked here. Pages that are not allowed
            // open in the browser, and frames that are not allowed are simply cancelled.
            if (Allowed(e.Uri)) return;
            e.Cancel = true;
            OpenOutside(e.Uri);
        };
        core.FrameNavigationStarting += (_, e) => { if (!Allowed(e.Uri)) e.Cancel = true; };
        // Every new window the page asks for is kept out of the dialog and sent to the browser.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenOutside(e.Uri); };

        core.NavigationCompleted += (_, e) =>
        {
            TestHook.Write("space-nav.txt", core.Source + " " + e.IsSuccess + " " + e.WebErrorStatus);
            // A navigation cancelled here because it opened in the browser is no failure to load.
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            note.Text = "The page didn't load. Check your connection, or close this and use the browser instead.";
            note.Visibility = Visibility.Visible;
        };

        // Once the page says it is listening it is handed the sign-in, and if a
        // picture of it was asked for, that is taken too. Done and Close end the
        // dialog; a signed-out page ends it only when no picture is being taken.
        core.WebMessageReceived += (sender, e) =>
        {
            TestHook.Write("space-msg.txt", e.Source + " " + e.WebMessageAsJson);
            // Messages from any other origin are ignored, so only the Space page can receive the
            // sign-in or close the dialog.
            if (!SpaceHost.FromPage(e.Source)) return;
            switch (Read(e.WebMessageAsJson))
            {
                case SpaceMessage.Ready:
                    core.PostWebMessageAsJson(TokenMessage(token));
                    // The picture is taken in the background; the dialog closes once it is saved.
                    if (shot != null) _ = SaveShot(core, shot, dialog);
                    break;
                case SpaceMessage.Done:
                    result = SpaceResult.Done;
                    dialog.Hide();
                    break;
                case SpaceMessage.Close:
                    dialog.Hide();
                    break;
                case SpaceMessage.SignedOut:
                    // While a picture is being taken, signing out does not close the dialog, so
                    // the shot is still saved.
                    if (shot == null) { result = SpaceResult.SignedOut; dialog.Hide(); }
                    break;
            }
        };

        core.Navigate(SpaceHost.PageUrl);

        await dialog.ShowAsync();
        // Closing the web view frees its browser process once the dialog is gone.
        web.Close();
        return result;
    }

    static void OpenOutside(string url)
    {
        // Only http and https links open outside; every other scheme is dropped.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            AdBox.Open(uri);
    }
    // Gives the page time to finish, saves a picture of it to the given path
    // and then closes the dialog.
    static async Task SaveShot(CoreWebView2 core, string path, ContentDialog dialog)
    {
        // Ready only means the page is listening, so the wait gives it time to draw before the
        // capture.
        await Task.Delay(4000);
        // The folder is made first so that File.Create does not fail for a path whose folder does
        // not yet exist.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        try
        {
            using (var stream = File.Create(path))
                await core.CapturePreviewAsync(CapturePreviewImageFormat.Png, stream.AsRandomAccessStream());
        }
        // A capture that fails, or runs after the dialog closed the web view, leaves no empty
        // picture behind, and the dialog still closes.
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            File.Delete(path);
        }
        dialog.Hide();
    }
}
