namespace Zenvador.Core;

/// <summary>Lists the drives of this machine.</summary>
public interface IDriveSource
{
	/// <summary>
	/// A list of drive rows; it cannot be changed through this interface.
	/// </summary>
	IReadOnlyList<DriveRow> GetDrives();
}
