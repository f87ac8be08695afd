/*
 * Shows the app's settings, loads saved values into the controls when the page is opened, and
 * writes each change back as the user edits. OnNavigatedTo sets _loading while it fills the
 * controls, so change events raised by those assignments return without saving. Daily check edits
 * go to the Windows scheduled task first, and the settings file is written only if that succeeds.
 * AppSettings keeps key=value lines in a text file under local application data and ignores IO
 * errors when reading or writing it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvador.Core;

namespace Zenvador.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Holds the machine profiles: OnNavigatedTo reads them into the checkboxes and
    /// Profiles_Changed writes them back.
    /// </summary>
    readonly CleanupPreferences _preferences = new();
    MainWindow? _window;
    /// <summary>
    /// True only while OnNavigatedTo assigns control values, so every change handler skips saving
    /// during that time.
    /// </summary>
    bool _loading;

    public SettingsPage()
    {
        InitializeComponent();
        var version = typeof(SettingsPage).Assembly.GetName().Version;
        Version.Text = version == null ? "" : $"Version {version.Major}.{version.Minor}.{version.Build}";
        // Used when the process path is unavailable; SaveDailyCheck builds the same path.
        var exe = Environment.ProcessPath ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Zenvador", "Zenvador.exe");
        // JsonSerializer.Serialize quotes and escapes the path, doubling its backslashes, so the
        // snippet is valid JSON that launches the executable with --mcp.
        McpSnippet.Text = "{\"mcpServers\":{\"zenvador\":{\"command\":" + System.Text.Json.JsonSerializer.Serialize(exe)
                          + ",\"args\":[\"--mcp\"]}}}";
        // The freed amount is added only when it is above zero.
        var actions = Zenvador.Core.Mcp.McpSettings.Actions().Select(x => $"{x.TimeUtc.ToLocalTime():g}  {x.Tool}{(x.Freed > 0 ? " · " + Zenvador.Core.Bytes.Format(x.Freed) : "")}").ToList();
        McpActions.ItemsSource = actions; NoMcpActions.Visibility = actions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var daily = Zenvador.Core.DailyCheck.Activities().Select(x => $"{x.TimeUtc.ToLocalTime():g}  {Zenvador.Core.Bytes.Format(x.FreeBytes)} free · cleaned {Zenvador.Core.Bytes.Format(x.RemovedBytes)} · review {Zenvador.Core.Bytes.Format(x.ReviewBytes)}").ToList();
        DailyCheckActions.ItemsSource = daily; NoDailyCheckActions.Visibility = daily.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _window = e.Parameter as MainWindow;
        _loading = true;
        // Picks the item whose Tag equals the saved theme, or the first item if none matches.
        ThemeBox.SelectedItem = ThemeBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == AppSettings.Theme)
                                ?? ThemeBox.Items[0];
        AllowAgentCleanup.IsOn = Zenvador.Core.Mcp.McpSettings.AllowCleanup;
        var daily = Zenvador.Core.DailyCheck.ReadSettings();
        DailyCheckEnabled.IsOn = daily.Enabled; DailyCheckAutoSafe.IsOn = daily.AutoDeleteSafe; DailyCheckAutoSafe.IsEnabled = daily.Enabled;
        // Falls back to 09:00 when the stored time does not parse.
        DailyCheckTime.Time = TimeSpan.TryParse(daily.Time, out var value) ? value : TimeSpan.FromHours(9);
        // Converts bytes to whole GiB with a minimum of 1: 5368709120 gives 5, and 300 MB gives 1.
        DailyCheckFreeGb.Value = Math.Max(1, Math.Round(daily.MinimumFreeBytes / 1073741824.0));
        var selected = _preferences.Profiles.ToHashSet();
        DeveloperProfile.IsChecked = selected.Contains(MachineProfile.Developer); BusinessProfile.IsChecked = selected.Contains(MachineProfile.Business);
        CreativeProfile.IsChecked = selected.Contains(MachineProfile.Creative); EverydayProfile.IsChecked = selected.Contains(MachineProfile.Everyday);
        _loading = false;
    }

    void DailyCheck_Changed(object sender, RoutedEventArgs e)
    {
        DailyCheckAutoSafe.IsEnabled = DailyCheckEnabled.IsOn; SaveDailyCheck();
    }
    void DailyCheckAutoSafe_Changed(object sender, RoutedEventArgs e) => SaveDailyCheck();
    void DailyCheckTime_Changed(object sender, TimePickerValueChangedEventArgs e) => SaveDailyCheck();
    void DailyCheckFree_Changed(NumberBox sender, NumberBoxValueChangedEventArgs args) => SaveDailyCheck();
    void SaveDailyCheck()
    {
        // A cleared NumberBox reports NaN, and nothing is saved in that case.
        if (_loading || double.IsNaN(DailyCheckFreeGb.Value)) return;
        // Formats the time as two-digit hours and minutes, so 9 h 5 min becomes "09:05".
        var time = $"{(int)DailyCheckTime.Time.TotalHours:00}:{DailyCheckTime.Time.Minutes:00}";
        // The cast comes before the multiplication, so 2.7 is truncated to 2 and stored as
        // 2147483648 bytes.
        var value = new DailyCheckSettings(DailyCheckEnabled.IsOn, time, (long)DailyCheckFreeGb.Value * 1024 * 1024 * 1024, DailyCheckAutoSafe.IsOn);
        var exe = Environment.ProcessPath ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Zenvador", "Zenvador.exe");
        // If Windows rejects the task change, the settings file keeps its previous values.
        var ok = DailyCheck.SetScheduled(value.Enabled, exe, value.Time);
        if (ok) DailyCheck.WriteSettings(value);
        DailyCheckStatus.Text = ok ? (value.Enabled ? "Scheduled every day at " + value.Time + "." : "Daily check is off.") : "Windows could not update the daily task.";
    }

    void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ThemeBox.SelectedItem is not ComboBoxItem item || item.Tag is not string theme) return;
        AppSettings.Theme = theme;
        // With no MainWindow passed at navigation, the theme is saved but not applied until it is
        // next loaded.
        _window?.ApplyTheme();
    }

    void AllowAgentCleanup_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) Zenvador.Core.Mcp.McpSettings.AllowCleanup = AllowAgentCleanup.IsOn;
    }

    void Profiles_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var profiles = new List<MachineProfile>();
        if (DeveloperProfile.IsChecked == true) profiles.Add(MachineProfile.Developer);
        if (BusinessProfile.IsChecked == true) profiles.Add(MachineProfile.Business);
        if (CreativeProfile.IsChecked == true) profiles.Add(MachineProfile.Creative);
        if (EverydayProfile.IsChecked == true) profiles.Add(MachineProfile.Everyday);
        // The list is always in Developer, Business, Creative, Everyday order and is empty when
        // nothing is checked.
        _preferences.SetProfiles(profiles);
    }

    void CopyMcp_Click(object sender, RoutedEventArgs e)
    {
        var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
        data.SetText(McpSnippet.Text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
    }
}

/// <summary>
/// Preferences kept in a small text file in the local application data folder.
/// </summary>
public static class AppSettings
{
    static string File =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zenvador", "settings.txt");

    public static string Theme
    {
        // A missing key or unreadable file yields "System".
        get => Read("theme") ?? "System";
        set => Write("theme", value);
    }

    static string? Read(string key)
    {
        try
        {
            // Each line is split at its first '=', so values may contain '='. The first line with
            // a matching key wins. A missing file or an IOException gives null.
            return System.IO.File.Exists(File)
                ? System.IO.File.ReadAllLines(File).Select(l => l.Split('=', 2)).FirstOrDefault(p => p.Length == 2 && p[0] == key)?[1]
                : null;
        }
        catch (System.IO.IOException) { return null; }
    }

    static void Write(string key, string value)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
            // Removes any existing line for the key, then appends the new one, so an updated key
            // moves to the end of the file.
            var lines = System.IO.File.Exists(File)
                ? System.IO.File.ReadAllLines(File).Where(l => !l.StartsWith(key + "=")).ToList()
                : new List<string>();
            lines.Add(key + "=" + value);
            System.IO.File.WriteAllLines(File, lines);
        }
        catch (System.IO.IOException) { }
    }
}
