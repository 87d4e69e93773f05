/*
 * Accepts only two-digit decimal strings from 30 through 99; true also implies non-null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Modding;

internal static class OverlayRangeContract
{
    internal static bool IsSupported([NotNullWhen(true)] string? text)
        => text is { Length: 2 } && text[0] is >= '3' and <= '9'
           && text[1] is >= '0' and <= '9';
}
