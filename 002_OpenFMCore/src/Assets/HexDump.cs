/*
 * Renders a byte span row by row into one StringBuilder, with '\n' between rows and none after the
 * last. A footer line follows only when the data exceeded maxBytes.
 */
namespace OpenFM.Core.Assets;

/// A classic 16-bytes-per-row hex view — "classic hexdump -C". The address column is at least
/// eight digits and widens to fit the data.
public static class HexDump
{
    private const string HexDigits = "0123456789ABCDEF";

    /// Render <paramref name="data"/> as a hex dump. At most <paramref name="maxBytes"/> are
    /// rendered; a footer names what was cut so a reader is never misled about the payload.
    /// <paramref name="baseOffset"/> rebases every row address, for hex of a slice of a larger
    /// payload. Each row is the offset, two spaces, 16 cells of three characters with an extra
    /// space after the eighth, then the ASCII gutter between bars.
    public static string Format(ReadOnlySpan<byte> data, int maxBytes = 0x1_0000, long baseOffset = 0)
    {
        // A negative limit shows nothing, so non-empty data then yields only the footer.
        if (maxBytes < 0) maxBytes = 0;
        var shown = Math.Min(data.Length, maxBytes);
        var truncated = data.Length > shown;

        // Empty data gives an empty string.
        if (shown == 0)
            return truncated ? TruncationFooter(shown, data.Length) : string.Empty;

        // The offset column starts at eight digits and widens to fit the last row's address.
        var lastOffset = baseOffset + shown - 1;
        // A lastOffset of 0x1_0000_0000 is non-zero after a 32-bit shift, so it gets nine digits.
        // The cap of 16 digits covers any long.
        var digits = 8;
        while (digits < 16 && (lastOffset >>> (digits * 4)) != 0) digits++;

        var rowCount = (shown + 15) / 16;
        // The address, two spaces, 48 cell characters, the mid gap, a space and bar, 16 gutter
        // characters, a bar and a newline. This only sizes the buffer.
        var rowWidth = digits + 2 + 16 * 3 + 1 + 2 + 16 + 1 + 1;
        var sb = new System.Text.StringBuilder(rowCount * rowWidth + (truncated ? 96 : 0));

        for (var rowStart = 0; rowStart < shown; rowStart += 16)
        {
            if (rowStart > 0) sb.Append('\n');

            var address = baseOffset + rowStart;
            for (var i = digits - 1; i >= 0; i--)
                sb.Append(HexDigits[(int)((address >> (i * 4)) & 0xF)]);
            sb.Append(' ').Append(' ');

            // The last row may be short; blank cells keep its gutter aligned with the rows above.
            var rowEnd = Math.Min(16, shown - rowStart);
            for (var i = 0; i < 16; i++)
            {
                if (i == 8) sb.Append(' ');
                if (i < rowEnd)
                {
                    var b = data[rowStart + i];
                    sb.Append(HexDigits[b >> 4]).Append(HexDigits[b & 0xF]);
                }
                else
                {
                    sb.Append(' ').Append(' ');
                }
                sb.Append(' ');
            }

            sb.Append(' ').Append('|');
            for (var i = 0; i < rowEnd; i++)
            {
                var b = data[rowStart + i];
                // Only printable ASCII from 0x20 to 0x7E is shown as-is; every other byte shows as
                // '.'.
                sb.Append(b is >= 0x20 and < 0x7F ? (char)b : '.');
            }
            sb.Append('|');
        }

        if (truncated)
        {
            sb.Append('\n');
            sb.Append(TruncationFooter(shown, data.Length));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Both counts are in decimal, unlike the hex rows.
    /// </summary>
    private static string TruncationFooter(int shown, int total)
        => $"... truncated: showing first {shown} of {total} bytes ...";
}
