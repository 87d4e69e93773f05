using System.Diagnostics;
using OpenFM.Cli;
using OpenFM.Cli.Handoff;

namespace OpenFM.Tests.Cli;

[Collection("openfm console")]
public class CliTests
{
    const string Hex = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";

    [Fact]
    public void NoCommandOrUnknownCommandPrintsUsageAndReturnsOne()
    {
        var saved = Console.Error; var err = new StringWriter(); Console.SetError(err);
        try { Assert.Equal(1, Program.Main([])); Assert.Equal(1, Program.Main(["fly"])); }
        finally { Console.SetError(saved); }
        Assert.Contains("Usage: openfm play", err.ToString());
    }

    [Fact]
    public void ReadKeyLinesParsesKeysTokensAndGrant()
    {
        var input = $"k1 = {Hex}\r\nt k1 TOKEN1\ng GRANT\nbad={Hex[..62]}zz\nshort=00\nk2={Hex}{new string(' ', 1500)}\nk3={new string('a', 2000)}\nk4={Hex}";
        var map = new Dictionary<string, byte[]>(); var tokens = new Dictionary<string, string>();
        PlayCommand.ReadKeyLines(new StringReader(input), map, tokens, out var grant);
        Assert.Equal(["k1", "k2", "k4"], map.Keys.Order());
        Assert.Equal(Convert.FromHexString(Hex), map["k4"]);
        Assert.Equal("TOKEN1", tokens["k1"]);
        Assert.Equal("GRANT", grant);
    }

    [Fact]
    public void ResolvePacksFailsOnARefusedRequiredPackAndDropsARefusedOverlay()
    {
        var refuse = (string id) => id == "b" ? throw new EngineClient.GrantException("refused", true) : new EngineClient.OpenResult(new byte[32], "", false, null);
        Assert.Throws<EngineClient.GrantException>(() => PlayCommand.ResolvePacks(["a.ofm", "b.ofm"], -1, [], [], p => p[..1], refuse, (_, _, _, _, _) => { }));
        var map = new Dictionary<string, byte[]>();
        Assert.Equal(["a.ofm"], PlayCommand.ResolvePacks(["a.ofm", "b.ofm"], 0, map, [], p => p[..1], refuse, (_, _, _, _, _) => { }));
        Assert.Equal(["a"], map.Keys);
    }

    [Fact]
    public void PlayWithAGrantRefusedByTheLicenceServerExitsNine()
    {
        using var server = new OpenFM.Stubs.EngineServer();
        var dir = Directory.CreateTempSubdirectory("openfm-cli").FullName;
        var pack = Path.Combine(dir, "pack.ofm");
        File.WriteAllBytes(pack, [.. "OFMC"u8, 1, 4, .. "abcd"u8]);
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "openfm.dll"), "play", dir, pack }) info.ArgumentList.Add(a);
        info.Environment[EngineEndpoint.Setting] = server.Url;
        using var p = Process.Start(info)!;
        p.StandardInput.WriteLine("g GRANT"); p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync(); p.StandardOutput.ReadToEnd(); p.WaitForExit();
        Assert.Equal(9, p.ExitCode);
        Assert.Contains("403", err.Result);
    }

    static readonly DateTimeOffset T0 = new(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);

    static string Offer(int pid = 200, int hostPid = 100, string support = "Fet27.Support.100.7.dll", DateTimeOffset? utc = null, string extra = "")
    {
        var created = T0.AddSeconds(1).UtcDateTime.ToFileTimeUtc();
        return $"{{\"phase\":\"openfm-host-handoff\",\"pid\":{pid},\"hostPid\":{hostPid},\"hostCreated\":\"{created}\",\"gameCreated\":\"{created}\"," +
               $"\"support\":\"{support}\",\"nonce\":\"0123456789abcdef0123456789ABCDEF\",\"utc\":\"{(utc ?? T0.AddSeconds(2)):yyyy-MM-dd'T'HH:mm:ss.fff'Z'}\"{extra}}}";
    }

    [Fact]
    public void HandoffRejectsBadOffersEarlyOffersAndRepeats()
    {
        var io = new TestIo(null);
        var now = T0.AddSeconds(7.1);
        using var session = new HandoffSession(T0, () => now, _ => true, () => true, io);
        Assert.Equal(HandoffResult.Invalid, session.ProcessLine(Offer(), true));
        now = T0.AddSeconds(3);
        Assert.Equal(HandoffResult.Invalid, session.ProcessLine(Offer(extra: ",\"pid\":300"), true));
        Assert.Equal(HandoffResult.Invalid, session.ProcessLine(Offer(pid: 100), true));
        Assert.Equal(HandoffResult.Invalid, session.ProcessLine(Offer(support: "Fet27.Support.100.07.dll"), true));
        Assert.Equal(HandoffResult.NotReady, session.ProcessLine(Offer(), false));
        Assert.Equal(HandoffResult.Accepted, session.ProcessLine(Offer(), true));
        Assert.Equal(HandoffResult.AlreadyHandled, session.ProcessLine(Offer(), true));
        Assert.Equal(1, io.Signals);
    }

    [Fact]
    public void LaunchAnswersTheGamesHandoffAndCleansTheSupportFileOnceQuiet()
    {
        var game = Directory.CreateTempSubdirectory("openfm-game").FullName;
        OpenFM.Stubs.PlayPack.BuildGame(game, AppContext.BaseDirectory);
        var support = Path.Combine(game, "Fet27.Support.4120.1.dll");
        File.WriteAllText(support, "support");
        var io = new TestIo(support);
        Assert.Equal(0, Fc27Backend.Launch(game, "OpenFM27ModData", "FC27.exe", io, _ => true));
        Assert.Equal(1, io.Signals);
        Assert.False(File.Exists(support));
    }

    sealed class TestIo(string? supportPath) : IHandoffIo
    {
        public int Signals;
        public IAckLease OpenExistingAck(string eventName) => new Ack(this);
        public IOwnedSupport AcquireVerifiedSupport(HandoffOffer offer) => new Support(supportPath);
        sealed class Ack(TestIo io) : IAckLease { public bool Signal() { io.Signals++; return true; } public void Dispose() { } }
        sealed class Support(string? path) : IOwnedSupport
        {
            public bool TryDeleteExactObject(out string diagnostic) { diagnostic = ""; if (path is not null) File.Delete(path); return true; }
            public void Dispose() { }
        }
    }
}
