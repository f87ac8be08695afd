namespace Zenvador.Core;

/// <summary>The daily check as Settings sets it: on or off, the time of day ("09:00"), the free space below
/// which the toast warns, and whether safe items are removed without asking.</summary>
public sealed record DailyCheckSettings(bool Enabled, string Time, long MinimumFreeBytes, bool AutoDeleteSafe);
