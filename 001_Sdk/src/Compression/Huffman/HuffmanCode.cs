namespace Sdk.Compression.Huffman;

/// <summary>
/// Represents a canonical Huffman code as a variable-length bit sequence.
/// </summary>
public sealed class HuffmanCode
{
    /// <summary>
    /// Word i holds code bits 32*i through 32*i+31. Bit 0 of word 0 is the first bit of the code.
    /// </summary>
    private readonly List<uint> _bits;

    /// <summary>
    /// Gets the number of valid bits in this code.
    /// </summary>
    public uint Length { get; private set; }

    /// <summary>
    /// Gets the backing word storage (each 32-bit word holds up to 32 code bits, LSB first).
    /// </summary>
    public IReadOnlyList<uint> Bits => _bits;

    /// <summary>
    /// Initializes a new empty code (Length = 0).
    /// </summary>
    public HuffmanCode()
    {
        // An empty code has no words. AddBit allocates the first word on first use.
        _bits = new List<uint>();
        Length = 0;
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    public HuffmanCode(HuffmanCode other)
    {
        // The word list is copied, so later edits to the source code do not change this copy.
        _bits = new List<uint>(other._bits);
        Length = other.Length;
    }

    /// <summary>
    /// Appends a zero bit. Expands the word store when the current capacity is exceeded.
    /// </summary>
    public void AddBit()
    {
        // A new word is needed when the word index of the new bit equals the current size
        if (_bits.Count <= (int)(Length / 32))
        {
            // New words start as zero, so an appended bit reads as 0 until SetBit is called.
            _bits.Add(0);
        }

        Length++;
    }

    /// <summary>
    /// Removes the last bit. Beyond-empty calls are ignored.
    /// </summary>
    public void RemoveBit()
    {
        if (Length != 0)
        {
            // Clear the bit at position (Length-1)
            uint bitIndex = Length - 1;
            // A bit at offset 0 of its word is the only bit in that word. Dropping the word keeps
            // the word count equal to ceil(Length/32), which AddBit relies on.
            if (bitIndex % 32 == 0)
            {
                // Last word is now empty, remove it
                _bits.RemoveAt(_bits.Count - 1);
            }
            else
            {
                // Clear just this one bit
                _bits[(int)(bitIndex / 32)] &= ~((uint)1 << (int)(bitIndex % 32));
            }

            // Every path clears the removed bit, so a later AddBit at the same position starts
            // from 0 again.
            Length--;
        }
    }

    /// <summary>
    /// Sets the last bit to 1. No-op on empty code.
    /// </summary>
    public void SetBit()
    {
        if (Length != 0)
        {
            uint bitIndex = Length - 1;
            // This sets only the newest bit. Earlier bits are already fixed by the order in which
            // the tree is walked.
            _bits[(int)(bitIndex / 32)] |= (uint)1 << (int)(bitIndex % 32);
        }
    }
}
