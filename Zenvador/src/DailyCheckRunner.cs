/*
 * Runs one unattended storage check and reports it with a Windows app notification. Run reads the
 * settings, scans for cleanup candidates, recycles the ones planned for clearing, saves what
 * remains as the last scan, records the activity and shows a toast. A click on that toast reaches
 * the handler set up by RegisterNotifications, which sets OpenCleanup and raises CleanupAsked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Zenvador.Core;

namespace Zenvador;

/// <summary>
/// The daily check: scans, recycles what is safe to remove, records the result and shows a toast.
/// </summary>
public static class DailyCheckRunner
{
    /// <summary>
    /// Set on each notification click: true only when the click's argument contains Cleanup,
    /// ignoring case, and false for any other click.
    /// </summary>
    public static bool OpenCleanup { get; set; }

    /// <summary>Raised, on the notification's thread, each time a click sets <see cref="OpenCleanup"/>.</summary>
    public static event Action? CleanupAsked;

    public static void RegisterNotifications()
    {
        try
        {
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.NotificationInvoked += static (_, args) =>
            {
                OpenCleanup = args.Argument.Contains("Cleanup", StringComparison.OrdinalIgnoreCase);
                if (OpenCleanup) CleanupAsked?.Invoke();
            };
            // The handler is attached before Register is called; a failure in either is swallowed,
            // and clicks then go unhandled.
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Register();
        }
        catch { }
    }

    /// <summary>
    /// Returns 0 when the check is disabled or completes, and 1 when any step throws.
    /// </summary>
    public static int Run()
    {
        try
        {
            DailyCheckSettings settings = DailyCheck.ReadSettings();
            if (!settings.Enabled)
                return 0;

            CleanupLocations locations = CleanupLocations.ForThisUser();
            DateTime now = DateTime.UtcNow;
            long recycle = RecycleBin.TotalBytes();
            List<CleanupItem> planned = CleanupScanner.Scan(locations, now, recycle, default, SmartChecks.DockerDf);
            var (clear, studied) = DailyCheck.Plan(planned, new CleanupPreferences(), settings.AutoDeleteSafe);

            var removed = new List<CleanupItem>();
            foreach (CleanupItem item in clear)
            {
                // An item whose own path cannot be recycled is skipped along with its Also paths;
                // the results for Also paths are not checked.
                if (!RecycleBin.Recycle(item.Path))
                    continue;
                foreach (string root in item.Also ?? [])
                    RecycleBin.Recycle(root);
                removed.Add(item);
            }

            // Everything scanned but not recycled is saved, together with the folder list from the
            // previous scan.
            var stillThere = planned.Except(removed).ToList();
            var previous = LastScan.Read(DailyCheck.LastScanPath);
            var result = new LastScan(DateTime.UtcNow, previous?.Folders, stillThere);
            result.Write(DailyCheck.LastScanPath);

            // Free space of the drive that holds the user profile: a profile under C:\Users gives
            // the root C:\, which is trimmed to C: to match a drive name. With no match, free is
            // 0.
            var free = StorageScan.Drives().Where(static x => x.Name.Equals(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)).Select(static x => x.Free).FirstOrDefault();
            // Bytes left for review and bytes actually recycled both feed the activity record and
            // the toast.
            long review = studied.Sum(static x => x.Bytes);
            long movedOff = removed.Sum(static x => x.Bytes);
            DailyCheck.Record(new DailyCheckActivity(DateTime.UtcNow, free, review, movedOff, removed.Count));
            ShowToast(free, settings.MinimumFreeBytes, review, movedOff);
            return 0;
        }
        catch
        {
            return 1;
        }
    }

    private static void ShowToast(long free, long minimum, long review, long removed)
    {
        // The subject begins with Only when free space is below the configured minimum.
        string subject = free < minimum ? $"Only {Bytes.Format(free)} free" : $"{Bytes.Format(free)} free";
        string body = removed > 0
            ? $"Cleaned {Bytes.Format(removed)}. {Bytes.Format(review)} needs your review."
            : $"{Bytes.Format(review)} can be reviewed in Developer cleanup.";

        try
        {
            // The toast body and its button both carry open=Cleanup, which the click handler
            // matches.
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Register();
            var notification = new Microsoft.Windows.AppNotifications.Builder.AppNotificationBuilder()
                .AddText(subject)
                .AddText(body)
                .AddArgument("open", "Cleanup")
                .AddButton(new Microsoft.Windows.AppNotifications.Builder.AppNotificationButton("Review in Zenvador")
                    .AddArgument("open", "Cleanup"))
                .BuildNotification();
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.Show(notification);
        }
        catch
        {
        }
    }
}
