using System;
using Communications;

namespace FaceCooperation
{

    class ReaderLight
    {

        //Handle for currently open device (only one device can be open at a time) 
        private static int lngHandle;

        //FT API return codes 
        public const int FT_OK = 0;
        public const int FT_PURGE_RX = 1;
        public const int FT_PURGE_TX = 2;

        public const byte FT_BITMODE_RESET = 0x0;
        //Reset the port
        public const byte FT_BITMODE_ASYNC_BITBANG = 0x1;
        //Puts the device in ASynchronous Bit Bang mode
        public const byte FT_BITMODE_SYNC_BITBANG = 0x4;
        //Puts the device in Synchronous Bit Bang mode

        //Read/write data bus Register
        //read: value read
        //write: value written
        private static byte PIO_B;

        //10MHz
        private const int PCLK = 0x1;
        //Data to FT2233 (M_DO)
        private const int P_DO = 0x2;
        //Data from FT2233 (M_DI)
        private const int P_DI = 0x4;
        private const int PCS0 = 0x10;
        //MCP23S17 #0
        private const int PCS1 = 0x20;
        //MCP23S17 #1
        private const int PCS2 = 0x40;
        //MCP23S17 #2
        private const int PCS3 = 0x80;//MCP23S17 #3

        //turn on with or
        private const int lightOn = 0x40;
        //turn off with and
        private const int lightOff = 0xBF;

        //retry timeout in seconds (retry when S90 module busy)
        private const int RETRY_TIME_OUT = 120;
        //device operation timeout in ms (mS)
        private const int DEVICE_TIME_OUT = 1000;



        //E90 module register address
        private const int IODIRB = 0x1;
        private const int GPIOB = 0x13;

        //Canon S90 module sending data length
        private const int outDataMinLen = 1;
        private const int outDataMaxLen = 16;

        #region FT_STATUS FT_Open( 		int iDevice,		int *ftHandle		);
        /// <summary>
        /// fucntion FT_STATUS FT_Open( 
        /// int iDevice,  #(0 for first device, 1 for second device, etc.) 
        /// int *ftHandle #handle to use for this device
        /// ) see also:FTD2XX.h
        /// </summary>
        /// <param name="intDeviceNumber"></param>
        /// <param name="lngHandle"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_Open")]
        public static extern FT_STATUS FT_Open(short intDeviceNumber, ref int lngHandle);
        #endregion

        #region FT_Close( 		int ftHandle		);
        /// <summary>
        /// FT_Close(FT_HANDLE ftHandle) see also:FTD2XX.h
        /// </summary>
        /// <param name="lngHandle"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_Close")]
        public static extern int FT_Close(int lngHandle);
        #endregion

        #region FT_SetBitMode( 		int ftHandle,		unsigned char ucMask,		unsigned char ucMode		);
        /// <summary>
        /// FT_SetBitMode(FT_HANDLE ftHandle,UCHAR ucMask,UCHAR ucMode) see also:FTD2XX.h
        /// </summary>
        /// <param name="lngHandle"></param>
        /// <param name="intMask"></param>
        /// <param name="intMode"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_SetBitMode")]
        public static extern int FT_SetBitMode(int lngHandle, byte intMask, byte intMode);
        #endregion

        #region FT_SetBaudRate( 		int ftHandle,		int dwBaudRate		);
        /// <summary>
        /// FT_SetBaudRate(FT_HANDLE ftHandle,ULONG dwBaudRate) see also:FTD2XX.h
        /// </summary>
        /// <param name="lngHandle"></param>
        /// <param name="lngBaudRate"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_SetBaudRate")]
        public static extern int FT_SetBaudRate(int lngHandle, int lngBaudRate);
        #endregion

        #region FT_SetTimeouts( 		int ftHandle,		int dwReadTimeout,		int dwWriteTimeout		);
        /// <summary>
        /// FT_SetTimeouts( FT_HANDLE ftHandle,ULONG dwReadTimeout,ULONG dwWriteTimeout) see also:FTD2XX.h
        /// </summary>
        /// <param name="lngHandle"></param>
        /// <param name="lngReadTimeout"></param>
        /// <param name="lngWriteTimeout"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_SetTimeouts")]
        public static extern int FT_SetTimeouts(int lngHandle, int lngReadTimeout, int lngWriteTimeout);
        #endregion

        #region FT_ResetDevice( 		int ftHandle		);
        /// <summary>
        /// FT_ResetDevice(FT_HANDLE ftHandle) see also:FTD2XX.h
        /// </summary>
        /// <param name="lngHandle"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_ResetDevice")]
        public static extern int FT_ResetDevice(int lngHandle);
        #endregion

        #region FT_SetLatencyTimer( 		int ftHandle,		unsigned char ucTimer		);
        /// <summary>
        /// FT_SetLatencyTimer(FT_HANDLE ftHandle, UCHAR ucTimer) see also:FTD2XX.h
        /// </summary>
        /// <param name="Handle"></param>
        /// <param name="pucTimer"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_SetLatencyTimer")]
        public static extern int FT_SetLatencyTimer(int Handle, byte pucTimer);
        #endregion

        #region FT_Purge( 		int ftHandle,		int dwMask		);
        /// <summary>
        /// FT_Purge(FT_HANDLE ftHandle, DWORD dwMask) see also:FTD2XX.h
        /// </summary>
        /// <param name="lngHandle"></param>
        /// <param name="lngMask"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_Purge")]
        public static extern int FT_Purge(int lngHandle, int lngMask);
        #endregion

        #region FT_Write( int ftHandle, ref byte byteBuffer, int lngBufferSize, ref int lngBytesWritten);
        /// <summary>
        /// FT_Write(FT_HANDLE ftHandle, LPVOID lpBuffer, DWORD dwBytesToWrite, LPDWORD lpdwBytesWritten) see also:FTD2XX.h
        /// </summary>
        /// <param name="lngHandle"></param>
        /// <param name="lpszBuffer"></param>
        /// <param name="lngBufferSize"></param>
        /// <param name="lngBytesWritten"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_Write")]
        public static extern int FT_Write(int lngHandle, ref byte lpszBuffer, int lngBufferSize, ref int lngBytesWritten);
        #endregion

        #region FT_Read( 		int ftHandle,		ref byte byteBuffer,		int lngBufferSize,		ref int lngBytesReturned		);
        /// <summary>
        /// FT_Read(FT_HANDLE ftHandle, LPVOID lpBuffer, DWORD dwBytesToRead, LPDWORD lpdwBytesReturned) see also:FTD2XX.h
        /// </summary>
        /// <param name="lngHandle"></param>
        /// <param name="lpszBuffer"></param>
        /// <param name="lngBufferSize"></param>
        /// <param name="lngBytesReturned"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("FTD2XX.DLL", EntryPoint = "FT_Read")]
        public static extern int FT_Read(int lngHandle, ref byte lpszBuffer, int lngBufferSize, ref int lngBytesReturned);
        #endregion

        /// <summary>
        /// 闪光灯开启关闭
        /// </summary>
        /// <param name="flash"></param>
        public static void SetLight(LightCode flash)
        {
            try
            {
                // PIO_B is static and is never reset here, so the other port B bits keep their
                // last value between calls. It starts at 0, so the first LightOff sends 0x00.
                if (flash == LightCode.LightOn)
                {
                    PIO_B |= lightOn;
                }
                else if (flash == LightCode.LightOff)
                {
                    // lightOff is the complement of lightOn (0x40 | 0xBF = 0xFF), so only bit 6 of
                    // port B is cleared.
                    PIO_B &= lightOff;
                }

            }
            catch
            { }

            // The adapter is opened, configured and closed on every call. If opening fails after
            // all retries, nothing is sent and PIO_B keeps the new value, so the next successful
            // call still sends it.
            if (E90_FT_Open(9600) == FT_STATUS.FT_OK)
            {
                // Three bytes each: opcode, register address, data. The in buffer must be the same
                // length, or the transfer returns 2 and sends nothing.
                byte[] bytDataOut = new byte[3];
                byte[] bytDataIn = new byte[3];

                // 0x40 is the MCP23S17 write opcode for hardware address 0. Chip #0 is the only
                // one whose chip-select goes low during a transfer.
                bytDataOut[0] = 0x40;
                bytDataOut[1] = IODIRB;
                // A zero in IODIRB makes every port B pin an output. This has to be written before
                // GPIOB, or the latch value never reaches the pins.
                bytDataOut[2] = 0x0;
                bytDataIn[0] = 0x0;
                bytDataIn[1] = 0x0;
                bytDataIn[2] = 0x0;
                // '写入读写方向寄存器 IODIRB，端口B全部设为输出
                E90_Out_Data_MCP23S17(bytDataOut, ref bytDataIn);

                bytDataOut[0] = 0x40;
                bytDataOut[1] = GPIOB;
                bytDataOut[2] = PIO_B;
                bytDataIn[0] = 0x0;
                bytDataIn[1] = 0x0;
                bytDataIn[2] = 0x0;
                // '写入I／O数据寄存器GPIOB，控制闪光灯开关
                E90_Out_Data_MCP23S17(bytDataOut, ref bytDataIn);

                E90_FT_Close();
            }
        }

        /// <summary>
        /// 获取灯控状态
        /// </summary>
        /// <param name="OutData"></param>
        /// <param name="inData"></param>
        /// <returns></returns>
        private static int E90_Out_Data_MCP23S17(byte[] OutData, ref byte[] inData)
        {
            const int PCLK = 1;
            const int P_DO = 2;
            const int P_DI = 4;
            const int PCS0 = (1 << 4);
            //MCP23S17 #0
            const int PCS1 = (1 << 5);
            //MCP23S17 #1
            const int PCS2 = (1 << 6);
            //MCP23S17 #2
            const int PCS3 = (1 << 7);//MCP23S17 #3

            int intSel;
            intSel = PCS0 | PCS1 | PCS2 | PCS3;

            int lngLen;
            int lngBytesWritten;
            int lngBytesReturned;
            byte rst;
            byte dout;
            byte[] dSender;
            byte[] dReceiver;

            //给MCP23S17专用的输出例程
            if (OutData.Length < outDataMinLen || OutData.Length > outDataMaxLen)
            {
                // The return codes 1 and 2 are not checked by SetLight, so a rejected length
                // leaves the light unchanged without any log entry.
                return 1;
            }
            if (OutData.Length != inData.Length)
            {
                return 2;
            }

            // PCS1..PCS3 are held high so chips #1 to #3 stay deselected. PCS0 is left low, which
            // selects chip #0 for the whole frame.
            dout = PCS1 | PCS2 | PCS3;
            //PCLK脚上的低电平Dout Din

            lngLen = (OutData.Length * 16 + 2) + 1;
            dSender = new byte[lngLen];
            dReceiver = new byte[lngLen];

            lngBytesWritten = 0;
            lngBytesReturned = 0;

            // All chip-selects high with the clock high, so the frame starts from an idle,
            // deselected bus. The next byte drops CS0 with the clock still high.
            dSender[0] = (byte)(dout | intSel | PCLK);
            dSender[1] = (byte)(dout | PCLK); // '设置操作条件，PCLK=0 DO=0

            int ii = 0;
            for (int i1 = 0; i1 <= OutData.Length - 1; i1++)
            {
                // Most significant bit first. The data line is set while the clock is low, and the
                // chip latches it on the rising edge in the following byte.
                for (short ix = 7; ix >= 0; ix--) // '串转并
                {
                    if ((OutData[i1] & (byte)System.Math.Pow(2, ix)) != 0)
                    {
                        rst = (byte)(dout | P_DO);
                    }
                    else
                    {
                        rst = dout;
                    }

                    dSender[2 + i1 * 16 + (7 - ix) * 2] = rst;
                    //'把PCLK=0,DO=?作为设为输出方式的参数
                    dSender[2 + i1 * 16 + (7 - ix) * 2 + 1] = (byte)(rst | PCLK);
                    //'时钟置高，使MCP23S17把写入的数据送并 PCLK=1
                }
            }

            // Raises every chip-select again, which ends the SPI frame and lets the expander act
            // on the command.
            dSender[OutData.Length * 16 + 2] = (byte)(dout | intSel | PCLK);
            FT_Write(lngHandle, ref dSender[0], dSender.Length, ref lngBytesWritten);
            // In synchronous bit-bang mode every written byte yields one sampled byte, so a buffer
            // of the same length is read back.
            FT_Read(lngHandle, ref dReceiver[0], dReceiver.Length, ref lngBytesReturned);

            for (int i1 = 0; i1 <= OutData.Length - 1; i1++) //' 读出输出的数据
            {
                ii = 0;
                for (short ix = 7; ix >= 0; ix--)
                {
                    // The bit is taken from the sample at the same index as that bit's clock-high
                    // byte (offset 2 for setup, +1 for the high half). For the first bit of byte 0
                    // that is index 3.
                    if ((dReceiver[i1 * 16 + (7 - ix) * 2 + 3] & P_DI) != 0)
                    {
                        ii += (Int32)System.Math.Pow(2, ix);
                    }
                }
                inData[i1] = (byte)ii;
            }
            return 0;
        }

        /// <summary>
        /// 打开设备及  设备初始化 9600bps
        /// </summary>
        /// <param name="BPS"></param>
        /// <returns></returns>
        private static FT_STATUS E90_FT_Open(int BPS)
        {
            FT_STATUS FS;
            //BPS As Long 波特率
            int intTrials;
            // Up to three attempts with DEVICE_TIME_OUT (1 s) between them, so about 2 s pass
            // before the failure is logged and returned.
            for (intTrials = 1; intTrials <= 3; intTrials++)
            {

                // Index 1 opens the second adapter enumerated by the driver, not the first.
                // lngHandle is shared static state, so calls must not overlap.
                FS = FT_Open(1, ref lngHandle);
                if (FS == FT_STATUS.FT_OK)
                {
                    break;
                }
                else
                {
                    if (intTrials == 3)
                    {
                        Communications.Log.error("(ReaderLight) FT_OPEN failed :" + FS.ToString(), "PC");
                        return FS;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(DEVICE_TIME_OUT);
                    }
                }
            }

            // '初始化

            FT_ResetDevice(lngHandle);
            FT_SetBaudRate(lngHandle, BPS);
            FT_SetTimeouts(lngHandle, DEVICE_TIME_OUT, DEVICE_TIME_OUT);
            FT_SetLatencyTimer(lngHandle, 4);
            // Resetting the bit mode first clears any mode left by an earlier session before
            // synchronous bit-bang is selected.
            FT_SetBitMode(lngHandle, FT_BITMODE_RESET, FT_BITMODE_RESET);
            //PIOData为I/O方向掩码 '&HF3= 1111 0011，1为输出，0为输入
            int PIOData;
            // 1 is output, 0 is input: bits 2 and 3 are inputs. Bit 2 is P_DI, the line from the
            // expander; the clock, data out and all chip-selects are outputs.
            PIOData = 0xF3;
            FT_SetBitMode(lngHandle, Convert.ToByte(PIOData), FT_BITMODE_SYNC_BITBANG);
            //同步 bit bang 模式，4 线全双工，；
            FT_Purge(lngHandle, FT_PURGE_RX | FT_PURGE_TX);
            //' 清除缓冲区

            return FT_STATUS.FT_OK;
            //- 0 为成功
        }

        /// <summary>
        /// 关闭设备
        /// </summary>
        /// <returns></returns>
        private static int E90_FT_Close()
        {
            // Returns the pins to reset mode (mask 0) before closing, so the adapter does not keep
            // driving them after the session.
            FT_SetBitMode(lngHandle, FT_BITMODE_RESET, FT_BITMODE_SYNC_BITBANG);
            FT_SetBitMode(lngHandle, FT_BITMODE_RESET, FT_BITMODE_RESET);
            FT_Close(lngHandle);
            return 0;
        }
    }
}
