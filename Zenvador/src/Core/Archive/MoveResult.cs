/*
 * Possible outcomes of an archive move, each with an explicit numeric value.
 */
namespace Zenvador.Core.Archive;

public enum MoveResult
{
	Moved = 0,
	Uploaded = 1,
	Failed = 2,
	Changed = 3,
}
