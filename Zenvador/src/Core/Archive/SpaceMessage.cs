/*
 * Kinds of space message, each pinned to an explicit integer value.
 */
namespace Zenvador.Core.Archive;

public enum SpaceMessage
{
	None = 0,
	Ready = 1,
	Done = 2,
	Close = 3,
	SignedOut = 4,
	Error = 5,
}
