/*
 * Runs one PC/SC session that sends a single reader control command and reports the outcome as an
 * integer code. Reset calls the wrapper in a fixed order: establish context, list readers,
 * connect, disconnect and reconnect after pauses, transmit, then disconnect. Each failing step
 * sets its own code and jumps straight to the final disconnect, so the later steps are skipped.
 * The wrapper object created in the constructor carries the session state that these calls share.
 */
namespace PCSC_ABCM6_RfOff_Resetter
{
    public class clsResetter
    {
        /// <summary>
        /// Reset chains this wrapper's calls in order, so the same instance must carry the session
        /// from context setup through the final disconnect.
        /// </summary>
        clsWinSCard pcsc;


        public clsResetter()
        {
            pcsc = new clsWinSCard();
        }

        /// <summary>
        /// ■■■ RF Off 
        /// </summary>
        /// <returns></returns>
        public int Reset()
        {
                        
            // iNo picks the command: 0 is RF OFF, 1 is RF ON, 2 is POLL OFF and 3 is POLL ON.
            // Because it is fixed at 0 here, only RF OFF is sent.
            int iNo = 0;

            int ret;
            int rResult;
            byte[] rbuf = new byte[256];
            // Return code: 0 means success, 1 means a status word other than 0x9000, 2 a context
            // failure, 3 a reader listing failure, and 4 a connect or reconnect failure.
            int iErrCode;

            iErrCode = 0;

            ret = pcsc.SCardEstablishContext();
            if (ret != 0)
            {
                string wstr;
                wstr = "00 SCardEstablishContext Error   " + pcsc.mErrMessage;
                iErrCode = 2;
                goto returnEnd;
            }
            
            ret = pcsc.SCardListReaders();
            if (ret != 0)
            {
                string wstr;
                wstr = "01 SCardListReaders Error     " + pcsc.mErrMessage;
                iErrCode = 3;
                goto returnEnd;
            }

            {   // リーダー名表示
                string wstr;
                wstr = "01 PC/SC リーダー名    : " + pcsc.mReader;
            }

            ret = pcsc.SCardConnect();
            if (ret != 0)
            {
                string wstr;
                wstr = "02 ScardConnect Error   " + ret.ToString("X4");
                iErrCode = 4;
                goto returnEnd;
            }

            // とりあえずの処置  異常発生したら、デイスコネクトコネクトでやり直す
            {
                System.Threading.Thread.Sleep(200);
                // A failed disconnect here is only recorded, and the reconnect is still tried.
                // Only a failure of that reconnect aborts with code 4.
                ret = pcsc.SCardDisconnect();
                if (ret != 0)
                {
                    string wstr;
                    wstr = "03 SCardDisconnect Error   " + ret.ToString("X4");
                }

                System.Threading.Thread.Sleep(200);
                ret = pcsc.SCardConnect();
                if (ret != 0)
                {
                    string wstr;
                    wstr = "04 ScardConnect Error   " + ret.ToString("X4");
                    iErrCode = 4;
                    goto returnEnd;
                }
            }

            if (iNo == 0)
            {
                // RF OFF
                byte[] sbuf1 = { 0xFE, 0x11, 0xFE, 0xFE, 0x00 };

                rResult = pcsc.SCardTransmit4(sbuf1, ref rbuf);
                // 0x9000 is the ISO 7816 success status word, and any other returned value yields
                // code 1.
                if (rResult == 0x9000)
                {
                    iErrCode = 0;
                }
                else
                {
                    iErrCode = 1;
                }
                {   // 結果表示

                    string wstr;
                    wstr = "RF   OFF    RSW = " + rResult.ToString("X4");
                }
            }
            else if (iNo == 1)
            {
                // RF ON
                byte[] sbuf1 = { 0xFE, 0x10, 0xFE, 0xFE, 0x00 };

                rResult = pcsc.SCardTransmit4(sbuf1, ref rbuf);
                if (rResult == 0x9000)
                {
                    iErrCode = 0;
                }
                else
                {
                    iErrCode = 1;
                }
                {   // 結果表示

                    string wstr;
                    wstr = "RF   ON     RSW = " + rResult.ToString("X4");
                }
            }

            else if (iNo == 2)
            {
                // POLL OFF
                byte[] sbuf1 = { 0xFE, 0x81, 0xFE, 0xFE, 0x01 ,0xFF };

                rResult = pcsc.SCardTransmit4(sbuf1, ref rbuf);
                if (rResult == 0x9000)
                {
                    iErrCode = 0;
                }
                else
                {
                    iErrCode = 1;
                }
                {   // 結果表示

                    string wstr;
                    wstr = "POLL OFF    RSW = " + rResult.ToString("X4");
                }
            }

            else if (iNo == 3)
            {
                // POLL ON
                byte[] sbuf1 = { 0xFE, 0x81, 0xFE, 0xFE, 0x01, 0x00 };

                rResult = pcsc.SCardTransmit4(sbuf1, ref rbuf);
                if (rResult == 0x9000)
                {
                    iErrCode = 0;
                }
                else
                {
                    iErrCode = 1;
                }
                {   // 結果表示

                    string wstr;
                    wstr = "POLL ON     RSW = " + rResult.ToString("X4");
                }
            }

        // Every path, success or failure, ends here. The disconnect runs even when an earlier step
        // failed, and its own failure does not change the returned code.
        returnEnd:
            ret = pcsc.SCardDisconnect();
            if (ret != 0)
            {
                string wstr;
                wstr = "11 SCardDisconnect Error   " + ret.ToString("X4");
            }

            return iErrCode;
        }
    }
}
