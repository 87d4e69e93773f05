/*
 * Loads a script resource from a stream into properties, lets callers replace its payload with
 * UTF-8 source, natively compiled bytecode or imported bytecode, and writes it back in the same
 * layout. The IsByteCode flag steers every path. When it is false the payload is plain UTF-8 text.
 * When it is true the payload is a chunk whose header bytes decide the version name, the file
 * filters and whether source text can be pulled back out. The constructor and Write share one
 * header order: six little-endian uint32 values, then two null-terminated strings, then the
 * payload.
 */
using Sdk.Games;
using Sdk.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Sdk.Resources;

/// <summary>
/// Compiled Lua resource read and written as a plain stream.
/// </summary>
public sealed partial class CompiledLuaResource
{

  private const byte SupportedSourceVersion = 0x53; // Lua 5.3 bytecode version byte
  public uint Version { get; set; }
  public bool IsByteCode { get; set; }
  public uint SignatureArgCount { get; set; }
  public string SignatureName { get; set; }
  public string SignatureArgs { get; set; }
  public byte[] Payload { get; set; }

  /// <summary>
  /// Yields null both for plain-source resources and for bytecode payloads without the chunk
  /// signature, so callers must handle both cases.
  /// </summary>
  public string BytecodeVersionName
  {
    get
    {
      return IsByteCode ? DescribeBytecodeVersion(Payload) : null;
    }
  }

  /// <summary>
  /// Indicates whether the payload is Lua 5.3 bytecode and can be turned back into a Lua source string.
  /// </summary>
  public bool IsSourceRoundTripSupported =>
    IsByteCode && Payload is { Length: >= 5 } p && p[0] == 0x1B && p[4] == SupportedSourceVersion;

  /// <summary>
  /// Creates a new <see cref="CompiledLuaResource"/>.
  /// </summary>
  /// <param name="stream">The stream containing the compiled Lua resource.</param>
  /// <exception cref="ArgumentNullException">Thrown when <paramref name="stream"/> is null.</exception>
  public CompiledLuaResource(Stream stream)
  {
    ArgumentNullException.ThrowIfNull(stream, nameof(stream));

    using var reader = new FileReader(stream, false, true);
    Version = reader.ReadUInt32LittleEndian();
    IsByteCode = reader.ReadUInt32LittleEndian() != 0;
    // The third and fourth words hold the string lengths plus one, as Write produces them. They
    // are skipped because both strings are read up to their terminators instead.
    reader.ReadUInt32LittleEndian();
    reader.ReadUInt32LittleEndian();
    SignatureArgCount = reader.ReadUInt32LittleEndian();
    uint payloadLength = reader.ReadUInt32LittleEndian();
    SignatureName = reader.ReadNullTerminatedString();
    SignatureArgs = reader.ReadNullTerminatedString();
    // The byte count comes from the sixth header word, not from the stream length.
    Payload = reader.ReadBytes((int)payloadLength);
  }

  /// <summary>
  /// Writes the source code out to the CompiledLuaResource format
  /// </summary>
  /// <param name="stream">Stream destination to write to</param> <exception cref="ArgumentNullException">Thrown when <paramref name="stream"/> is null.</exception>
  public void Write(Stream stream)
  {
    ArgumentNullException.ThrowIfNull(stream, nameof(stream));

    using var writer = new FileWriter(stream, false, true);
    writer.WriteUInt32LittleEndian(Version);
    writer.WriteUInt32LittleEndian(IsByteCode ? 1 : 0u);
    // Each stored length counts the terminator, so a name of "main" gives 5 and a null name gives
    // 1.
    writer.WriteUInt32LittleEndian((uint)((SignatureName?.Length ?? 0) + 1));
    writer.WriteUInt32LittleEndian((uint)((SignatureArgs?.Length ?? 0) + 1));
    writer.WriteUInt32LittleEndian(SignatureArgCount);
    // A null payload is written as length 0, which matches the empty array written below.
    writer.WriteUInt32LittleEndian((uint)(Payload?.Length ?? 0));
    writer.WriteNullTerminatedString(SignatureName);
    writer.WriteNullTerminatedString(SignatureArgs);
    writer.WriteBytes(Payload ?? []);
  }

  /// <summary>
  /// Takes the bytecode from the file and extracts the Lua source code stored in it.
  /// </summary>
  /// <returns> The source as a string </returns>
  public string DecompileBytecode()
  {
    if (!IsByteCode)
    {
      // Plain source is decoded as UTF-8, then trailing NUL padding and then whitespace are
      // removed.
      return Encoding.UTF8.GetString(Payload).TrimEnd('\0').TrimEnd();
    }

    var reader = new SpanReader(Payload);
    // Skips the first four header bytes; the next byte chooses which header layout to skip over.
    reader.ReadUInt32LittleEndian();
    int value;
    // The byte is formatted as hexadecimal text and that text is parsed as a decimal number before
    // the comparison, so a byte of 0x51 gives "51", which equals 0x33 and takes this branch.
    if (int.Parse(reader.ReadByte().ToString("X", CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture) == 0x33)
    {
      reader.Position = 12;
    }
    else
    {
      // In the other layout the byte at offset 16 is a count, and count * 2 + 2 more bytes are
      // skipped; a count of 3 moves the position from 17 to 25.
      reader.Position = 16;
      int count = reader.ReadByte();
      reader.Position += (count * 2) + 2;
    }
    // The int32 length includes a trailing terminator, so one fewer character is read as ASCII.
    value = reader.ReadInt32LittleEndian();
    return reader.ReadSizedAsciiString(value - 1);
  }
  /// <summary>
  /// Compiles a Lua source
  /// </summary>
  /// <param name="source">The source string</param>
  public void CompileSource(string source, Version frostbiteVersion)
  {
    ArgumentNullException.ThrowIfNull(source, nameof(source));
    ArgumentNullException.ThrowIfNull(frostbiteVersion, nameof(frostbiteVersion));

    // Non-bytecode resources store the source as UTF-8 without compiling it.
    if (!IsByteCode)
    {
      Payload = Encoding.UTF8.GetBytes(source);
      return;
    }

    // The same width is passed for both integer and number sizes: 4 bytes before V2020_0 and 8
    // from V2020_0 on.
    int pointerSize = frostbiteVersion < FrostbiteVersions.V2020_0 ? 4 : 8;

    // On failure the native error text goes into the exception message and the payload is left
    // unchanged.
    if (!LuaDec.Compile(source, out nint bytecode, out int size, out string compilationError, pointerSize, pointerSize))
      throw new InvalidOperationException($"Lua compilation failed: {compilationError}");

    try
    {
      // The native buffer is copied into a managed array before the finally block frees it, so the
      // payload never refers to released memory.
      byte[] managedBytes = new byte[size];
      Marshal.Copy(bytecode, managedBytes, 0, size);

      Serilog.Log.Information("Lua compilation successful.");
      Payload = managedBytes;
    }
    finally
    {
      Marshal.FreeCoTaskMem(bytecode);
    }
  }

  /// <summary>
  /// Compiles a Lua source
  /// </summary>
  /// <param name="source">The source string array</param>
  public void CompileSource(string[] source, Version frostbiteVersion)
  {
    ArgumentNullException.ThrowIfNull(source, nameof(source));
    // Lines are joined with LF, so {"a", "b"} compiles as "a\nb".
    CompileSource(string.Join('\n', source), frostbiteVersion);
  }

  /// <summary>
  /// Reads the Lua version out of a precompiled chunk header, or returns null when the payload
  /// is not a Lua chunk (plain source or random binary).
  /// </summary>
  public static string DescribeBytecodeVersion(ReadOnlySpan<byte> payload) =>
    payload.Length >= 5 && payload[0] == 0x1B && payload[1] == (byte)'L'
        && payload[2] == (byte)'u' && payload[3] == (byte)'a'
      ? $"Lua {payload[4] >> 4}.{payload[4] & 0x0F}"
      : null;

  /// <summary>
  /// Builds a file-dialog filter of Description|pattern pairs. For a version byte of 0x53, 0x53
  /// &gt;&gt; 4 = 5 and 0x53 &amp; 0x0F = 3, giving "Lua 5.3 Source (*.lua)|*.lua|Lua 5.3 Bytecode
  /// (*.luac)|*.luac". A bytecode payload without the signature yields only "Lua Bytecode
  /// (*.luac)|*.luac".
  /// </summary>
  public string GetImportExportFilter()
  {
    if (!IsByteCode)
    {
      return "Lua Source (*.lua)|*.lua";
    }

    string bytecodeName = BytecodeVersionName ?? "Lua";
    string bytecodeFilter = $"{bytecodeName} Bytecode (*.luac)|*.luac";
    return IsSourceRoundTripSupported
      ? $"{bytecodeName} Source (*.lua)|*.lua|{bytecodeFilter}"
      : bytecodeFilter;
  }

  /// <summary>
  /// Adopts precompiled Lua bytecode from disk as this resource's payload
  /// (e.g. a <c>.luac</c> file). The payload must carry a Lua
  /// bytecode header ("\x1bLua"); any Lua version is accepted and round-trips verbatim on save.
  /// </summary>
  /// <param name="bytecode">The raw bytecode bytes from the <c>.luac</c> file.</param>
  public void ImportRawBytecode(byte[] bytecode)
  {
    ArgumentNullException.ThrowIfNull(bytecode, nameof(bytecode));
    if (DescribeBytecodeVersion(bytecode) == null)
    {
      throw new InvalidOperationException("File is not precompiled Lua bytecode (missing the \\x1bLua signature).");
    }

    // Setting the flag makes Write store 1 and the payload as given, and routes later
    // CompileSource calls through the native compiler.
    IsByteCode = true;
    Payload = bytecode;
  }

  private static partial class LuaDec
  {
    //This class is dependant on the lib folder to be included for the build
    [DllImport("lib/luacmp.dll", EntryPoint = "Compile", ExactSpelling = true)]
    internal static extern unsafe int CompileNative(byte* __code_native, nint* __data_native, int* __bytecount_native, byte** __errors_native, int __integerBytes_native, int __numberBytes_native);
  }
}
