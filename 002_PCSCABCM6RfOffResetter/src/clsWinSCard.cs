/*
 * Wraps the winscard calls, and they must be made in order: SCardEstablishContext fills hContext,
 * SCardListReaders uses it to put a reader name into mReader, SCardConnect uses both to set hCard
 * and activeProtocol, and SCardTransmit4 sends through that handle with that protocol.
 * SCardDisconnect clears hCard. A failed call writes its function name and hex code into
 * mErrMessage, and a later success leaves that text as it was, so it holds the most recent
 * failure.
 */
using System;
using System.Runtime.InteropServices;

namespace PCSC_ABCM6_RfOff_Resetter
{
    /// <summary>
    /// PC/SC through winscard: one context, the first reader listed, one card connection. Each call
    /// returns the PC/SC result, 0 on success.
    /// </summary>
    public class clsWinSCard
    {
        const uint SCARD_SCOPE_USER = 0;
        /// <summary>
        /// With the length set to this value, winscard allocates the reader list itself and writes
        /// its address into the out pointer, which is why SCardListReaders frees it with
        /// SCardFreeMemory.
        /// </summary>
        const uint SCARD_AUTOALLOCATE = 0xFFFFFFFF;
        const uint SCARD_SHARE_SHARED = 2;
        /// <summary>
        /// T0 (1) or T1 (2) gives 3, so the reader may choose either protocol; the one it picks
        /// comes back in activeProtocol.
        /// </summary>
        const uint SCARD_PROTOCOL_T0_T1 = 3;
        const uint SCARD_LEAVE_CARD = 0;

        /// <summary>
        /// Two uints, 8 bytes in all, which is the cbPciLength that SCardTransmit4 passes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        [DllImport("winscard.dll")]
        static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        static extern int SCardListReaders(IntPtr hContext, string mszGroups, out IntPtr mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll")]
        static extern int SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
        static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);

        [DllImport("winscard.dll")]
        static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);

        IntPtr hContext = IntPtr.Zero;
        IntPtr hCard = IntPtr.Zero;
        uint activeProtocol = 0;

        public string mErrMessage = "";
        public string mReader = "";

        /// <summary>
        /// A nonzero code is stored with the function name, for example ret -1 from SCardConnect
        /// gives "SCardConnect 0xFFFFFFFF", and the code is always passed back unchanged.
        /// </summary>
        int result(string function, int ret)
        {
            if (ret != 0)
                mErrMessage = function + " 0x" + ret.ToString("X8");
            return ret;
        }

        public int SCardEstablishContext()
        {
            return result("SCardEstablishContext", SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext));
        }

        /// <summary>
        /// Takes the first reader of the list into mReader.
        /// </summary>
        public int SCardListReaders()
        {
            IntPtr readers;
            // The length is in and out: on input it asks for allocation, and on return it holds
            // the list's length in characters.
            uint length = SCARD_AUTOALLOCATE;
            int ret = SCardListReaders(hContext, null, out readers, ref length);
            if (ret != 0)
                return result("SCardListReaders", ret);
            // The reader list is a multi-string of names separated by nulls, and PtrToStringUni
            // stops at the first null, so only the first name is kept.
            mReader = Marshal.PtrToStringUni(readers);
            SCardFreeMemory(hContext, readers);
            return 0;
        }

        public int SCardConnect()
        {
            // Shared mode lets other applications use the same reader at the same time.
            return result("SCardConnect", SCardConnect(hContext, mReader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0_T1, out hCard, out activeProtocol));
        }

        public int SCardDisconnect()
        {
            // SCARD_LEAVE_CARD disconnects without resetting or powering down the card.
            int ret = SCardDisconnect(hCard, SCARD_LEAVE_CARD);
            // The handle is cleared even when the disconnect fails.
            hCard = IntPtr.Zero;
            return result("SCardDisconnect", ret);
        }

        /// <summary>
        /// Sends the command and returns the status word SW1 SW2 that ends the answer, or the PC/SC
        /// error when the transmission fails.
        /// </summary>
        public int SCardTransmit4(byte[] send, ref byte[] recv)
        {
            SCARD_IO_REQUEST pci = new SCARD_IO_REQUEST { dwProtocol = activeProtocol, cbPciLength = 8 };
            // On input this is the buffer's capacity; on return it is the number of bytes
            // received.
            int length = recv.Length;
            int ret = SCardTransmit(hCard, ref pci, send, send.Length, IntPtr.Zero, recv, ref length);
            if (ret != 0)
                return result("SCardTransmit", ret);
            // An answer of fewer than two bytes has no status word and gives 0.
            if (length < 2)
                return 0;
            // The last two bytes form the status word, for example an answer ending 90 00 gives
            // 0x9000.
            return recv[length - 2] << 8 | recv[length - 1];
        }
    }
}
