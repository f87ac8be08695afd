namespace Zenvador.Core.Archive;

/// <summary>Where an open device link stands.</summary>
public enum LinkState
{
	/// <summary>
	/// Waiting is the zero default, so an unset state reads as still waiting.
	/// </summary>
	Waiting = 0,
	Approved = 1,
	Declined = 2,
	Expired = 3,
}
