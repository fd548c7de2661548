using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace FaceCooperation {
    // FT232 bitmasks
    
    public class FT_BIT_MODES {
        // FT232H MPSSE mode
        public const byte FT_BIT_MODE_RESET = 0;
        /// <summary>
        /// Values are single bits, matching the D2XX bit-mode argument.
        /// </summary>
        public const byte FT_BIT_MODE_ASYNC_BITBANG = 1;
        public const byte FT_BIT_MODE_MPSSE = 2;
        public const byte FT_BIT_MODE_SYNC_BITBANG = 4;
        public const byte FT_BIT_MODE_MCU_HOST = 8;
        public const byte FT_BIT_MODE_FAST_SERIAL = 16;
        public const byte FT_BIT_MODE_CBUS_BITBANG = 32;
        public const byte FT_BIT_MODE_SYNC_FIFO = 64;


    }

    /// <summary>
    /// D2XXドライバを利用したタブレット電源の管理クラス
    /// </summary>
    class TabletPower {

        // Function Prototype

        /// <summary>
        /// デバイスポートのオープン
        /// </summary>
        /// <param name="intDeviceNumber">入力 デバイスポートの番号</param>
        /// <param name="lngHandle">オープンしたドライバハンドル</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern FT_STATUS FT_Open(Int16 intDeviceNumber, ref Int32 lngHandle);

        /// <summary>
        /// デバイスポートのクローズ
        /// </summary>
        /// <param name="lngHandle">入力 ドライバハンドル</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern int FT_Close(Int32 lngHandle);

        /// <summary>
        /// ビットモードの設定
        /// </summary>
        /// <param name="lngHandle">入力 ドライバハンドル</param>
        /// <param name="intMask">入力 ビット方向を定義するマスク</param>
        /// <param name="intMode">入力 ビットモードをリセット、非同期バイナリ、MPSEE、同期バイナリ、MCUホスト、高速シリアル、ＣＢＵＳバイナリ、Sync FIFOとする値</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern int FT_SetBitMode(Int32 lngHandle, byte intMask, byte intMode);

        /// <summary>
        /// ボーレイトの設定
        /// </summary>
        /// <param name="lngHandle">入力 ドライバハンドル</param>
        /// <param name="lngBaudRate">入力 ボーレイトを欲しい値</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern int FT_SetBaudRate(Int32 lngHandle, Int32 lngBaudRate);

        /// <summary>
        /// タイムアウトの設定
        /// </summary>
        /// <param name="lngHandle">入力 ドライバハンドル</param>
        /// <param name="lngReadTimeout">入力 読み込みタイムアウトの時間(mS)</param>
        /// <param name="lngWriteTimeout">入力 書き込みタイムアウトの時間(mS)</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern int FT_SetTimeouts(Int32 lngHandle, Int32 lngReadTimeout, Int32 lngWriteTimeout);

        /// <summary>
        /// デバイスの再起動
        /// </summary>
        /// <param name="lngHandle">入力 ドライバハンドル</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern int FT_ResetDevice(Int32 lngHandle);

        /// <summary>
        /// レイテンシタイマーの設定
        /// </summary>
        /// <param name="Handle">入力 ドライバハンドル</param>
        /// <param name="pucTimer">入力 4-5ms程度が推奨</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern int FT_SetLatencyTimer(Int32 Handle, byte pucTimer);

        /// <summary>
        /// 送受受けバッファのクリア
        /// </summary>
        /// <param name="lngHandle">入力 ドライバハンドル</param>
        /// <param name="lngMask">入力 消去する対象（Rx: =1 / Tx: =2）</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern int FT_Purge(Int32 lngHandle, Int32 lngMask);

        /// <summary>
        /// デバイスへ送信
        /// </summary>
        /// <param name="lngHandle">入力 ドライバハンドル</param>
        /// <param name="lpszBuffer">入力 送信データ</param>
        /// <param name="lngBufferSize">入力 送信データの長さ</param>
        /// <param name="lngBytesWritten">出力 実際に送信したデータの長さ</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern FT_STATUS FT_Write(Int32 lngHandle, ref byte lpszBuffer, Int32 lngBufferSize, ref Int32 lngBytesWritten);

        /// <summary>
        /// デバイスから受信
        /// </summary>
        /// <param name="lngHandle">入力 ドライバハンドル</param>
        /// <param name="lpszBuffer">出力 受信データ</param>
        /// <param name="lngBufferSize">入力 受信バッファの長さ</param>
        /// <param name="lngBytesReturned">出力　実際に受信したデータの長さ</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        [DllImport("FTD2XX.DLL")]
        public static extern FT_STATUS FT_Read(Int32 lngHandle, ref byte lpszBuffer, Int32 lngBufferSize, ref Int32 lngBytesReturned);

        // Const

        public const int FT_OK = 0;
        public const int FT_PURGE_RX = 1;
        public const int FT_PURGE_TX = 2;
        public const byte FT_BITMODE_RESET = 0x0;
        public const byte FT_BITMODE_SYNC_BITBANG = 0x4;

        /// <summary>
        /// Pin bits on the adapter's low byte. PCLK and P_DO are driven outputs, and P_DI is read
        /// back.
        /// </summary>
        private const int PCLK = 1<<0;
        private const int P_DO = 1<<1;
        private const int P_DI = 1<<2;
        private const int PCS0 = 1<<4; // PIN C0
        private const int PCS1 = 1<<5; // PIN C1
        private const int PCS2 = 1<<6; // PIN C2
        private const int PCS3 = 1<<7; // PIN C3

        // Variablce

        /// <summary>
        /// ドライバにて利用するハンドラ
        /// </summary>
        public Int32 lngHandle;

        /// <summary>
        /// ドライバ経由で出力するデータ配列
        /// </summary>
        public byte PIO_B;

        /// <summary>
        /// 電源ON/OFF処理
        /// </summary>
        /// <returns>電源ON/OFF結果</returns>
        public PowerResult PowerON() {

            try {
                // ストロボON
                // タブレット起動に2秒、ID読み取り装置の起動に2秒
                // タブレットでタッチパネルの反応開始に1-2秒
                if (E90_ET_PowerOn(1) != FT_STATUS.FT_OK) {
                    return PowerResult.Error;
                }
                // Holds the output on for 4 s so the tablet and the reader both finish starting,
                // per the timings above.
                System.Threading.Thread.Sleep(4000);

                // ストロボOFF
                E90_ET_PowerOn(0);

                return PowerResult.Success;

            } catch {
                // Any exception becomes Error, as does an adapter that fails to open for power on.
                return PowerResult.Error;
            }
        }

        /// <summary>
        /// D2XX経由のストロボ制御
        /// </summary>
        /// <param name="OnOFF">1:ON / それ以外:OFF</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        private FT_STATUS E90_ET_PowerOn(int OnOFF) {
            FT_STATUS fts;
            byte[] OutData = new byte[3];
            byte[] InData = new byte[3];

            // Only 1 switches on; every other value is treated as off.
            if (OnOFF == 1) {
                PIO_B = 0x01;
            } else {
                PIO_B = 0x00;
            }

            // Each call opens and closes the device, so power on and power off are independent
            // sessions.
            fts = E90_FT_Open(9600);        // Open
            if (fts != FT_STATUS.FT_OK) {
                return fts;
            }

            // The first transfer configures the expander before the output value is written in the
            // second.
            OutData[0] = PCS2;
            OutData[1] = 0x01;
            OutData[2] = 0x00; //0xFF 出力,0x00 入力
            E90_Out_Data_MCP23S17(OutData, ref InData);


            OutData[0] = PCS2;
            OutData[1] = 19;
            OutData[2] = PIO_B;


            InData[0] = 0;
            InData[1] = 0;
            InData[2] = 0;

            // This is a fixed 250 ms pause between the two transfers; the guard only matters if
            // the value is made configurable.
            int wait = 250;
            if (wait <= 0) {
                wait = 0;
            }

            System.Threading.Thread.Sleep(wait);
            E90_Out_Data_MCP23S17(OutData, ref InData);

            E90_FT_Close();
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// D2XXドライバを初期化して、デバイスポートをオープンする
        /// </summary>
        /// <param name="BPS">ドライバにてもちいるボーレイト</param>
        /// <returns>D2XXドライバのFT_STATUSエラーコード / タイムアウトなし</returns>
        public FT_STATUS E90_FT_Open(int BPS) {
            FT_STATUS ftstatus;
            int nRetry;

            // Up to 5 attempts, 1 s apart, so a missing adapter takes about 4 s to report failure.
            for (nRetry = 1; nRetry <= 5; nRetry++) {

                ftstatus = FT_Open(1, ref lngHandle);
                if (ftstatus == FT_STATUS.FT_OK) break;

                Communications.Log.error("(Initialize) Tablet power on open failed " + ftstatus.ToString() + " / Count: " + nRetry.ToString(), "PC");

                if (nRetry == 5) {
                    return ftstatus;
                } else {
                    System.Threading.Thread.Sleep(1000);
                }
            }

            // Settings are applied only after a successful open; their return codes are not
            // checked.
            FT_ResetDevice(lngHandle);// Reset
            FT_SetBaudRate(lngHandle, BPS);// Baud Rate
            FT_SetTimeouts(lngHandle, 1000, 1000);// Set Timeouts
            FT_SetLatencyTimer(lngHandle, 4);//4-5 windows recommended
            // Resets the bit mode before selecting synchronous bit-bang, so the mode change starts
            // from a known state.
            FT_SetBitMode(lngHandle, 0x00, FT_BITMODE_RESET);

            // 0x01|0x02|0xF0 = 0xF3 sets outputs for the clock, data-out and the four chip-select
            // pins; bit 0x04 (P_DI) stays an input.
            int mask = PCLK | P_DO | PCS0 | PCS1 | PCS2 | PCS3;
            FT_SetBitMode(lngHandle, Convert.ToByte(mask), FT_BITMODE_SYNC_BITBANG);
            // Purging both buffers keeps stale bytes out of the synchronous read-back.
            FT_Purge(lngHandle, FT_PURGE_RX | FT_PURGE_TX);
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// MCU19 モジュールを制御
        /// </summary>
        /// <param name="OutData">送信データ</param>
        /// <param name="inData">受信データ</param>
        /// <returns>0:正常 / 1:送信データ長不正 / 2:送受信データ長不一致</returns>
        private int E90_Out_Data_MCP23S17(byte[] OutData, ref byte[] inData) {

            int allChipSelects = PCS0 | PCS1 | PCS2 | PCS3;
            int deviceSelected = PCS1 | PCS2 | PCS3;

            // Accepts 1 to 16 bytes, and the input buffer must be the same length. The return
            // codes here are not checked by the caller.
            if (OutData.Length < 1 || OutData.Length > 16) {
                return 1;
            } else if (OutData.Length != inData.Length) {
                return 2;
            }

            short i;
            short b;

            int intwk;

            // 2 header bytes, 16 per data byte (clock low and high per bit), and 1 trailer. For 3
            // bytes that is 3*16+3 = 51.
            byte[] OutWK = new byte[OutData.Length * 16 + 2 + 1];
            byte[] InWK = new byte[OutData.Length * 16 + 2 + 1];

            intwk = 0;

            // Before clocking starts, the chip selects go from all high (idle) to the device's
            // chip select asserted.
            OutWK[0] = (byte)(deviceSelected | allChipSelects | PCLK); //CS on(MCU19)
            OutWK[1] = (byte)(deviceSelected | PCLK); //CS on(MCU19)


            //set header
            for (i = 0; i <= OutData.Length - 1; i++) {

                // Bits go out MSB first. Each bit is written once with the clock low and once with
                // the clock high.
                for (b = 7; b >= 0; b--) {
                    //data set
                    byte wktxt;
                    if ((OutData[i] & Convert.ToByte(Math.Pow(2, b))) != 0) {
                        wktxt = (byte)(deviceSelected | P_DO);//do = 1
                    } else {
                        wktxt = Convert.ToByte(deviceSelected);//do = 0
                    }
                    OutWK[2 + i * 16 + (7 - b) * 2] = wktxt; //PCL down
                    OutWK[3 + i * 16 + (7 - b) * 2] = (byte)(wktxt | PCLK); //PCL up

                }

            }

            // The final byte raises all chip selects again, which ends the transaction.
            OutWK[OutData.Length * 16 + 2] = (byte)(deviceSelected | allChipSelects | PCLK); //CS off

            FT_Write(lngHandle, ref OutWK[0], OutWK.Length, ref intwk);
            // In sync bit-bang mode, each written byte returns one sampled byte, so InWK lines up
            // with OutWK.
            FT_Read(lngHandle, ref InWK[0], InWK.Length, ref intwk);
            for (i = 0; i <= OutData.Length - 1; i++) {
                intwk = 0;
                for (b = 7; b >= 0; b--) {
                    // Samples the input pin at the clock-high byte of each bit (offset +3),
                    // rebuilding bytes MSB first.
                    if ((InWK[i * 16 + (7 - b) * 2 + 3] & P_DI) != 0) {
                        intwk = intwk | (int)Math.Pow(2, b);
                    }
                }
                inData[i] = (byte)intwk;
            }

            return 0;
        }

        /// <summary>
        /// D2XXドライバを終了して、ポートのCloseを行う
        /// </summary>
        public void E90_FT_Close() {
            // Drops all outputs to input before the reset and close, so the pins are left
            // undriven.
            FT_SetBitMode(lngHandle, 0x00, FT_BITMODE_SYNC_BITBANG);
            FT_SetBitMode(lngHandle, 0x00, FT_BITMODE_RESET);
            FT_Close(lngHandle);
        }
    }
}
