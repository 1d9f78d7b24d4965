/*
 * Fills the WinVerifyTrust structures for a file path and calls it with no UI, returning the raw
 * result; IsFileSignedAndTrusted reduces that to true only for Success. The file-info struct is
 * copied into unmanaged memory because WinTrustData points to it, and that memory is released
 * after the call. Revocation is checked along the whole chain except the root.
 */
using System;
using System.Runtime.InteropServices;

namespace Welrotec.SVM.Patch.Daemon.Interop
{
    /// <summary> Authenticode check of a file through wintrust.dll WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2) </summary>
    internal static class WinTrust
    {
        /// <summary>
        /// Not readonly because WinVerifyTrust takes it by ref, which C# does not allow for a
        /// readonly static field outside its constructor.
        /// </summary>
        static Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Field order and Unicode strings have to match the native layout. StructSize tells the
        /// native side which layout it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustData
        {
            /// <summary>
            /// Field order has to match the native layout; members not set in
            /// VerifyEmbeddedSignature stay zero or null.
            /// </summary>
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SIPClientData;
            public WinTrustDataUIChoice UIChoice;
            public WinTrustDataRevocationChecks RevocationChecks;
            public WinTrustDataChoice UnionChoice;
            public IntPtr FileInfo;
            public WinTrustDataStateAction StateAction;
            public IntPtr StateData;
            public string URLReference;
            public WinTrustDataProvFlags ProvFlags;
            public WinTrustDataUIContext UIContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern WinVerifyTrustResult WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

        public static WinVerifyTrustResult VerifyEmbeddedSignature(string path)
        {
            // File and KnownSubject stay zero, so the check goes by path alone.
            var file = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
            var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                // false because the block is freshly allocated and holds nothing to free yet.
                Marshal.StructureToPtr(file, filePtr, false);
                // StateAction Ignore keeps no verification state, so no follow-up close call is
                // needed.
                var data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                    UIChoice = WinTrustDataUIChoice.None,
                    RevocationChecks = WinTrustDataRevocationChecks.WholeChain,
                    UnionChoice = WinTrustDataChoice.File,
                    FileInfo = filePtr,
                    StateAction = WinTrustDataStateAction.Ignore,
                    ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot,
                    UIContext = WinTrustDataUIContext.Execute,
                };
                return WinVerifyTrust(IntPtr.Zero, ref GenericVerifyV2, ref data);
            }
            finally
            {
                // Releases the path string that StructureToPtr marshalled, then the block itself.
                Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
                Marshal.FreeHGlobal(filePtr);
            }
        }

        /// <summary>
        /// Every other result, for example an unsigned file or a revoked certificate, gives false.
        /// </summary>
        public static bool IsFileSignedAndTrusted(string path) => VerifyEmbeddedSignature(path) == WinVerifyTrustResult.Success;
    }
}
