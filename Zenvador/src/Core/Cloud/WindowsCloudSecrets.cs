using Zenvador.Core.Archive;

namespace Zenvador.Core.Cloud;

/// <summary>The Windows Credential Manager, for this PC's user: one generic credential per reference.</summary>
public sealed class WindowsCloudSecrets : ICloudSecrets
{
    public void Save(string reference, CloudSecret secret) => CloudSecrets.SaveJson(secret, reference, secret.AccessKeyId);

    public CloudSecret? Load(string reference) => CloudSecrets.LoadJson<CloudSecret>(reference);

    public void Delete(string reference) => CloudSecrets.Forget(reference);
}
