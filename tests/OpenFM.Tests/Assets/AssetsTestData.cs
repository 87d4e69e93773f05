// Shared by the asset tests: the made-up game's type SDK, loaded once (MadeUpGame.cs of the
// example is compiled into this assembly, so its Sdk types are this assembly's own).
using OpenFM.Core.Assets;
using OpenFM.Examples.Assets;

namespace OpenFM.Tests.Assets;

internal static class AssetsTestData
{
    private static EbxTypeSdk? _sdk;
    public static EbxTypeSdk TypeSdk => _sdk ??= EbxTypeSdk.Load(MadeUpGame.SdkPath);
}
