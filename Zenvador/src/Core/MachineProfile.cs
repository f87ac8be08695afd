/*
 * Kinds of machine profile, each given an explicit integer value.
 */
namespace Zenvador.Core;

public enum MachineProfile
{
	Developer = 0,
	Business = 1,
	Creative = 2,
	Everyday = 3,
}
