using Sdk.Games;
using Sdk.Resources;

namespace OpenFM.Tests.Sdk;

/// <summary>Bytecode script resources compiled through lib/luacmp.dll (the stubs/luacmp stand-in).</summary>
public class CompiledLuaTests
{
    private static CompiledLuaResource BytecodeResource() => new(new MemoryStream(new byte[26])) { IsByteCode = true, Payload = [] };

    [Fact]
    public void Bytecode_script_source_compiles_to_Lua_53()
    {
        var lua = BytecodeResource();
        lua.CompileSource(["local x = 40", "return x + 2"], new FC27GameInfo().FrostbiteVersion);

        Assert.Equal("\u001bLua"u8.ToArray(), lua.Payload[..4]);
        Assert.Equal("Lua 5.3", lua.BytecodeVersionName);
        Assert.True(lua.IsSourceRoundTripSupported);

        using var stream = new MemoryStream();
        lua.Write(stream);
        stream.Position = 0;
        Assert.Equal(lua.Payload, new CompiledLuaResource(stream).Payload);
    }

    [Fact]
    public void Failed_compile_reports_the_compiler_message_and_keeps_the_payload()
    {
        var lua = BytecodeResource();
        var error = Assert.Throws<InvalidOperationException>(() => lua.CompileSource("local x = = 1", new FC27GameInfo().FrostbiteVersion));
        Assert.Contains("unexpected symbol near '='", error.Message);
        Assert.Empty(lua.Payload);

        // Profiles before Frostbite 2020 ask for 4-byte integers and numbers, which Lua 5.3 here does not write.
        error = Assert.Throws<InvalidOperationException>(() => lua.CompileSource("return 1", new FIFA21GameInfo().FrostbiteVersion));
        Assert.Contains("not 4 and 4", error.Message);
    }
}
