using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Zenvador.Core.Mcp;

namespace Zenvador;

/// <summary>
/// The start. <c>--mcp</c> serves the MCP server on standard input and output, <c>--daily-check</c>
/// runs the daily check (the scheduled task starts it so), and anything else opens the window.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--mcp"))
            return Mcp();
        if (args.Contains("--daily-check"))
            return DailyCheckRunner.Run();

        DailyCheckRunner.RegisterNotifications();
        // A click on the daily check's toast starts the program anew: the click arrives as how
        // the program was started, not as an event.
        if (AppInstance.GetCurrent().GetActivatedEventArgs() is { Kind: ExtendedActivationKind.AppNotification, Data: AppNotificationActivatedEventArgs toast })
            DailyCheckRunner.OpenCleanup = toast.Argument.Contains("Cleanup", StringComparison.OrdinalIgnoreCase);

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(start =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        return 0;
    }

    /// <summary>The MCP server for this user, until its input ends; its exit code is the server's.</summary>
    private static int Mcp()
    {
        var context = new McpContext
        {
            Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            LastScanPath = ScanCache.SavedPath,
            Version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "",
            ActionLogPath = McpSettings.LogPath,
        };
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        return new McpServer(input, output, Console.Error, context).RunAsync().GetAwaiter().GetResult();
    }
}
