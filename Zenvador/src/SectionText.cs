/*
 * Maps each Section value to the words the shell and screens show for it: a title, a one-line
 * detail and a placeholder for screens not yet built, plus two fixed notes. Every lookup ends in a
 * catch-all arm, so a Section value not listed here still gets text instead of throwing.
 */
namespace Zenvador;

/// <summary>
/// The copy kept in one place so the shell and the screens agree.
/// </summary>
public static class SectionText
{
    /// <summary>
    /// In this regular string literal the doubled backslash becomes a single backslash, so the
    /// folder reads Downloads\Zenvador on screen.
    /// </summary>
    public const string ReceiveNote =
        "While this is on and Zenvador is open, other Zofles on this network can find this PC and offer files. The first time a device sends, this PC shows a 6-digit code to type there, and you accept every send. Files go to Downloads\\Zenvador.";

    public const string FirewallNote =
        "If Windows Firewall asks about Zenvador, allow it on Private networks only (your home or work Wi-Fi). Leave Public networks unticked.";

    /// <summary>
    /// Any section not listed falls back to its enum name via ToString, so Section.Storage is
    /// titled "Storage".
    /// </summary>
    public static string Title(Section s) => s switch
    {
        Section.Home => "Overview",
        Section.Send => "Nearby",
        Section.Cloud => "Cloud drive",
        Section.CloudFiles => "Cloud files",
        _ => s.ToString()
    };

    /// <summary>
    /// Any section without its own arm, Home included, gets the general tagline.
    /// </summary>
    public static string Detail(Section s) => s switch
    {
        Section.Storage => "See what fills your drives: used and free space, and the biggest folders in your user folder.",
        Section.Cleanup => "Find things that are safe to remove, each with a reason. Everything goes to the Recycle Bin, so you can undo.",
        Section.Send => "Send files to a nearby Zenvador on Windows, Mac, iPhone or Android, over the same Wi-Fi.",
        Section.CloudFiles => "Browse, search and manage files in your own cloud storage: any S3-compatible service, with the key kept on this PC.",
        _ => "Organize, cleanup, find. Zenvador it.",
    };

    /// <summary>What Home shows for a section that is not built yet.</summary>
    public static string Coming(Section s) => s switch
    {
        Section.Storage => "Storage comes in the next version: your drives with used and free space, and the big folders.",
        Section.Cleanup => "Cleanup comes in the next version: Temp files, old installers in Downloads, Windows Update leftovers and the Recycle Bin, each with a reason.",
        Section.Send => "Sending comes in a later version: pick files, choose a nearby Zenvador and type the 6-digit code it shows.",
        _ => ""
    };
}
