namespace Sdk;

/// <summary>Text helpers for log lines.</summary>
public static class TextUtils
{
    /// <summary>For example 0.25 s gives "250 ms" and 83 s gives "1m 23s".</summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalSeconds < 1)
            return $"{duration.TotalMilliseconds:0} ms";
        if (duration.TotalMinutes < 1)
            return $"{duration.TotalSeconds:0.00} s";
        return $"{(int)duration.TotalMinutes}m {duration.Seconds}s";
    }
}
