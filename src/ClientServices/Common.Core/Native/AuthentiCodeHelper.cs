/*
 * Asks Windows' WinVerifyTrust whether a file's Authenticode signature is valid, and compares the
 * signers of two certificates. IsTrusted copies a file-info struct into unmanaged memory, points a
 * WinTrustData at it and calls WinVerifyTrust with no UI and no revocation checks. It stores the
 * raw result and the Win32 error in static fields, which LastReturnCode and LastErrorCode read
 * back. Those fields are shared by every caller and hold only the latest call's values.
 * IsChildCertificateExpected works on the certificates alone and calls no native code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BelvoVik.Tac.ClientServices.Common.Core.Native
{
    /// <summary>
    /// Checks Authenticode signatures through Windows' WinVerifyTrust.
    /// </summary>
    public static class AuthentiCodeHelper
    {
        /// <summary>
        /// The action id that IsTrusted passes to WinVerifyTrust.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Values for WinTrustData's UIChoice, RevocationChecks, UnionChoice and StateAction: show
        /// no UI, check no revocation, read the union as a file, and keep no state after the call.
        /// </summary>
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionIgnore = 0;

        private static int _lastErrorCode;
        private static int _lastReturnCode;

        /// <summary>
        /// Tells whether the file's Authenticode signature is valid and trusted; fileHandle, when not zero, is the file's open handle.
        /// </summary>
        public static bool IsTrusted(string fileName, IntPtr fileHandle)
        {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = fileName,
                FileHandle = fileHandle
            };

            // WinTrustData refers to the file info only by pointer, so the struct is copied to an
            // unmanaged block that the finally releases on every path.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // fDeleteOld is false because the block was just allocated and holds nothing to
                // free.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                WinTrustData data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UIChoice = WtdUiNone,
                    RevocationChecks = WtdRevokeNone,
                    UnionChoice = WtdChoiceFile,
                    FileInfo = fileInfoPtr,
                    StateAction = WtdStateActionIgnore
                };

                // A return of zero means the signature verified; any other value makes IsTrusted
                // return false.
                _lastReturnCode = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref data);
                // Read right after the call, because SetLastError on the import captures the error
                // and a later interop call could replace it.
                _lastErrorCode = Marshal.GetLastWin32Error();

                return _lastReturnCode == 0;
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of FilePath that StructureToPtr made.
                // It must run before FreeHGlobal, while the block still holds that pointer.
                Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        /// <summary>
        /// Gets the Win32 error of the last IsTrusted call.
        /// </summary>
        public static int LastErrorCode()
        {
            return _lastErrorCode;
        }

        /// <summary>
        /// Gets the result of the last IsTrusted call.
        /// </summary>
        public static int LastReturnCode()
        {
            return _lastReturnCode;
        }

        /// <summary>
        /// Tells whether the DLL is signed by the EXE's publisher: the same subject, from the same issuer.
        /// </summary>
        public static bool IsChildCertificateExpected(X509Certificate mainExeCertificate, X509Certificate dllCertificate)
        {
            // Ordinal comparison of the distinguished-name strings: any difference in case,
            // spacing or attribute order counts as a different signer.
            return string.Equals(mainExeCertificate.Subject, dllCertificate.Subject, StringComparison.Ordinal)
                && string.Equals(mainExeCertificate.Issuer, dllCertificate.Issuer, StringComparison.Ordinal);
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

        /// <summary>
        /// Sequential layout maps these fields one to one onto the native structure, so their order
        /// and types must not change; CharSet.Unicode marshals the string as a UTF-16 pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Members that IsTrusted does not set go to the native call as zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UIChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public string UrlReference;
            public uint ProvFlags;
            public uint UIContext;
            public IntPtr SignatureSettings;
        }
    }
}
