/*
 * Declares the Windows smart card (WinSCard) functions used to open and release a resource-manager
 * context, list readers, wait for reader state changes, get a reader's device instance ID and free
 * memory. When a length argument is SCARD_AUTOALLOCATE, the library allocates the buffer and
 * returns it through the out IntPtr. That buffer must then be released with SCardFreeMemory on the
 * same context. A return value of SCARD_S_SUCCESS (0) means success, and any other value is an
 * error code.
 */
using System;
using System.Runtime.InteropServices;

namespace FaceCooperation
{
    class SmartCardApi
    {
        public const uint SCARD_S_SUCCESS = 0;
        public const uint SCARD_AUTOALLOCATE = 0xFFFFFFFF;
        public const uint SCARD_SCOPE_USER = 0; //  Scope is user space

        /// <summary>
        /// Sequential layout mirrors the native SCARD_READERSTATE. rgbAtr is marshalled as an
        /// inline 36-byte array, so it has to have that length when passed in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SCARD_READERSTATE
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string szReader;
            public IntPtr pvUserData;
            public int dwCurrentState;
            public int dwEventState;
            public int cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public Byte[] rgbAtr;
        }

        [DllImport("WinScard.dll")]
        public static extern uint SCardReleaseContext(IntPtr phContext);

        [DllImport(@"c:\windows\system32\winscard.dll")]
        public static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        /// <summary>
        /// Binds the wide-character entry point explicitly. CharSet.Auto marshals strings as UTF-16
        /// on Windows, which is what the W function expects.
        /// </summary>
        [DllImport(@"c:\windows\system32\winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Auto)]
        public static extern uint SCardGetStatusChange(IntPtr hContext, int dwTimeout,
        [In, Out] SCARD_READERSTATE[] rgReaderStates, int cReaders);

        [DllImport(@"c:\windows\system32\winscard.dll")]
        public static extern uint SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

        [DllImport(@"c:\windows\system32\winscard.dll", EntryPoint = "SCardGetReaderDeviceInstanceIdW", CharSet = CharSet.Auto)]
        public static extern uint SCardGetReaderDeviceInstanceId(IntPtr hContext, string szReaderName,
        out IntPtr szDeviceInstanceId, ref uint pcchDeviceInstanceId);

        /// <summary>
        /// On return, mszReaders points to a multi-string: reader names each ending in a null
        /// character, with an extra null at the end. pcchReaders counts characters, not bytes.
        /// </summary>
        [DllImport(@"c:\windows\system32\winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        public static extern uint SCardListReaders(IntPtr hContext, byte[] mszGroups, out IntPtr mszReaders, ref uint pcchReaders);


    }
}
