using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace HomeworkGate;

/// <summary>
/// Reads who signed a file, and asks Windows whether the signature is trustworthy.
/// </summary>
internal static class Signature
{
    /// <summary>Who signed the file, or null if it is not signed at all.</summary>
    public static string? Publisher(string path)
    {
        // This only reads the signer's subject. It says nothing about whether the signature holds;
        // that is Trusted.
        try { using var certificate = X509Certificate.CreateFromSignedFile(path); return certificate.Subject; }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    /// <summary>Whether the signature chains to a key Windows trusts.</summary>
    public static bool Trusted(string path)
    {
        // cbStruct tells wintrust.dll which version of the structure it has been given.
        var file = new WintrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(), pcwszFilePath = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            // false, because fresh AllocHGlobal memory holds no old structure to free.
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = filePtr,
                dwStateAction = 0, // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x0080, // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Zero means verified; any other return counts as untrusted.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            // Frees the unmanaged copy of the path string that StructureToPtr made. This has to
            // come before the block itself is freed.
            Marshal.DestroyStructure<WintrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WintrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;

        /// <summary>
        /// With CharSet.Unicode this marshals as a pointer to a UTF-16 string.
        /// </summary>
        public string? pcwszFilePath;

        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    // Mirrors WINTRUST_DATA. The padding after the three DWORDs is the pointer
    // alignment on x64; getting that wrong is a quiet memory corruption.
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
