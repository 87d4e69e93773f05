using System.Runtime.InteropServices;
using System.Text;

namespace Sdk.Resources;

public sealed partial class CompiledLuaResource
{
  private static partial class LuaDec
  {
    /// <summary>
    /// Marshals the source to UTF-8 for the native compiler. On success bytecode is a CoTaskMem
    /// buffer of size bytes that the caller frees; on failure error holds the compiler's message.
    /// </summary>
    internal static unsafe bool Compile(string source, out nint bytecode, out int size, out string error, int integerBytes, int numberBytes)
    {
      byte[] code = Encoding.UTF8.GetBytes(source + "\0");
      nint data = 0;
      int count = 0;
      byte* errors = null;
      int result;
      fixed (byte* codePtr = code)
      {
        result = CompileNative(codePtr, &data, &count, &errors, integerBytes, numberBytes);
      }

      bytecode = data;
      size = count;
      error = errors != null ? Marshal.PtrToStringUTF8((nint)errors) : null;
      return result != 0;
    }
  }
}
