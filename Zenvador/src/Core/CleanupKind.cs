/*
 * Categories of cleanup candidates, each numbered explicitly so existing values stay put when
 * members are added.
 */
namespace Zenvador.Core;

public enum CleanupKind
{
	Temp = 0,
	OldInstaller = 1,
	ErrorReport = 2,
	DevCache = 3,
	BuildOutput = 4,
	AndroidEmulator = 5,
	MoreCache = 6,
	Docker = 7,
	UpdateLeftover = 8,
	RecycleBin = 9,
	AndroidSdk = 10,
	VirtualDisk = 11,
}
