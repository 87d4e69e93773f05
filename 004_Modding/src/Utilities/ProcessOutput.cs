/*
 * Streams a started process's standard output and error as lines, in the order they arrive,
 * until both are closed.
 */
using System.Diagnostics;
using System.Threading.Channels;

namespace Modding;

internal readonly record struct ProcessOutputLine(string? Content, bool StandardError);

internal static class ProcessOutputExtensions
{
    internal static async IAsyncEnumerable<ProcessOutputLine> ReadAllLinesAsync(this Process process)
    {
        var channel = Channel.CreateUnbounded<ProcessOutputLine>();
        async Task Pump(StreamReader reader, bool standardError)
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
                await channel.Writer.WriteAsync(new ProcessOutputLine(line, standardError)).ConfigureAwait(false);
        }
        var pumps = Task.WhenAll(Pump(process.StandardOutput, false), Pump(process.StandardError, true));
        _ = pumps.ContinueWith(task => channel.Writer.TryComplete(task.Exception), TaskScheduler.Default);
        await foreach (var line in channel.Reader.ReadAllAsync().ConfigureAwait(false))
            yield return line;
    }
}
