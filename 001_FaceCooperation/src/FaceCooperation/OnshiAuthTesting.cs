/*
 * Simulates a card reader authentication service for tests: public fields hold the result codes
 * and card data to report, and another process can change them over a loopback TCP socket. start
 * runs run on a background thread that accepts one connection at a time, sends "hi" and reads
 * until the client closes. It then treats the first four bytes as a MessageType and the rest as
 * its payload. handle routes each message to a handler that overwrites fields, completes a pending
 * insertion wait or fires the one-shot eject callback. stop clears the running flag, stops the
 * listener to break the blocking accept, and joins the thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using FaceCooperation;
using Messaging_Enums;

namespace FaceCooperation
{
    public class OnshiAuthTesting
    {
        /// <summary>
        /// Static, so every instance shares it; onCardEject passes it to insertCallback.
        /// </summary>
        public static string g_readerName_ = "LocalTestingCardReader";

        /// <summary>
        /// Created by run; both run's finally block and stop stop it and set it to null.
        /// </summary>
        TcpListener server;
        System.Threading.Thread thread_ = null;

        /// <summary>
        /// run checks this only before each accept, so clearing it alone does not end a wait for a
        /// client; stop also stops the listener for that reason.
        /// </summary>
        bool running_ = false;

        /// <summary>
        /// Set only by the constructor; when false, run returns without opening a socket.
        /// </summary>
        bool openSocket_ = true;

        public string correctPin = "1111";

        /// <summary>
        /// Overwritten from the first four bytes of an OnshiSetMode payload.
        /// </summary>
        public uint mode = 0;

        /// <summary>
        /// Overwritten by each OnshiCardInserted message.
        /// </summary>
        public uint pinRetries = 0;

        // response values, settable by test
        public string insuranceId = "ABCDEF123";
        public string personsName = "山田　太郎 ";
        public byte[] portrait = new byte[0];
        public string dateOfExpiry = "";
        public bool hasSpecificDisease = false;
        public string pointTableCode = "1";
        public string verificationNumberB = "11111111111111";
        public bool refillNoSupportedDispFlg = false;
        public uint version = 0;
        public bool publicExpenseInfo = false;

        public uint remainNumberSP = 0;


        /// <summary>
        /// onSetResponse can set the codes from here through getAccuracyFileResponse by index (0 to
        /// 15, in declaration order); it never sets the codes declared after that.
        /// </summary>
        public OnshiError setupResponse = OnshiError.OK;
        public OnshiError initializeResponse = OnshiError.OK;
        public OnshiError finalizeResponse = OnshiError.OK;
        public OnshiError cardCheckResponse = OnshiError.OK;
        public OnshiError endCheckResponse = OnshiError.OK;
        public OnshiError checkCardEjectResponse = OnshiError.OK;
        public OnshiError noPinResponse = OnshiError.OK;
        public F5FRKJNHErrorCode portraitResponse = F5FRKJNHErrorCode.OK;
        public OnshiError nameResponse = OnshiError.OK;
        public OnshiError diseaseResponse = OnshiError.OK;
        public OnshiError pinCountResponse = OnshiError.OK;
        public OnshiError recordResponse = OnshiError.OK;
        public OnshiError firstRegConfirmResponse = OnshiError.OK;
        /// <summary>
        /// Has no initializer, so it holds the enum's zero value until index 13 sets it.
        /// </summary>
        public OnshiError pinResponseGood;
        public OnshiError pinResponseBad = OnshiError.E_PIN_WRONG_1;
        public OnshiError getAccuracyFileResponse = OnshiError.OK;

        //online

        public OnshiError getVersionInfoResponse = OnshiError.OK;
        public OnshiError GetCertificateExpiryResponse = OnshiError.OK;
        public OnshiError refillNoSupportedDispFlgResponse = OnshiError.OK;
        public OnshiError getPointTableCodeResponse = OnshiError.OK;
        public OnshiError getPublicExpenseInfoExistsResponse = OnshiError.OK;
        public OnshiError getVerificationNumberBResponse = OnshiError.OK;

        public OnshiError checkSPResponse = OnshiError.OK;
        public OnshiError endCheckSPResponse = OnshiError.OK;
        public OnshiError getRemainingPinInputsSPResponse = OnshiError.OK;
        public OnshiError pinAuthAsyncSPResponse = OnshiError.OK;
        public OnshiError bioAuthAsyncSPResponse = OnshiError.OK;


        public OnshiError getCardReaderListResponse = OnshiError.OK;
        public OnshiError detectCardSetResponse = OnshiError.OK;
        public OnshiError passcodeVerificationAsyncResponse = OnshiError.OK;

        /// <summary>
        /// One-shot: onCardEject calls it once and then clears it, so it must be assigned again
        /// before each eject.
        /// </summary>
        public Action<string> insertCallback = null;
        public TaskCompletionSource<bool> checkCardInserted = null;

        /// <summary>
        /// Keeps the payload array itself as the portrait; no copy is made.
        /// </summary>
        private void onSetupFace(byte[] data)
        {
            portrait = data;
        }

        private void onSetMode(byte[] data)
        {
            mode = BitConverter.ToUInt32(data, 0);
        }

        /// <summary>
        /// The payload holds two uints in host byte order, an index and then a value, so it needs
        /// at least eight bytes. For example, index 3 with value 5 sets cardCheckResponse to
        /// (OnshiError)5. Index 16 sets hasSpecificDisease, where any nonzero value means true, and
        /// any other index is ignored.
        /// </summary>
        private void onSetResponse(byte[] data)
        {
            uint index = BitConverter.ToUInt32(data, 0);
            uint value = BitConverter.ToUInt32(data, 4);

            switch (index)
            {
                case 0:
                    setupResponse = (OnshiError)value;
                    break;
                case 1:
                    initializeResponse = (OnshiError)value;
                    break;
                case 2:
                    finalizeResponse = (OnshiError)value;
                    break;
                case 3:
                    cardCheckResponse = (OnshiError)value;
                    break;
                case 4:
                    endCheckResponse = (OnshiError)value;
                    break;
                case 5:
                    checkCardEjectResponse = (OnshiError)value;
                    break;
                case 6:
                    noPinResponse = (OnshiError)value;
                    break;
                case 7:
                    portraitResponse = (F5FRKJNHErrorCode)value;
                    break;
                case 8:
                    nameResponse = (OnshiError)value;
                    break;
                case 9:
                    diseaseResponse = (OnshiError)value;
                    break;
                case 10:
                    pinCountResponse = (OnshiError)value;
                    break;
                case 11:
                    recordResponse = (OnshiError)value;
                    break;
                case 12:
                    firstRegConfirmResponse = (OnshiError)value;
                    break;
                case 13:
                    pinResponseGood = (OnshiError)value;
                    break;
                case 14:
                    pinResponseBad = (OnshiError)value;
                    break;
                case 15:
                    getAccuracyFileResponse = (OnshiError)value;
                    break;
                case 16:
                    hasSpecificDisease = value != 0; break;
            }
        }

        /// <summary>
        /// Takes the retry count from the first four bytes, then releases any code awaiting
        /// checkCardInserted.
        /// </summary>
        private void onCardInsert(byte[] data)
        {
            pinRetries = BitConverter.ToUInt32(data, 0);
            if (checkCardInserted != null)
            {
                // TrySetResult keeps a second insert on an already completed source from throwing.
                checkCardInserted.TrySetResult(true);
            }
        }

        /// <summary>
        /// Fires the callback only if one is set, then clears it either way so a repeated eject
        /// does nothing.
        /// </summary>
        private void onCardEject()
        {
            if (insertCallback != null)
            {
                insertCallback(g_readerName_);
            }
            insertCallback = null;
        }

        /// <summary>
        /// Message types not listed here are ignored, and the payload is passed on unchanged.
        /// </summary>
        private void handle(MessageType type, byte[] payload)
        {
            switch (type)
            {
                case MessageType.OnshiSetupFace:
                    onSetupFace(payload);
                    break;
                case MessageType.OnshiSetMode:
                    onSetMode(payload);
                    break;
                case MessageType.OnshiCardInserted:
                    onCardInsert(payload);
                    break;
                case MessageType.OnshiCardEject:
                    onCardEject();
                    break;
                case MessageType.OnshiResponse:
                    onSetResponse(payload);
                    break;
            }
        }

        public void run()
        {
            // With sockets disabled, the thread from start ends at once, and tests set the fields
            // directly.
            if (!openSocket_)
            {
                return;
            }
            try
            {
                Int32 port = 3339;
                IPAddress localAddr = IPAddress.Parse("127.0.0.1");

                server = new TcpListener(localAddr, port);

                server.Start();

                // Each pass serves one whole client connection; its message is acted on only after
                // the client closes its side.
                while (running_)
                {
                    // Blocks until a client connects. The server.Stop call in stop makes this
                    // throw a SocketException, and the catch below then ends run.
                    TcpClient client = server.AcceptTcpClient();

                    NetworkStream stream = client.GetStream();
                    CommsBuffer ibuffer = new CommsBuffer();

                    // The greeting goes out before any read, so a client can wait for it before
                    // sending.
                    Byte[] response = System.Text.Encoding.ASCII.GetBytes("hi");
                    stream.Write(response, 0, response.Length);

                    bool done = false;
                    while (!done)
                    {
                        // Loop to receive all the data sent by the client.
                        Byte[] bytes = new Byte[256];
                        int i = 0;
                        try
                        {
                            // A read error leaves i at 0, so it ends the connection like a normal
                            // close, and the bytes received so far are still processed.
                            i = stream.Read(bytes, 0, bytes.Length);
                        }
                        catch (Exception e)
                        {
                            Log.diag("OnshiTest - exception:" + e.ToString());
                        }

                        if (i == 0)
                        {
                            Log.diag("OnshiTest - done");
                            done = true;
                            break;
                        }
                        else
                        {
                            Log.diag("OnshiTest - chunk:" + i);
                            // Trims a partly filled chunk so that the buffer holds only received
                            // bytes and payload lengths stay exact.
                            if (i != bytes.Length)
                            {
                                var final = new Byte[i];
                                Array.Copy(bytes, final, i);
                                bytes = final;
                            }
                            ibuffer.push_back(bytes);
                        }
                    }

                    client.Close();

                    // process
                    Log.diag("OnshiTest - message size:" + ibuffer.size());
                    // A message shorter than four bytes has no type and is dropped.
                    if (ibuffer.size() >= 4)
                    {
                        // For example, 12 received bytes give a type from the first four and an
                        // eight-byte payload, enough for an OnshiResponse index and value.
                        uint messageType = (uint)BitConverter.ToInt32(ibuffer.pop(4), 0);

                        // After the pop, size gives the bytes that remain, and all of them become
                        // the payload.
                        uint length = ibuffer.size();
                        byte[] payload;
                        if (length > 0)
                        {
                            payload = ibuffer.pop(length);
                        }
                        else
                        {
                            payload = new byte[0];
                        }

                        handle((MessageType)messageType, payload);
                    }
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine("SocketException: {0}", e);
            }
            finally
            {
                // Runs on a normal exit and after a SocketException, so the listener is released
                // either way.
                if (server != null)
                {
                    server.Stop();
                }
                server = null;
            }
        }

        /// <summary>
        /// The flag decides whether run opens the listener at all.
        /// </summary>
        public OnshiAuthTesting(bool openSocket)
        {
            openSocket_ = openSocket;
        }

        /// <summary>
        /// The flag is set before the thread starts so that run's loop runs from the first check.
        /// </summary>
        public void start()
        {
            running_ = true;

            thread_ = new System.Threading.Thread(() => run());
            thread_.Name = "OnshiAuthTestEngine";
            thread_.Start();
        }

        /// <summary>
        /// The flag is cleared first, so that when the listener stops and Accept throws, run does
        /// not start another loop. Join then waits for run to return before the references are
        /// cleared.
        /// </summary>
        public void stop()
        {
            running_ = false;
            if (server != null)
            {
                server.Stop();
            }

            if (thread_ != null)
            {
                thread_.Join();
            }
            thread_ = null;
            server = null;
        }
    }
}
