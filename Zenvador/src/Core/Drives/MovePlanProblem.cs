/*
 * Problems a drive move plan can report, each with an explicit number.
 */
namespace Zenvador.Core.Drives;

public enum MovePlanProblem
{
	Missing = 0,
	InvalidName = 1,
	Fat32TooLarge = 2,
	NotEnoughSpace = 3,
	AlreadyExists = 4,
}
