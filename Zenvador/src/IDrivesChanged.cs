namespace Zenvador;

/// <summary>
/// Implemented by a page that must react when the drive layout changes.
/// </summary>
public interface IDrivesChanged
{
	/// <summary>
	/// Called when drives are added, removed or changed.
	/// </summary>
	void DrivesChanged();
}
