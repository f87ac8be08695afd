/*
 * Results a space page can report, each with an explicit numeric value.
 */
namespace Zenvador.Pages;

public enum SpaceResult
{
	Closed = 0,
	Done = 1,
	SignedOut = 2,
	NoWebView = 3,
}
