/*
 * Per-file outcome of a drive move, each with an explicit numeric value.
 */
namespace Zenvador.Core.Drives;

public enum MoveFileStatus
{
	Moved = 0,
	RecycleFailed = 1,
	Failed = 2,
	DriveRemoved = 3,
}
