using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ObneTix.Licensing;

/// <summary>
/// User-scoped encryption via Windows DPAPI (CryptProtectData).
/// Pure P/Invoke to crypt32.dll — no System.Security.Cryptography.ProtectedData
/// NuGet dependency.
/// </summary>
internal static class DpapiProtector
{
    /// <summary>
    /// Makes the call fail instead of showing a prompt, so it works with no interactive user.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// Field order must match the native blob: a byte count followed by a data pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string szDataDescr,
        ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        IntPtr ppszDataDescr,
        ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> bound to the current Windows user
    /// profile. <paramref name="entropy"/> is an optional additional secret
    /// (pass null to omit) — must be supplied identically to
    /// <see cref="Unprotect"/>.
    /// </summary>
    public static byte[] Protect(byte[] plaintext, byte[]? entropy) => Run(plaintext, entropy, protect: true);

    /// <summary>
    /// Decrypts a blob previously produced by <see cref="Protect"/>.
    /// Returns null if the blob is corrupt or was encrypted under a different
    /// user profile / entropy — callers should treat null as "no stored value".
    /// </summary>
    public static byte[]? Unprotect(byte[] ciphertext, byte[]? entropy)
    {
        // Any failure, including the Win32Exception thrown by Run, is turned into null.
        try
        {
            return Run(ciphertext, entropy, protect: false);
        }
        catch
        {
            return null;
        }
    }

    private static byte[] Run(byte[] input, byte[]? entropy, bool protect)
    {
        var inBlob = default(DATA_BLOB);
        var outBlob = default(DATA_BLOB);
        var entBlob = default(DATA_BLOB);

        try
        {
            inBlob.cbData = input.Length;
            // Allocates at least one byte so an empty input still passes a non-zero pointer to the
            // native call.
            inBlob.pbData = Marshal.AllocHGlobal(input.Length == 0 ? 1 : input.Length);
            if (input.Length > 0)
                Marshal.Copy(input, 0, inBlob.pbData, input.Length);

            // Null and empty entropy both leave the blob zeroed, so they give the same result and
            // can be used interchangeably on either side.
            if (entropy != null && entropy.Length > 0)
            {
                entBlob.cbData = entropy.Length;
                entBlob.pbData = Marshal.AllocHGlobal(entropy.Length);
                Marshal.Copy(entropy, 0, entBlob.pbData, entropy.Length);
            }

            bool ok = protect
                ? CryptProtectData(ref inBlob, "ObneTix", ref entBlob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob);

            // The last error is read straight after the native call, before other interop can
            // overwrite it.
            if (!ok)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            var output = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, output, 0, outBlob.cbData);
            return output;
        }
        finally
        {
            // Input and entropy buffers come from AllocHGlobal, but the output buffer is allocated
            // by the native call and has to be released with LocalFree.
            if (inBlob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(inBlob.pbData);
            if (entBlob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(entBlob.pbData);
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }
}
