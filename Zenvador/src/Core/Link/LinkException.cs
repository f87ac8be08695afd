namespace Zenvador.Core.Link;

/// <summary>Throws carry a user-facing Message and a wire Code.</summary>
public class LinkException : Exception
{
    /// <summary>
    /// Code defaults to "failed" when the thrower gives none.
    /// </summary>
    public LinkException(string message, string code = "failed") : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
