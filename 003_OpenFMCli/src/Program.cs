namespace OpenFM.Cli;

public static class Program
{
    public static int Main(string[] args)
    {
        // args[0] is the command word; PlayCommand reads the rest from index 1 on.
        if (args.Length > 0 && args[0] == "play") return PlayCommand.Run(args);
        if (args.Length > 0 && args[0] == "playset") return PlayCommand.RunSet(args);
        Console.Error.WriteLine("Usage: openfm play <game dir> <pack.ofm> [options] | openfm playset <game dir> <a.ofm> [b.ofm ...] [options]");
        return 1;
    }
}
