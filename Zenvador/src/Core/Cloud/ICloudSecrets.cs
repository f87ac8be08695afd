namespace Zenvador.Core.Cloud;

/// <summary>Keeps cloud secrets under a reference.</summary>
public interface ICloudSecrets
{
	void Save(string reference, CloudSecret secret);

	/// <summary>
	/// Null when nothing is saved under the reference.
	/// </summary>
	CloudSecret? Load(string reference);

	void Delete(string reference);
}
