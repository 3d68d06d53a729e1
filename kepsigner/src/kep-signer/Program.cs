/*
 * Command-line tool that signs one data file with a private key file through a native signing
 * library loaded at run time, then writes the signature bytes to an output path. Main parses
 * --key, --data and --out, takes the password from an environment variable, finds the DLL among
 * fixed candidate paths and hands everything to TrySign. TrySign loads the library, resolves its
 * exports into delegates, initializes it, sets up a file store if one is needed, reads the key,
 * and signs through TryMakeSignature and TryCopySignedBytes. Afterwards it releases what it set
 * up, in roughly reverse order. Exit codes 2 to 5 mark bad arguments, missing files, a missing DLL
 * and signing failure; 1 marks an exception.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace MileNex.KepSigner;

internal static class Program
{
    /// <summary>SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX</summary>
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoGpFaultErrorBox = 0x0002;
    private const uint SemNoOpenFileErrorBox = 0x8000;
    /// <summary>
    /// Size of the unmanaged buffer that receives owner information from the key-reading call;
    /// TryReadOwnerTaxId scans only the first 256 bytes of it.
    /// </summary>
    private const int CertOwnerInfoBytes = 1024;

    [STAThread]
    private static int Main(string[] args)
    {
        // Не показувати Windows Error Reporting при збої неуправлюваного DLL — його ловимо нижче.
        Native.SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
        // UTF-8 without a byte order mark, so the Cyrillic messages reach the console intact and
        // no BOM is written first.
        Console.OutputEncoding = new UTF8Encoding(false);

        try
        {
            string? key = null;
            string? data = null;
            string? outPath = null;
            // A flag takes the next argument only when one exists, so a trailing flag leaves its
            // value null. A repeated flag keeps its last value, and unknown arguments are skipped.
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--key" && i + 1 < args.Length) { key = args[++i]; continue; }
                if (args[i] == "--data" && i + 1 < args.Length) { data = args[++i]; continue; }
                if (args[i] == "--out" && i + 1 < args.Length) { outPath = args[++i]; }
            }

            // An unset variable becomes an empty password rather than null, so the native key
            // readers always receive a string.
            var password = Environment.GetEnvironmentVariable("MILENEX_KEP_PASSWORD") ?? "";
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(data) || string.IsNullOrWhiteSpace(outPath))
            {
                Console.Error.WriteLine("Потрібні --key --data --out.");
                return 2;
            }
            if (!System.IO.File.Exists(key)) { Console.Error.WriteLine("Немає файлу ключа КЕП."); return 3; }
            if (!System.IO.File.Exists(data)) { Console.Error.WriteLine("Немає файлу даних для підпису."); return 3; }

            var dllPath = FindEuSignDll();
            if (string.IsNullOrWhiteSpace(dllPath))
            {
                Console.Error.WriteLine("На ПК брокера немає EUSignCP.dll (поставте MD Declaration / MD Office).");
                return 4;
            }

            var payload = System.IO.File.ReadAllBytes(data);
            // On failure, err holds either a message built by Describe or one of TrySign's fixed
            // texts.
            if (!TrySign(dllPath, payload, key, password, out var signatureBytes, out var signerOwnerTaxId, out var err))
            {
                Console.Error.WriteLine(err);
                return 5;
            }

            // A bare file name yields an empty directory, so nothing is created and the file lands
            // in the current directory.
            var dir = System.IO.Path.GetDirectoryName(outPath);
            if (!string.IsNullOrWhiteSpace(dir))
                System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(outPath, signatureBytes);
            // The owner's tax identifier goes to a sibling file named outPath plus ".owner", and
            // only when one was found.
            if (!string.IsNullOrWhiteSpace(signerOwnerTaxId))
                System.IO.File.WriteAllText(outPath + ".owner", signerOwnerTaxId.Trim(), Encoding.UTF8);
            return 0;
        }
        catch (AccessViolationException)
        {
            Console.Error.WriteLine("Збій бібліотеки КЕП (EUSignCP). Закрийте MD-Declaration на ПК брокера і перевірте ключ/пароль.");
            return 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("КЕП: " + ex.Message);
            return 1;
        }
    }

    internal static string? FindEuSignDll()
    {
        // Candidates are checked in order and the first existing file wins, so the first path
        // takes precedence when both exist.
        string[] candidates =
        {
            @"C:\MasterD\MD-Declaration\EC_EXCHANGE\ED_DLL\ED_DLL_2019\EUSignCP.dll",
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                @"Institute of Informational Technologies\Certificate Authority-1.3\End User\Web\EUSignCP.dll"),
        };
        foreach (var c in candidates)
        {
            if (System.IO.File.Exists(c)) return c;
        }

        return null;
    }

    /// <summary>
    /// On .NET Framework, where HandleProcessCorruptedStateExceptions is honoured, these attributes
    /// let the AccessViolationException catch below see a fault raised inside the native code
    /// instead of the process ending.
    /// </summary>
    [SecurityCritical]
    [HandleProcessCorruptedStateExceptions]
    private static bool TrySign(string dll, byte[] data, string keyFile, string password, out byte[] signature, out string? ownerTaxId, out string error)
    {
        // The outputs are assigned first so that every early return leaves them defined.
        signature = Array.Empty<byte>();
        ownerTaxId = "";
        error = "";
        var dir = System.IO.Path.GetDirectoryName(dll) ?? "";
        // Points the loader's search at the DLL's own folder so its dependencies resolve from
        // there; both the load-failure path and the outer finally reset it with null.
        Native.SetDllDirectory(dir);

        var lib = Native.LoadLibrary(dll);
        if (lib == IntPtr.Zero)
        {
            error = "Не вдалося завантажити EUSignCP.dll.";
            Native.SetDllDirectory(null);
            return false;
        }

        try
        {
            // Each export is resolved on its own and is null when absent; optional ones are
            // invoked with ?. further down.
            var init = Get<Native.IntFn>(lib, "EUInitialize");
            var finish = Get<Native.VoidFn>(lib, "EUFinalize");
            var setUi = Get<Native.SetUiFn>(lib, "EUSetUIMode");
            var needSettings = Get<Native.IntFn>(lib, "EUDoesNeedSetSettings");
            var setFileStore = Get<Native.SetFileStoreFn>(lib, "EUSetFileStoreSettings");
            var readKeyFile = Get<Native.ReadKeyFileFn>(lib, "EUReadPrivateKeyFile");
            var readKeyBinary = Get<Native.ReadKeyBinaryFn>(lib, "EUReadPrivateKeyBinary");
            var signDetached = Get<Native.SignDataFn>(lib, "EUSignData");
            var signInternal = Get<Native.SignDataInternalFn>(lib, "EUSignDataInternal");
            var freeMem = Get<Native.FreeFn>(lib, "EUFreeMemory");
            var freeInfo = Get<Native.FreeFn>(lib, "EUFreeCertOwnerInfo");
            var resetKey = Get<Native.VoidFn>(lib, "EUResetPrivateKey");
            var errorDesc = Get<Native.ErrorDescFn>(lib, "EUGetErrorDesc");

            // Only init, freeMem, at least one key reader and at least one signer are required.
            // Returning here still runs the outer finally, which frees the library.
            if (init == null || freeMem == null || (readKeyFile == null && readKeyBinary == null) || (signDetached == null && signInternal == null))
            {
                error = "EUSignCP.dll не експортує EUInitialize/EUReadPrivateKeyFile/EUSignData.";
                return false;
            }

            setUi?.Invoke(0);

            // Throughout this code an rc of 0 means success; any other value goes to Describe as
            // the error code.
            var rc = init();
            if (rc != 0)
            {
                error = Describe(errorDesc, rc, "Initialize КЕП");
                return false;
            }

            // This inner try makes finish run on every path once init has succeeded.
            try
            {
                setUi?.Invoke(0);
                EnsureFileStore(needSettings, setFileStore);

                var keyBytes = System.IO.File.ReadAllBytes(keyFile);
                // The buffer is zeroed so that slots the library does not fill read as null
                // pointers in TryReadOwnerTaxId.
                var infoPtr = Marshal.AllocHGlobal(CertOwnerInfoBytes);
                Zero(infoPtr, CertOwnerInfoBytes);
                try
                {
                    // The binary reader gets the in-memory key first. rc starts at -1, so a
                    // missing binary reader counts as failure and the file-path reader is tried
                    // next.
                    rc = -1;
                    if (readKeyBinary != null)
                        rc = readKeyBinary(keyBytes, keyBytes.Length, password ?? "", infoPtr);
                    if (rc != 0 && readKeyFile != null)
                    {
                        // Re-zeroing clears anything a failed binary read left behind, so it
                        // cannot be picked up as owner fields.
                        Zero(infoPtr, CertOwnerInfoBytes);
                        rc = readKeyFile(keyFile, password ?? "", infoPtr);
                    }

                    if (rc != 0)
                    {
                        error = Describe(errorDesc, rc, "Не відкрито ключ КЕП (пароль або файл)");
                        return false;
                    }

                    // The owner info must be read here, before the finally releases it.
                    ownerTaxId = TryReadOwnerTaxId(infoPtr);

                    if (!TryMakeSignature(signDetached, signInternal, freeMem, data, out signature, out rc))
                    {
                        error = Describe(errorDesc, rc, "Підпис КЕП не вдався");
                        return false;
                    }

                    return true;
                }
                finally
                {
                    // The library's own release of the owner info runs before our buffer is freed.
                    // Each native call is wrapped so that a throw does not skip the steps after
                    // it.
                    try { freeInfo?.Invoke(infoPtr); } catch { /* ignore */ }
                    Marshal.FreeHGlobal(infoPtr);
                    try { resetKey?.Invoke(); } catch { /* ignore */ }
                }
            }
            finally
            {
                try { finish?.Invoke(); } catch { /* ignore */ }
            }
        }
        catch (AccessViolationException)
        {
            error = "Збій бібліотеки КЕП (EUSignCP). Закрийте MD-Declaration на ПК брокера і перевірте ключ/пароль.";
            return false;
        }
        finally
        {
            // Runs on every path after a successful load, including the early returns and the
            // access-violation catch.
            Native.FreeLibrary(lib);
            Native.SetDllDirectory(null);
        }
    }

    /// <summary>
    /// Walks pointer-sized slots from offset 4 up to byte 256 of the owner info, reads each
    /// non-null slot as an ANSI string and keeps only its digits. The first 10-digit result is
    /// returned, else the first 8-digit one, else "". For example, strings "ABC", "12345678" and
    /// "1234567890" give 1234567890; without the last one the result is 12345678.
    /// </summary>
    internal static string TryReadOwnerTaxId(IntPtr info)
    {
        if (info == IntPtr.Zero) return "";
        try
        {
            var taxId = "";
            var okpo = "";
            // The scan is capped at 256 bytes inside the 1024-byte buffer. With 8-byte pointers
            // the loop reads offsets 4, 12, … 244; with 4-byte pointers it reads 4, 8, … 252.
            var ptrOffset = Math.Min(CertOwnerInfoBytes, 256);
            for (var off = 4; off + IntPtr.Size <= ptrOffset; off += IntPtr.Size)
            {
                IntPtr p;
                try { p = Marshal.ReadIntPtr(info, off); } catch { continue; }
                if (p == IntPtr.Zero) continue;
                string? s;
                try { s = Marshal.PtrToStringAnsi(p); } catch { continue; }
                if (string.IsNullOrWhiteSpace(s)) continue;
                var digits = new string(s.Where(char.IsDigit).ToArray());
                if (digits.Length == 10 && taxId.Length == 0) taxId = digits;
                else if (digits.Length == 8 && okpo.Length == 0) okpo = digits;
            }

            return taxId.Length > 0 ? taxId : okpo;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Does nothing if the setter is missing, or if the library reports that no settings are
    /// needed. A null needSettings counts as needing them.
    /// </summary>
    private static void EnsureFileStore(Native.IntFn? needSettings, Native.SetFileStoreFn? setFileStore)
    {
        if (setFileStore == null) return;
        if (needSettings != null && needSettings() == 0) return;

        var path = TryReadIitFileStorePath();
        // The registry path is used only when it names an existing directory; otherwise a fixed
        // folder under the temp path is created and used instead.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path))
        {
            path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MileNex-iit-filestore");
            System.IO.Directory.CreateDirectory(path);
        }

        setFileStore(path, 0, 0, 0, 0, 0, 0, 3600);
    }

    /// <summary>
    /// Any of these give null: a missing key, a missing value, a non-string value or a registry
    /// exception.
    /// </summary>
    private static string? TryReadIitFileStorePath()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Institute of Informational Technologies\Certificate Authority-1.3\End User\FileStore");
            return k?.GetValue("Path") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies the data to unmanaged memory, tries the detached signer first, then the internal one.
    /// rc carries the last attempt's code back for Describe.
    /// </summary>
    private static bool TryMakeSignature(
        Native.SignDataFn? signDetached,
        Native.SignDataInternalFn? signInternal,
        Native.FreeFn freeMem,
        byte[] data,
        out byte[] signature,
        out int rc)
    {
        signature = Array.Empty<byte>();
        rc = -1;
        // At least one byte is allocated so empty input still gets a valid pointer; the length
        // passed to the signer stays 0.
        var pData = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
        try
        {
            if (data.Length > 0)
                Marshal.Copy(data, 0, pData, data.Length);

            if (signDetached != null && TryCopySignedBytes(
                    (ppSign, pLen) => signDetached(pData, data.Length, IntPtr.Zero, ppSign, pLen),
                    freeMem, out signature, out rc))
                return true;
            if (signInternal != null && TryCopySignedBytes(
                    (ppSign, pLen) => signInternal(1, pData, data.Length, IntPtr.Zero, ppSign, pLen),
                    freeMem, out signature, out rc))
                return true;
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(pData);
        }
    }

    /// <summary>
    /// Allocates the two slots the native signer fills, a pointer to the signature and its 4-byte
    /// length, and zeroes them so untouched slots read as empty. The signed bytes are copied into a
    /// managed array before freeMem releases the native buffer. Returns false on a non-zero rc, a
    /// null pointer or a length of zero or less.
    /// </summary>
    private static bool TryCopySignedBytes(
        Func<IntPtr, IntPtr, int> sign,
        Native.FreeFn freeMem,
        out byte[] signature,
        out int rc)
    {
        signature = Array.Empty<byte>();
        rc = -1;
        var ppSign = Marshal.AllocHGlobal(IntPtr.Size);
        var pLen = Marshal.AllocHGlobal(4);
        Marshal.WriteIntPtr(ppSign, IntPtr.Zero);
        Marshal.WriteInt32(pLen, 0);
        try
        {
            rc = sign(ppSign, pLen);
            if (rc != 0)
                return false;
            var signPtr = Marshal.ReadIntPtr(ppSign);
            var len = Marshal.ReadInt32(pLen);
            if (signPtr == IntPtr.Zero || len <= 0)
                return false;
            signature = new byte[len];
            Marshal.Copy(signPtr, signature, 0, len);
            freeMem(signPtr);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(ppSign);
            Marshal.FreeHGlobal(pLen);
        }
    }

    /// <summary>
    /// Returns the Base64-decoded bytes when the trimmed text is valid Base64, otherwise its UTF-8
    /// bytes; null or blank text gives an empty array. For example, "AAE=" gives bytes 0 and 1,
    /// while "a!" fails Base64 and gives its two UTF-8 bytes.
    /// </summary>
    internal static byte[] DecodeIitSign(string text)
    {
        var clean = (text ?? "").Trim();
        if (clean.Length == 0)
            return Array.Empty<byte>();
        try
        {
            return Convert.FromBase64String(clean);
        }
        catch (FormatException)
        {
            return Encoding.UTF8.GetBytes(clean);
        }
    }

    /// <summary>
    /// With prefix "X" and rc 5, the result is "X: text (5)" when the library returns a description
    /// and "X. Код 5" when it does not or the description is blank.
    /// </summary>
    private static string Describe(Native.ErrorDescFn? errorDesc, int rc, string prefix)
    {
        string msg = "";
        if (errorDesc != null)
        {
            var p = errorDesc(rc);
            if (p != IntPtr.Zero) msg = Marshal.PtrToStringAnsi(p) ?? "";
        }

        if (string.IsNullOrWhiteSpace(msg)) return prefix + ". Код " + rc;
        return prefix + ": " + msg + " (" + rc + ")";
    }

    /// <summary>
    /// Clears the memory by copying a newly allocated managed array of zeros over it.
    /// </summary>
    private static void Zero(IntPtr ptr, int bytes)
    {
        var data = new byte[bytes];
        Marshal.Copy(data, 0, ptr, bytes);
    }

    /// <summary>
    /// An absent export yields null rather than an exception, which is what lets TrySign treat
    /// exports as optional.
    /// </summary>
    private static T? Get<T>(IntPtr lib, string name) where T : Delegate
    {
        var p = Native.GetProcAddress(lib, name);
        if (p == IntPtr.Zero) return null;
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    /// <summary>
    /// Win32 loader imports and stdcall delegate shapes for the library's exports; the delegates
    /// marked CharSet.Ansi marshal their strings as ANSI.
    /// </summary>
    private static class Native
    {
        [DllImport("kernel32", SetLastError = true, EntryPoint = "SetErrorMode")]
        public static extern uint SetErrorMode(uint uMode);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetDllDirectory")]
        public static extern bool SetDllDirectory(string? lpPathName);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true, EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetUiFn(int uiMode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FreeFn(IntPtr ptr);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void VoidFn();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr ErrorDescFn(int error);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int IntFn();

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate int ReadKeyFileFn(string file, string password, IntPtr pInfo);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate int ReadKeyBinaryFn(byte[]? key, int keyLen, string? password, IntPtr pInfo);

        /// <summary>
        /// Output parameters are raw pointers so TryCopySignedBytes can supply its own slots;
        /// pszSignedData is always passed as zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SignDataFn(IntPtr data, int dataLen, IntPtr pszSignedData, IntPtr ppbSignedData, IntPtr pdwSignedDataLength);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SignDataInternalFn(int appendCert, IntPtr data, int dataLen, IntPtr pszSignedData, IntPtr ppbSignedData, IntPtr pdwSignedDataLength);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate int SetFileStoreFn(string path, int checkCrls, int autoRefresh, int ownCrlsOnly, int fullAndDeltaCrls, int autoDownloadCrls, int saveLoadedCerts, int expireTime);
    }
}
