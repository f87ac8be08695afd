/*
 * What to do with a cleanup item, as an explicitly numbered choice.
 */
namespace Zenvador.Core;

public enum CleanupChoice
{
	Delete = 0,
	MoveToCloud = 1,
	Keep = 2,
}
