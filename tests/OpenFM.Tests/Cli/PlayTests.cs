// `openfm play` and `openfm playset` end to end, run as the program itself in a child process, on
// the made-up FC27 game and packs of stubs/PlayPack.
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using OpenFM.Cli;
using OpenFM.Core.Format;
using OpenFM.Examples.Assets;
using OpenFM.Stubs;

namespace OpenFM.Tests.Cli;

public class PlayTests
{
    static readonly byte[] Key = [7, .. new byte[31]];
    static readonly string KeyLine = $"play={Convert.ToHexString(Key)}";

    static (int Code, string Out, string Err) Openfm(string stdin, IDictionary<string, string>? env, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in (string[])[Path.Combine(AppContext.BaseDirectory, "openfm.dll"), .. args]) info.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) info.Environment[k] = v;
        using var p = Process.Start(info)!;
        p.StandardInput.Write(stdin); p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync(); var output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    internal static (int Code, string Out, string Err) Openfm(string stdin, params string[] args) => Openfm(stdin, null, args);

    /// <summary>The game folder; with <paramref name="versionedExe"/> FC27.exe is an assembly whose
    /// ProductVersion names changelist 123456 (a script reads as 0, which always reinstalls).</summary>
    static string Game(bool versionedExe)
    {
        var game = Directory.CreateTempSubdirectory("openfm-play").FullName;
        PlayPack.BuildGame(game, AppContext.BaseDirectory);
        if (versionedExe)
        {
            var ab = new PersistedAssemblyBuilder(new AssemblyName("FC27"), typeof(object).Assembly);
            ab.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, ["27.1.123456.0"]));
            ab.DefineDynamicModule("FC27");
            ab.Save(Path.Combine(game, "FC27.exe"));
        }
        return game;
    }

    static string Pack(string dir, string name, uint gameVersion, params (string File, byte[] Bytes)[] mods)
    {
        var path = Path.Combine(dir, name + ".ofm");
        PlayPack.WritePack(path, "play", Key, new OfmManifest { GameName = "FC27", Name = name, Version = "1", GameVersion = gameVersion }, mods);
        return path;
    }

    static bool Installed(string game, byte[] ebx)
        => Directory.EnumerateFiles(Path.Combine(game, "OpenFM27ModData", "Patch"), "*.cas", SearchOption.AllDirectories)
            .Any(f => File.ReadAllBytes(f).AsSpan().IndexOf(ebx) >= 0);

    static byte[] Park(int capacity, string title) => MadeUpGame.StadiumEbx(capacity, 1f, title);

    [Fact]
    public void PlayInstallsBothModsSkipsWhenUpToDateAndLaunchesTheGame()
    {
        var game = Game(versionedExe: true);
        var pack = Pack(game, "a", 0, ("park.fifamod", PlayPack.Mod("Park", PlayPack.Park, 300)), ("lake.fifamod", PlayPack.Mod("Lake", PlayPack.Lake, 400)));

        var first = Openfm(KeyLine, "play", game, pack, "--no-launch");
        Assert.True(first.Code == 0, first.Err);
        Assert.Contains("Installing 'a' v1", first.Out);
        Assert.True(Installed(game, Park(300, "Park")) && Installed(game, MadeUpGame.StadiumEbx(400, 1f, "Lake")));
        Assert.True(File.Exists(Path.Combine(game, "OpenFM27ModData", "openfm_pack.json")));
        Assert.Contains("already installed", Openfm(KeyLine, "play", game, pack, "--no-launch").Out);

        // The script stand-in has no product version: the changed exe stamp reinstalls, then it is started.
        PlayPack.BuildGame(game, AppContext.BaseDirectory);
        var launch = Openfm(KeyLine, "play", game, pack);
        Assert.Equal(0, launch.Code);
        Assert.Contains("Installing", launch.Out);
        Assert.Contains("\"phase\":\"openfm-host-handoff\"", launch.Out);
        Assert.Equal("-dataPath OpenFM27ModData", File.ReadAllText(Path.Combine(game, "FC27.started")).Trim());
    }

    [Fact]
    public void PlayRefusesMissingPackMissingOrWrongKeyAndModsOfAnotherVersion()
    {
        var game = Game(versionedExe: false);
        var pack = Pack(game, "a", 0, ("park.fifamod", PlayPack.Mod("Park", PlayPack.Park, 300)));
        Assert.Equal(1, Openfm(KeyLine, "play", game, Path.Combine(game, "none.ofm")).Code);
        Assert.Equal(3, Openfm("", "play", game, pack).Code);
        Assert.Equal(3, Openfm($"play={Convert.ToHexString(new byte[32])}", "play", game, pack).Code);

        var old = Pack(game, "old", 0, ("park.fifamod", PlayPack.Mod("Old park", PlayPack.Park, 300, gameVersion: 1000)));
        var (code, output, _) = Openfm(KeyLine, "play", game, old, "--no-launch");
        Assert.Equal(7, code);
        Assert.Contains("VERSION_MISMATCH\tOld park\t1000\t0", output);
        Assert.False(Directory.Exists(Path.Combine(game, "OpenFM27ModData")));
    }

    [Fact]
    public void PlaysetInstallsPacksInLoadOrderAndReinstallsWhenTheOrderChanges()
    {
        var game = Game(versionedExe: true);
        var a = Pack(game, "a", 5, ("park.fifamod", PlayPack.Mod("Park", PlayPack.Park, 300)));
        var b = Pack(game, "b", 5, ("park2.fifamod", PlayPack.Mod("Park 2", PlayPack.Park, 500)), ("lake.fifamod", PlayPack.Mod("Lake", PlayPack.Lake, 400)));

        var first = Openfm(KeyLine, "playset", game, a, b, "--no-launch");
        Assert.True(first.Code == 0, first.Err);
        // The first pack wins: its park is installed, the second pack adds its lake.
        Assert.True(Installed(game, Park(300, "Park")) && !Installed(game, Park(500, "Park 2")) && Installed(game, MadeUpGame.StadiumEbx(400, 1f, "Lake")));
        var set = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(game, "OpenFM27ModData", "openfm_set.json")));
        Assert.Equal(2, set.RootElement.GetProperty("Packs").GetArrayLength());
        Assert.Contains("already installed", Openfm(KeyLine, "playset", game, a, b, "--no-launch").Out);

        var swapped = Openfm(KeyLine, "playset", game, b, a, "--no-launch");
        Assert.Contains("Installing mod set: b v1 + a v1", swapped.Out);
        Assert.True(Installed(game, Park(500, "Park 2")));
    }

    [Fact]
    public void PlaysetRefusesNoPacksMixedVersionsAndAutorunExemptsTuFreePacksAndTakesAnOutOfRangeBaseAsNone()
    {
        var game = Game(versionedExe: false);
        var a = Pack(game, "a", 5, ("park.fifamod", PlayPack.Mod("Park", PlayPack.Park, 300)));
        var b = Pack(game, "b", 6, ("lake.fifamod", PlayPack.Mod("Lake", PlayPack.Lake, 400)));
        Assert.Equal(1, Openfm(KeyLine, "playset", game, "--no-launch", "--no-db-merge").Code);
        Assert.Equal(3, Openfm(KeyLine, "playset", game, a, b, "--no-launch").Code);
        // A title-update-free pack is left out of both version checks.
        var free = Pack(game, "free", 6, ("lake.fifamod", PlayPack.Mod("Lake", PlayPack.Lake, 400, gameVersion: 1000)));
        Assert.Equal(0, Openfm(KeyLine, "playset", game, a, free, "--tu-free", "1", "--no-launch").Code);
        Assert.Contains("System.NotSupportedException", Openfm(KeyLine, "playset", game, a, "--autorun-out", game).Err);

        // With no base every pack is required, so the refused grant ends the launch instead of
        // dropping the packs as overlays.
        using var server = new OpenFM.Stubs.EngineServer();
        var (code, output, _) = Openfm("g GRANT", new Dictionary<string, string> { [EngineEndpoint.Setting] = server.Url }, "playset", game, a, a, "--base-index", "5");
        Assert.Equal(9, code);
        Assert.DoesNotContain("ADDON_DROPPED", output);
    }
}
