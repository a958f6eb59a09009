using System;
using System.IO;
using System.Runtime.InteropServices;


namespace Lanrenor
{
    // Authenticode 서명 검사 - 서명은 있으나 파일 내용이 서명 다이제스트와 다른(깨진) 파일을 찾음
    public static class Authenticode
    {
        private const uint _trustBadDigest = 0x80096010; // TRUST_E_BAD_DIGEST
        private static readonly Guid _genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // 서명 다이제스트가 맞지 않으면 true. 서명이 없거나 검사할 수 없으면 false
        public static bool isBadDigest(string path)
        {
            if (!OperatingSystem.IsWindows() || !File.Exists(path)) return false;

            IntPtr pathPtr = Marshal.StringToCoTaskMemUni(path);
            IntPtr filePtr = IntPtr.Zero;
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                var file = new WinTrustFileInfo
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                    pcwszFilePath = pathPtr,
                };
                filePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
                Marshal.StructureToPtr(file, filePtr, false);

                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = 2,             // WTD_UI_NONE
                    fdwRevocationChecks = 0,    // WTD_REVOKE_NONE
                    dwUnionChoice = 1,          // WTD_CHOICE_FILE
                    pFile = filePtr,
                    dwStateAction = 0,          // WTD_STATEACTION_IGNORE
                    dwProvFlags = 0x00001000,   // WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                dataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
                Marshal.StructureToPtr(data, dataPtr, false);

                Guid action = _genericVerifyV2;
                uint result = (uint)WinVerifyTrust(new IntPtr(-1), ref action, dataPtr);
                return result == _trustBadDigest;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (dataPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(dataPtr);
                if (filePtr != IntPtr.Zero) Marshal.FreeCoTaskMem(filePtr);
                Marshal.FreeCoTaskMem(pathPtr);
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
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
}
