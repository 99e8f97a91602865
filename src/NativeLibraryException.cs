/*
 * Reports a rejected native library connection as an IOException whose message and Code field
 * carry the error.
 */
using System.IO;

namespace LanneVo.Windows
{
    public sealed class NativeLibraryException : IOException
    {
        public readonly NativeLibraryError Code;

        public NativeLibraryException(NativeLibraryError code)
            : base("Native library connection rejected: " + code + ".")
        {
            Code = code;
        }
    }
}
