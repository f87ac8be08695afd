namespace Zenvador.Core;

/// <summary>One daily check: when it ran, the free space it saw, what is left to review, and what it removed.</summary>
public sealed record DailyCheckActivity(DateTime TimeUtc, long FreeBytes, long ReviewBytes, long RemovedBytes, int RemovedCount);
