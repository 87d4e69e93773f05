// `openfm play` and `openfm playset` on the made-up FC27 game and packs of stubs/PlayPack. The
// launch-token check is in force and no token passes it, so the program itself (a child process)
// ends there; the install and launch behind it run through RunWithKeys/RunSetWithKeys, handed the
// pack key that stubs/PlayPack prints, as Run and RunSet hand them the keys they read.
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using OpenFM.Cli;
using OpenFM.Core;
using OpenFM.Core.Format;
using OpenFM.Examples.Assets;
using OpenFM.Stubs;

namespace OpenFM.Tests.Cli;

[CollectionDefinition("openfm console", DisableParallelization = true)]
public class ConsoleCollection;

[Collection("openfm console")]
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

    static (int Code, string Out, string Err) Openfm(string stdin, params string[] args) => Openfm(stdin, null, args);

    /// <summary>The steps behind the key read, with the pack key (or <paramref name="key"/>) and the output they print.</summary>
    static (int Code, string Out) Behind(Func<IOfmKeyProvider, int> run, byte[]? key = null)
    {
        var saved = Console.Out; var output = new StringWriter(); Console.SetOut(output);
        try { return (run(new DictionaryKeyProvider(new() { ["play"] = key ?? (byte[])Key.Clone() })), output.ToString()); }
        finally { Console.SetOut(saved); }
    }

    internal static (int Code, string Out) Play(string game, string pack, bool noLaunch = true, bool noDbMerge = false, byte[]? key = null)
        => Behind(keys => PlayCommand.RunWithKeys(game, pack, keys, "OpenFM27ModData", "FC27.exe", noLaunch, false, noDbMerge), key);

    static (int Code, string Out) PlaySet(string game, string[] packs, string[]? tuFree = null, string? autorunOut = null)
        => Behind(keys => PlayCommand.RunSetWithKeys(game, packs, new HashSet<string>(tuFree ?? []), keys, "OpenFM27ModData", "FC27.exe", true, false, false, autorunOut));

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

        var first = Play(game, pack);
        Assert.Equal(0, first.Code);
        Assert.Contains("Installing 'a' v1", first.Out);
        Assert.True(Installed(game, Park(300, "Park")) && Installed(game, MadeUpGame.StadiumEbx(400, 1f, "Lake")));
        Assert.True(File.Exists(Path.Combine(game, "OpenFM27ModData", "openfm_pack.json")));
        Assert.Contains("already installed", Play(game, pack).Out);

        // The script stand-in has no product version: the changed exe stamp reinstalls, then it is started.
        PlayPack.BuildGame(game, AppContext.BaseDirectory);
        var launch = Play(game, pack, noLaunch: false);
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
        Assert.Equal(3, Play(game, pack, key: new byte[32]).Code);

        var old = Pack(game, "old", 0, ("park.fifamod", PlayPack.Mod("Old park", PlayPack.Park, 300, gameVersion: 1000)));
        var (code, output) = Play(game, old);
        Assert.Equal(7, code);
        Assert.Contains("VERSION_MISMATCH\tOld park\t1000\t0", output);
        Assert.False(Directory.Exists(Path.Combine(game, "OpenFM27ModData")));
    }

    [Fact]
    public void PlayAndPlaysetWithAStdinKeyButNoLaunchTokenThatVerifiesExitEightBeforeInstalling()
    {
        var game = Game(versionedExe: false);
        var pack = Pack(game, "a", 0, ("park.fifamod", PlayPack.Mod("Park", PlayPack.Park, 300)));
        var (code, _, err) = Openfm(KeyLine, "play", game, pack, "--no-launch");
        Assert.Equal(8, code);
        Assert.Contains("launch token rejected: no launch token", err);
        Assert.Equal(8, Openfm($"{KeyLine}\nt play cGxheQ==.AAAA", "playset", game, pack, "--no-launch").Code);
        Assert.False(Directory.Exists(Path.Combine(game, "OpenFM27ModData")));
    }

    [Fact]
    public void PlaysetInstallsPacksInLoadOrderAndReinstallsWhenTheOrderChanges()
    {
        var game = Game(versionedExe: true);
        var a = Pack(game, "a", 5, ("park.fifamod", PlayPack.Mod("Park", PlayPack.Park, 300)));
        var b = Pack(game, "b", 5, ("park2.fifamod", PlayPack.Mod("Park 2", PlayPack.Park, 500)), ("lake.fifamod", PlayPack.Mod("Lake", PlayPack.Lake, 400)));

        var first = PlaySet(game, [a, b]);
        Assert.Equal(0, first.Code);
        // The first pack wins: its park is installed, the second pack adds its lake.
        Assert.True(Installed(game, Park(300, "Park")) && !Installed(game, Park(500, "Park 2")) && Installed(game, MadeUpGame.StadiumEbx(400, 1f, "Lake")));
        var set = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(game, "OpenFM27ModData", "openfm_set.json")));
        Assert.Equal(2, set.RootElement.GetProperty("Packs").GetArrayLength());
        Assert.Contains("already installed", PlaySet(game, [a, b]).Out);

        var swapped = PlaySet(game, [b, a]);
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
        Assert.Equal(3, PlaySet(game, [a, b]).Code);
        // A title-update-free pack is left out of both version checks.
        var free = Pack(game, "free", 6, ("lake.fifamod", PlayPack.Mod("Lake", PlayPack.Lake, 400, gameVersion: 1000)));
        Assert.Equal(0, PlaySet(game, [a, free], tuFree: [free]).Code);
        Assert.Throws<NotSupportedException>(() => PlaySet(game, [a], autorunOut: game));

        // With no base every pack is required, so the refused grant ends the launch instead of
        // dropping the packs as overlays.
        using var server = new OpenFM.Stubs.EngineServer();
        var (code, output, _) = Openfm("g GRANT", new Dictionary<string, string> { [EngineEndpoint.Setting] = server.Url }, "playset", game, a, a, "--base-index", "5");
        Assert.Equal(9, code);
        Assert.DoesNotContain("ADDON_DROPPED", output);
    }
}
