/*
 * Broad categories a file can fall into, each with an explicit integer value.
 */
namespace Zenvador.Core;

public enum FileKind
{
	Document = 0,
	Image = 1,
	Video = 2,
	Audio = 3,
	Archive = 4,
	Installer = 5,
	Code = 6,
	Other = 7,
}
