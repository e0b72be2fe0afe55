/*
 * Stores a string secret in a file encrypted with DPAPI and reads it back. ProtectToFile encodes
 * the text as UTF-8, copies it into unmanaged memory, calls CryptProtectData, then writes the
 * ciphertext through a temporary file. UnprotectFromFile reverses that with CryptUnprotectData.
 * Both free the native buffers and zero their managed byte copies in finally blocks.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Quotation_Generator.Services;

/// <summary>
/// Windows DPAPI (CRYPT32) helpers. Secrets are encrypted for the current user and stored in a file;
/// they can be decrypted only by the same account.
/// </summary>
internal static class WindowsSecretStore
{
    /// <summary>
    /// Passed as dwFlags so that Windows fails the call rather than showing a user prompt during
    /// protection.
    /// </summary>
    private const int CryptProtectUiForbidden = 0x1;

    /// <summary>
    /// Mirrors the native DATA_BLOB: a byte count followed by a pointer, laid out sequentially so
    /// the fields marshal in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn,
        string? szDataDescr,
        nint pOptionalEntropy,
        nint pvReserved,
        nint pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        nint ppszDataDescr,
        nint pOptionalEntropy,
        nint pvReserved,
        nint pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    /// <summary>
    /// DPAPI allocates its output blobs with LocalAlloc, so they are released through this import.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    public static void ProtectToFile(string filePath, string secret)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("A token file path is required.", nameof(filePath));
        }

        if (secret is null)
        {
            throw new ArgumentNullException(nameof(secret));
        }

        byte[] bytes = Encoding.UTF8.GetBytes(secret);
        DataBlob input = new()
        {
            cbData = bytes.Length,
            pbData = Marshal.AllocHGlobal(bytes.Length)
        };
        DataBlob output = default;

        try
        {
            Marshal.Copy(bytes, 0, input.pbData, bytes.Length);

            bool protectedSecret = CryptProtectData(
                ref input,
                "Quotation Generator CSP license token",
                nint.Zero,
                nint.Zero,
                nint.Zero,
                CryptProtectUiForbidden,
                out output);

            // SetLastError on the import makes the Win32 error code readable here for the message.
            if (!protectedSecret)
            {
                throw new InvalidOperationException(
                    $"Windows could not protect the licensing token. Win32 error {Marshal.GetLastWin32Error()}.");
            }

            byte[] encrypted = new byte[output.cbData];
            Marshal.Copy(output.pbData, encrypted, 0, encrypted.Length);

            // A bare file name yields no directory, e.g. "token.dat" gives an empty string, and
            // the call throws before anything is written.
            string? directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("The token storage directory is invalid.");
            }

            Directory.CreateDirectory(directory);
            // The temporary name sits beside the target, e.g. "token.dat" becomes ".token.dat.<32
            // hex digits>.tmp", so the move stays within one directory and concurrent saves get
            // distinct names.
            string temporaryPath = Path.Combine(directory, $".{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");

            try
            {
                File.WriteAllBytes(temporaryPath, encrypted);
                // Overwrite replaces any existing token file, so a second save supersedes the
                // first instead of throwing.
                File.Move(temporaryPath, filePath, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone and this does nothing; after
                // a failed write or move it removes the leftover.
                TryDelete(temporaryPath);
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
        finally
        {
            // Each native buffer is freed with the routine that matches its allocator: HGlobal for
            // the input this method allocated, LocalFree for DPAPI's output.
            if (input.pbData != nint.Zero)
            {
                Marshal.FreeHGlobal(input.pbData);
            }

            if (output.pbData != nint.Zero)
            {
                LocalFree(output.pbData);
            }

            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Returns null for a missing or empty file, a failed decryption or any exception, so callers
    /// see either the secret or nothing.
    /// </summary>
    public static string? UnprotectFromFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            byte[] encrypted = File.ReadAllBytes(filePath);
            if (encrypted.Length == 0)
            {
                return null;
            }

            DataBlob input = new()
            {
                cbData = encrypted.Length,
                pbData = Marshal.AllocHGlobal(encrypted.Length)
            };
            DataBlob output = default;

            try
            {
                Marshal.Copy(encrypted, 0, input.pbData, encrypted.Length);

                bool unprotected = CryptUnprotectData(
                    ref input,
                    nint.Zero,
                    nint.Zero,
                    nint.Zero,
                    nint.Zero,
                    0,
                    out output);

                if (!unprotected)
                {
                    return null;
                }

                byte[] plaintext = new byte[output.cbData];
                Marshal.Copy(output.pbData, plaintext, 0, plaintext.Length);

                try
                {
                    return Encoding.UTF8.GetString(plaintext);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                }
            }
            finally
            {
                if (input.pbData != nint.Zero)
                {
                    Marshal.FreeHGlobal(input.pbData);
                }

                if (output.pbData != nint.Zero)
                {
                    LocalFree(output.pbData);
                }

                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
        catch
        {
            // The catch-all turns I/O and marshalling errors into the same null result as a
            // missing token.
            return null;
        }
    }

    /// <summary>
    /// Best-effort delete used for cleanup; any failure is swallowed so that it cannot replace an
    /// exception already thrown by the write.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
