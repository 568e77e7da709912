/*
 * Declares the native structs and private record types that the partial Scanner class uses for
 * trace collection, a ScanProgress record for reporting progress, and a static Signature helper
 * for file signatures. Signature offers three checks: IsValid verifies the embedded Authenticode
 * signature through WinVerifyTrust, IsCatalogSigned asks the CryptCATAdmin API whether any system
 * catalog lists the file's hash, and SignerSubject reads the embedded signer certificate. Inspect
 * pairs IsValid with SignerSubject. Each Signature method catches its own exceptions and answers
 * false or null instead of throwing.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace PcChecker;

/// <summary>Progress update from the scan: overall percent, plus optionally which
/// collection group just finished (-1 means no group step).</summary>
public record ScanProgress(int Percent, string Stage, int Group = -1);

/// <summary>Scan engine: trace collection.</summary>
public partial class Scanner
{
    /// <summary>
    /// One search pattern with a name and a severity label, stored as two byte arrays, Ascii and
    /// Wide, so one pattern can be matched against either byte form.
    /// </summary>
    private sealed record LivePattern(string Name, string Severity, byte[] Ascii, byte[] Wide);

    /// <summary>
    /// Mutable accumulator for one live search: a byte counter, a Partial flag, the hits found so
    /// far and the paths seen. Its fields are public and have no locking.
    /// </summary>
    private sealed class LiveScan
    {
        public long Bytes;
        public bool Partial;
        /// <summary>
        /// Hits are keyed by a string compared without regard to case. The value is a value tuple,
        /// so raising Count means writing the whole entry back into the dictionary; changing a copy
        /// read from it has no effect.
        /// </summary>
        public readonly Dictionary<string, (LivePattern Pattern, int Count, string Ctx)> Hits = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Case-insensitive, so two paths that differ only in letter case are kept once.
        /// </summary>
        public readonly HashSet<string> Paths = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Native device property key: a property-set GUID plus a property id within that set, in
    /// default sequential layout.
    /// </summary>
    private struct DEVPROPKEY
    {
        public Guid fmtid;
        public uint pid;
    }

    /// <summary>
    /// Callback shape for window enumeration; in the Win32 contract, returning false stops the
    /// enumeration early.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>
    /// dwSize has to be set to this struct's marshaled size before use. FileId and Reserved
    /// together fill 16 bytes, which matches the native union that can also hold a GUID object id.
    /// </summary>
    private struct FILE_ID_DESCRIPTOR
    {
        public int dwSize;
        public int Type;
        public long FileId;
        public long Reserved;
    }

    /// <summary>
    /// Field order and widths match the native memory-region record on 64-bit Windows. Sequential
    /// layout inserts padding after PartitionId so that RegionSize is pointer-aligned.
    /// </summary>
    private struct MEMORY_BASIC_INFORMATION
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    /// <summary>
    /// Unicode CharSet makes the ByValTStr field below marshal as wide characters, matching the W
    /// variant of the process snapshot API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf of this struct before the first snapshot call, otherwise
        /// the native API rejects the struct.
        /// </summary>
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// Fixed buffer of 260 characters. Longer names cannot be represented, and the marshaler
        /// stops at the first null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    /// <summary>
    /// cbSize must be set to the struct size before device-setup calls. Reserved is pointer-sized,
    /// so that size differs between 32-bit and 64-bit processes.
    /// </summary>
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public nuint Reserved;
    }

    /// <summary>
    /// Length is set to the struct size before the query; CodeIntegrityOptions comes back as a set
    /// of bit flags.
    /// </summary>
    private struct SYSTEM_CODEINTEGRITY_INFORMATION
    {
        public uint Length;
        public uint CodeIntegrityOptions;
    }

    /// <summary>
    /// Window rectangle edges in pixels. Width is Right minus Left, and height is Bottom minus Top.
    /// </summary>
    private struct WinRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

// ---- signature verification (WinVerifyTrust) ----
// checks the embedded Authenticode signature and catalog (catroot) signatures
internal static class Signature
{
    /// <summary>
    /// The well-known generic verify v2 action, which selects the standard Authenticode
    /// file-verification policy.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// No UI, a file subject, and state action IGNORE, so no state handle is left to close
    /// afterwards. The provider flags switch off revocation checking and keep URL retrieval to the
    /// local cache, so verification does not go to the network.
    /// </summary>
    private const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1, WTD_STATEACTION_IGNORE = 0,
        WTD_REVOCATION_CHECK_NONE = 0x00000010, WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

    /// <summary>
    /// hFile and pgKnownSubject are left zero, so WinVerifyTrust opens the file by its path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// Marshaled as a pointer to a newly allocated wide string. It must be freed with
        /// DestroyStructure, as the finally block in IsValid does.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Fields follow the native order. Of the native union, only the file pointer is used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// LPStruct passes the Guid as a pointer to a GUID, which is what the native signature expects.
    /// A return of 0 means the subject is trusted.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr catAdmin, IntPtr subsystem, string? hashAlgorithm, IntPtr strongHashPolicy, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr catAdmin, IntPtr file, ref uint hashSize, byte[]? hash, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr catAdmin, byte[] hash, uint hashSize, uint flags, IntPtr prevCatInfo);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr catAdmin, IntPtr catInfo, uint flags);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseContext(IntPtr catAdmin, uint flags);

    /// <summary>
    /// Returns true only when WinVerifyTrust returns 0. A file that is trusted only through a
    /// catalog still returns false here because only the embedded signature is checked;
    /// IsCatalogSigned covers that case.
    /// </summary>
    public static bool IsValid(string path)
    {
        IntPtr pFile = IntPtr.Zero, pData = IntPtr.Zero;
        try
        {
            var fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
            // Fresh unmanaged block, so StructureToPtr is called with fDeleteOld false; there is
            // no earlier content to free.
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fi, pFile, false);

            var d = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFile,
                dwStateAction = WTD_STATEACTION_IGNORE,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            // The trust data holds only numbers and pointers, so freeing this block later needs no
            // DestroyStructure.
            pData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
            Marshal.StructureToPtr(d, pData, false);

            // A window handle of -1 means there is no interactive window to show UI for, which
            // matches the UI-none choice.
            return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, pData) == 0;
        }
        catch { return false; }
        finally
        {
            if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
            // DestroyStructure releases the marshaled path string first, then the block itself is
            // freed. Reversing the order, or skipping the first step, would leak the string.
            if (pFile != IntPtr.Zero) { try { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile); } catch { } Marshal.FreeHGlobal(pFile); }
        }
    }

    /// <summary>Returns whether the embedded signature is valid, plus the signer subject
    /// of the embedded signing certificate.</summary>
    public static (bool Valid, string? Subject) Inspect(string path) => (IsValid(path), SignerSubject(path));

    /// <summary>True when a system catalog signature (catroot) vouches for the file's hash.</summary>
    public static bool IsCatalogSigned(string path)
    {
        try
        {
            // Sharing ReadWrite and Delete lets the file be opened even while another process has
            // it open for writing or marked for deletion.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Tries a SHA256 catalog context first. A null algorithm then falls back to the API's
            // default hash, so catalogs built with the older hash are still found.
            foreach (string? alg in new string?[] { "SHA256", null })
            {
                // A context that cannot be acquired skips to the next algorithm without ever
                // reaching the finally block.
                if (!CryptCATAdminAcquireContext2(out IntPtr ctx, IntPtr.Zero, alg, IntPtr.Zero, 0)) continue;
                try
                {
                    uint size = 0;
                    IntPtr handle = f.SafeFileHandle.DangerousGetHandle();
                    // Size probe: with a null buffer, the call only reports how many bytes the
                    // hash needs, and its return value is ignored.
                    CryptCATAdminCalcHashFromFileHandle2(ctx, handle, ref size, null, 0);
                    // Rejects zero or implausibly large sizes. continue still runs the finally
                    // block, which releases the context.
                    if (size == 0 || size > 256) continue;
                    var hash = new byte[size];
                    // The probe may have moved the file pointer through the same handle, so the
                    // stream is rewound before the real hash pass.
                    f.Position = 0;
                    if (!CryptCATAdminCalcHashFromFileHandle2(ctx, handle, ref size, hash, 0)) continue;
                    // The first matching catalog is enough. Its context is released right away,
                    // and the admin context is released by the finally block even on return.
                    IntPtr cat = CryptCATAdminEnumCatalogFromHash(ctx, hash, size, 0, IntPtr.Zero);
                    if (cat != IntPtr.Zero)
                    {
                        CryptCATAdminReleaseCatalogContext(ctx, cat, 0);
                        return true;
                    }
                }
                finally { CryptCATAdminReleaseContext(ctx, 0); }
            }
        }
        catch { }
        // Reached when the file cannot be opened, no context is acquired, or no catalog lists the
        // hash under either algorithm.
        return false;
    }

    /// <summary>
    /// CreateFromSignedFile reads the embedded signer certificate and throws when there is none,
    /// which comes back as null. The subject is returned whether or not the signature verifies, so
    /// it is only meaningful together with IsValid.
    /// </summary>
    public static string? SignerSubject(string path)
    {
        try
        {
            using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));
            return cert.Subject;
        }
        catch { return null; }
    }
}
