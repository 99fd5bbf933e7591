/*
 * Keeps one TCP session with the remote switch. It binds a local endpoint, connects and sends a
 * sign-on message, then reads length-prefixed messages in a loop. Echo tests are answered
 * directly, and every other message gets a reply built by the iso8583 object. After sign-on a
 * background EchoSender thread resends the sign-on message every 30 seconds on the same stream.
 * Both threads write under a lock on _atmRequest, so messages never interleave on the wire. The
 * constructor blocks until the session ends: a clean close returns to Program's loop for a new
 * session, while an exception runs a restart script and exits the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ATM_Bridge
{
    class SocketUtility
    {
        public static bool OpenedDatabase = false;
        public static int OpenedDatabaseFailed = 0;
        /// <summary>
        /// Counts sign-on replies that came back empty; it wraps to 0 on reaching 20, so it stays
        /// within 0 to 19.
        /// </summary>
        public static int CoopBankPortClosed = 0;
        /// <summary>
        /// Counts lost connections from both threads; it wraps to 0 on reaching 10, so it stays
        /// within 0 to 9.
        /// </summary>
        public static int NetworkFailure = 0;
        /// <summary>
        /// Program sets this from settings before any instance is built. It is used both as the
        /// remote port and as the local port bound in ProcessAtmMessages.
        /// </summary>
        public static int PortNumber = 0;
        public static string IpAddressServerEp = string.Empty;
        public static string IpAddressLocalEp = string.Empty;
        public static string Company = string.Empty;
        /// <summary>
        /// Program sets this from the command line and reads it on every pass of its loop to pick
        /// this class or TestUtility.
        /// </summary>
        public static bool LiveSwitch = true;
        public static string IsCoopBank = "0";
        /// <summary>
        /// Incremented for every message read after sign-on, echo tests included. Being static, it
        /// keeps counting across reconnections.
        /// </summary>
        private static int _queryNo = 0;

        /// <summary>
        /// Created in Authenticate once sign-on succeeds; EchoSender takes and returns one slot per
        /// cycle.
        /// </summary>
        Semaphore _echoRequest;
        System.Net.Sockets.TcpClient _client;
        Thread _echoesOnly = null;

        /// <summary>
        /// Used as a monitor for lock statements, not through its semaphore count. Every stream
        /// write, from the reading loop or from EchoSender, takes this lock.
        /// </summary>
        Semaphore _atmRequest = new Semaphore(1, 1);
        /// <summary>
        /// One instance, shared by the reading thread and EchoSender.
        /// </summary>
        ISO8583 iso8583 = new ISO8583();

        public SocketUtility()
        {
            try
            {
                #region Thread

                // The session runs on its own thread, but Join waits for it, so the constructor
                // returns only when ProcessAtmMessages returns.
                System.Threading.Thread myThread = new System.Threading.Thread(new ThreadStart(ProcessAtmMessages));
                myThread.IsBackground = true;
                myThread.Priority = ThreadPriority.Normal;
                myThread.SetApartmentState(System.Threading.ApartmentState.MTA);
                myThread.Start();
                myThread.Join();

                #endregion
            }
            catch
            {
                // Reports and rethrows, so Program's loop logs the failure and builds a new
                // instance.
                Console.WriteLine("\n\nDatabase not found.\nVerify that the database is accessible from this computer.\nContact your system administrator for more help.");
                CommonFunctions.WriteLog(CommonFunctions.LogFileName, "\n\n" + DateTime.Now.ToString() + "\t\n\tDatabase not found.\n\tVerify that the database is accessible from this computer.\n\tContact your system administrator for more help.");
                throw;
            }
        }

        private void ProcessAtmMessages()
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            try
            {
                Byte[] sendBytes;
                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                string request = "";
                // IPAddress.Parse throws FormatException for an empty or malformed setting; the
                // catch below turns that into a process restart.
                IPEndPoint ipServerEp = new IPEndPoint(IPAddress.Parse(IpAddressServerEp), PortNumber);
                Console.WriteLine("setting up connection requirements to transmaster - {0} ...", IpAddressLocalEp);
                // The local bind reuses the remote port number rather than letting the system
                // choose one.
                IPEndPoint ipLocalEp = new IPEndPoint(IPAddress.Parse(IpAddressLocalEp), SocketUtility.PortNumber);
                _client = new TcpClient(ipLocalEp.AddressFamily);
                // ReuseAddress lets a later session bind the same local address and port while the
                // previous socket may still be lingering after close.
                _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _client.Client.Bind(ipLocalEp);
                if (!_client.Connected)
                {
                    _client.Connect(ipServerEp);
                }
                NetworkStream clientStream = _client.GetStream();

                #region authentication

                // If sign-on returns false without throwing, the read loop is skipped and the
                // method returns normally. This ends the session so Program builds a new one.
                if (Authenticate(clientStream))
                {
                    #region Read stream

                    int readBytes;
                    // One 4096-byte buffer is reused for every message; ReadMessage always fills
                    // it from offset 0.
                    byte[] bytes = new byte[4096];
                    Console.ForegroundColor = ConsoleColor.Blue;
                    while (true)
                    {
                        #region check If file exist
                        try
                        {
                            // Checked on every message because LogFileName changes each hour.
                            if (!File.Exists(CommonFunctions.LogFileName))
                            {
                                File.Create(CommonFunctions.LogFileName).Close();
                            }
                        }
                        catch (Exception x)
                        {
                            x.Data.Clear();
                        }
                        #endregion
                        readBytes = 0;
                        try
                        {
                            // Blocks until a whole message has arrived. Exceptions go to the outer
                            // catch, which restarts the process.
                            readBytes = ReadMessage(clientStream, bytes); //incoming request
                        }
                        catch
                        {
                            throw;
                        }
                        // A return of 0 means the peer closed the connection. The client is closed
                        // and returning ends the session cleanly, without the restart script.
                        if (readBytes == 0)
                        {
                            // The beep blocks for 2 seconds before the failure is logged.
                            Console.Beep(2000, 2000);
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("Not Connected To Transmaster");
                            CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tNot Connected To Transmaster\n");
                            
                            NetworkFailure += 1;
                            if (NetworkFailure >= 10)
                                NetworkFailure = 0;

                            _client.Close();
                            return;
                        }
                        else
                        {
                            // The string keeps the 4-digit length prefix, because decoding starts
                            // at offset 0.
                            request = asciiEncoding.GetString(bytes, 0, readBytes);
                            _queryNo = _queryNo + 1;
                            string resp = "";
                            // Echo tests are answered at once and bypass EncodeResponse and
                            // DecodeRequest.
                            if (iso8583.EchoRequest(request))
                            {
                                Console.WriteLine("Echo Test Detected: " + request);
                                sendBytes = asciiEncoding.GetBytes(iso8583.EchoReply(request));
                                lock (_atmRequest)
                                {
                                    clientStream.Write(sendBytes, 0, sendBytes.Length);
                                    clientStream.Flush();
                                }
                                continue;
                            }
                            else
                            {
                                if (request == "")
                                {
                                    Console.Beep(2000, 2000);
                                    Console.ForegroundColor = ConsoleColor.Red;
                                    Console.WriteLine("Not Connected To Transmaster ");
                                    CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tNot Connected To Transmaster\n" + IpAddressLocalEp);
                                    NetworkFailure += 1;
                                    if (NetworkFailure >= 10)
                                        NetworkFailure = 0;

                                    _client.Close();
                                    return;
                                }
                                // Every other message gets exactly one reply, written under the
                                // same lock EchoSender uses.
                                resp = iso8583.EncodeResponse(request);
                                sendBytes = asciiEncoding.GetBytes(resp);
                                lock (_atmRequest)
                                {
                                    clientStream.Write(sendBytes, 0, sendBytes.Length);
                                    clientStream.Flush();
                                }
                                // Runs only after the reply is flushed. An exception from it
                                // reaches the outer catch and restarts the process.
                                iso8583.DecodeRequest(resp, false);
                            }
                        }
                    }

                    #endregion

                }

                #endregion
            }
            catch (Exception exp)
            {
                // Every exception in the session ends here. The client is closed and the failure
                // logged, then the restart script is started and Environment.Exit ends the
                // process, echo thread included, so Program's loop does not retry in-process.
                Console.Beep(2000, 2000);
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("error occurred - {0} \n{1} \n{2}", exp.Source, exp.Message, exp.InnerException);
                if (_client != null)
                {
                    _client.Close();
                    _client = null;
                }
                Console.WriteLine("Not Connected To Transmaster :" + IpAddressLocalEp + " " + SocketUtility.PortNumber.ToString());
                CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tNot Connected To Transmaster\n");

                CommonFunctions.Logexception(exp);
                exp.Data.Clear();

                NetworkFailure += 1;
                if (NetworkFailure >= 10)
                    NetworkFailure = 0;

                Process.Start(@"C:\EVNENIA_ATM_SERVICES\ATMPROXY\ATM-restart.bat");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Sends the sign-on message to the switch, reads its reply and starts the echo sender.
        /// </summary>
        /// <param name="clientStream"></param>
        /// <returns></returns>
        private bool Authenticate(NetworkStream clientStream)
        {
            // f stays false unless every step up to starting the echo thread completes.
            bool f = false;
            try
            {
                Byte[] sendBytes;
                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                string request = "";

                // EchoSender later sends this same AuthenticationRequest text as its periodic
                // echo.
                string signonMessage = iso8583.AuthenticationRequest();
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Sent signon info to switch IP : " + IpAddressServerEp + " Port: " + SocketUtility.PortNumber.ToString() + " : " + signonMessage + "\n");
                CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tSent signon info to switch: IP: " + IpAddressServerEp + " Port: " + SocketUtility.PortNumber.ToString() + " : " + signonMessage + "\n");
                
                sendBytes = asciiEncoding.GetBytes(signonMessage);
                clientStream.Write(sendBytes, 0, sendBytes.Length);
                clientStream.Flush();

                Byte[] byteBuffer = new Byte[4096];
                int readBytes = 0;
                try
                {
                    // A read failure is reported here and rethrown. The outer catch of this method
                    // then reports again and rethrows to ProcessAtmMessages.
                    readBytes = ReadMessage(clientStream, byteBuffer);
                }
                catch
                {
                    Console.Beep(2000, 2000);
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Not Connected To Transmaster");

                    CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tConnection to transmaster failed\n");
                    throw;
                }

                // An empty read means the switch closed the port, so the client is closed and
                // false ends the session.
                if (readBytes == 0)
                {
                    Console.Beep(2000, 2000);
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Connection to Transmaster failed. The Port is Closed. Contact Co-op Bank.");

                    CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tConnection to Transmaster failed. The Port is Closed. Contact Co-op Bank.\n");
                    
                    CoopBankPortClosed += 1;
                    if (CoopBankPortClosed >= 20)
                        CoopBankPortClosed = 0;

                    _client.Close();
                    return false;
                }

                // The reply's text is only printed; reaching this point is what counts as signed
                // on.
                request = asciiEncoding.GetString(byteBuffer, 0, readBytes);
                Console.ForegroundColor = ConsoleColor.Blue;
                Console.WriteLine("Connected to Transmaster on IP: " + IpAddressServerEp + " Port: " + SocketUtility.PortNumber.ToString());
                CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tConnected to Transmaster.\n IP: " + IpAddressServerEp + " Port: " + SocketUtility.PortNumber.ToString() + "\n");
                Console.WriteLine("Read signon reply from switch. Source IP: " + IpAddressServerEp + " Port: " + SocketUtility.PortNumber.ToString());
                CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tRead signon reply from switch.\n  Source IP: " + IpAddressServerEp + " Port: " + SocketUtility.PortNumber.ToString() + "\n");
                Console.WriteLine(request);
                Console.WriteLine("Starting processing of incoming transactions Source IP: " + IpAddressServerEp + " Port: " + SocketUtility.PortNumber.ToString());
                CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tStarting processing of incoming transactions\n Source IP: " + IpAddressServerEp + " Port: " + SocketUtility.PortNumber.ToString() + "\n");

                // EchoSender is the only thread that waits on this semaphore, and it releases its
                // slot each cycle. The count therefore stays at 19999 or 20000 and WaitOne never
                // blocks.
                _echoRequest = new Semaphore(20000, 20000);
                // Started only after the sign-on reply is read, so no echo goes out before it.
                _echoesOnly = new Thread(new ThreadStart(EchoSender));
                _echoesOnly.IsBackground = true;
                _echoesOnly.Priority = ThreadPriority.Normal;
                _echoesOnly.SetApartmentState(ApartmentState.MTA);
                _echoesOnly.Start();

                //application is authenticated
                f = true;
            }
            catch
            {
                // Counted as a network failure, then rethrown so ProcessAtmMessages takes its
                // restart path.
                Console.Beep(2000, 2000);
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Not Connected To Transmaster");

                CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tNot Connected To Transmaster\n");

                NetworkFailure += 1;
                if (NetworkFailure >= 10)
                    NetworkFailure = 0;

                throw;
            }
            return f;
        }

        /// <summary>
        /// Reads one message: its 4-digit length prefix, then as many bytes as that gives; 0 when the switch closed the connection.
        /// </summary>
        private static int ReadMessage(NetworkStream clientStream, byte[] bytes)
        {
            // length starts at 4 so the prefix is read first. Each read asks for at most length -
            // readBytes, so readBytes lands exactly on 4 before passing it and the prefix is
            // parsed once. For example, prefix "0282" makes length 286, and reading continues
            // until 286 bytes, prefix included, are in the buffer.
            int readBytes = 0, length = 4;
            while (readBytes < length)
            {
                int n = clientStream.Read(bytes, readBytes, length - readBytes);
                // A 0-byte read means end of stream at any point in the message, and the partial
                // message is discarded.
                if (n == 0)
                    return 0;
                readBytes += n;
                if (readBytes == 4)
                    length = 4 + int.Parse(Encoding.ASCII.GetString(bytes, 0, 4));
            }
            return readBytes;
        }

        /// <summary>
        /// Loops for the life of the process. Each cycle writes the sign-on text under the shared
        /// lock, logs it, then sleeps.
        /// </summary>
        void EchoSender()
        {
            while (true)
            {
                try
                {
                    // Takes the stream of the client this session connected; if that client has
                    // been closed, GetStream throws and control moves to the catch.
                    NetworkStream clientStream = _client.GetStream();
                    ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                    while (true)
                    {
                        _echoRequest.WaitOne();

                        Byte[] sendBytes;
                        string signonMessage = iso8583.AuthenticationRequest();

                        sendBytes = asciiEncoding.GetBytes(signonMessage);
                        lock (_atmRequest)
                        {
                            clientStream.Write(sendBytes, 0, sendBytes.Length);
                            clientStream.Flush();
                        }

                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("Sent echo to switch\n" + signonMessage);
                        CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fffff") + "\tSent echo to switch\n");


                        _echoRequest.Release();
                        // 30 * 1000 ms gives one echo about every 30 seconds plus the time to
                        // write it.
                        Thread.Sleep(30 * 1000);
                    }
                }
                catch (Exception ex)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Not Connected To Transmaster");

                    CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tNot Connected To Transmaster\n");
                    // The 2-second pause comes before the exception is written to the debug log.
                    Thread.Sleep(2000);
                    CommonFunctions.Logexception(ex);
                    ex.Data.Clear();

                    _echoRequest.Close();
                    _echoesOnly.Abort();
                    _echoesOnly = null;

                    NetworkFailure += 1;
                    if (NetworkFailure >= 10)
                        NetworkFailure = 0;
                }
            }
        }

    }
}
