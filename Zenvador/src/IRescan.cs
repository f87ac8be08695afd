namespace Zenvador;

/// <summary>
/// Implemented by a page whose figures go stale and must be scanned again.
/// </summary>
public interface IRescan
{
	/// <summary>
	/// Called when the page's figures need scanning again.
	/// </summary>
	void Rescan();
}
