using System;
using System.IO.Compression;

namespace Zenvador.Core;

public sealed class BadPatternException : Exception
{
    /// <summary>
    /// Carries the offending pattern text in the message for reporting.
    /// </summary>
    public BadPatternException(string pattern) : base($"Not a valid pattern: {pattern}") { }
}
