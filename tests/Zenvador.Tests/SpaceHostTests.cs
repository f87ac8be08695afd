using Zenvador.Core.Archive;

namespace Zenvador.Tests;

[Collection("moto")]
public class SpaceHostTests(MotoServer moto)
{
    [Fact]
    public void Placeholder() => Assert.StartsWith("test-bucket", moto.NewBucket());
}
