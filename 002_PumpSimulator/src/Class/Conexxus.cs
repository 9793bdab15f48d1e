using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Threading;
using System.Xml;
using AlteRel;

namespace PumpSimulator.Class
{
    /// <summary>
    /// One instance serves one DispenserWindow. Its fields hold both the connection and the
    /// simulated device state, and they are shared by the startup, receive and heartbeat threads
    /// and by any caller of the public methods. Only reads and writes on stream are guarded,
    /// through IOLock; the state fields themselves are not locked.
    /// </summary>
    public class Conexxus
    {
        /// <summary>
        /// Brands that have canned card data. Only Visa is defined, with value 1. Any other value,
        /// including an uninitialized 0, reaches the trailing return in the Get...ByBrand and
        /// Get...Result methods.
        /// </summary>
        public enum CardBrands : int
        {
            Visa = 1
        };

        /// <summary>
        /// Size of the scratch buffer for each stream read. A frame longer than this arrives over
        /// several reads, and ReceiveMessage joins them before decoding.
        /// </summary>
        const int RECV_LEN = 4096;

        /// <summary>
        /// Set by Enable and cleared by Disable. StartupThread stops retrying once it is false, and
        /// ReceiveThreadFunc reconnects after a drop only while it is true.
        /// </summary>
        Boolean isEnabled = false;
        /// <summary>
        /// Window that shows prompts. DoDisplay hands prompt text to its SetReaderDisplayPrompt.
        /// </summary>
        DispenserWindow Parent;
        /// <summary>
        /// Value written into the TerminalId attribute of every response and event built in this
        /// class.
        /// </summary>
        public int TerminalID = 1;

        /// <summary>
        /// Decoded messages waiting to be answered. ReceiveMessage fills it after splitting a
        /// buffer and drains it at the end of the same call, so only the receive thread touches it.
        /// </summary>
        Queue<String> messagequeue = new Queue<string>();

        /// <summary>
        /// Bytes of a frame whose rest has not arrived yet. They go in front of the next read.
        /// </summary>
        byte[] recvPending = new byte[0];

        /// <summary>
        /// Built by TryToConnect and closed and cleared by Disable. A failed attempt can leave
        /// objects here that the next attempt replaces.
        /// </summary>
        TcpClient tcpClient;
        SslStream sslStream;
        /// <summary>
        /// The stream that every read and write goes through. It points at the same SslStream once
        /// the handshake succeeds and is null otherwise. With a null stream, reads return early and
        /// writes do nothing.
        /// </summary>
        Stream stream;
        /// <summary>
        /// True from the end of StartupThread until the host closes the connection or Disable runs.
        /// The receive and heartbeat loops test it on each pass.
        /// </summary>
        Boolean IsConnected = false;
        /// <summary>
        /// Host address. Together with port it is the only endpoint TryToConnect ever uses.
        /// </summary>
        String IPAddress = "127.0.0.1";
        /// <summary>
        /// Semaphore with an initial and maximum count of 1 that serializes every read and write on
        /// stream. It does not track an owner, so code that already holds it must not call
        /// SendMessage, or the thread blocks on itself.
        /// </summary>
        Semaphore IOLock;
        int port = 9700;

#pragma warning disable CA1416
        /// <summary>
        /// Client certificate from the last successful load in TryToConnect. It is static, so all
        /// instances share it, and each connection attempt that finds the file overwrites it.
        /// </summary>
        static X509Certificate clientCertificate = null;
#pragma warning restore CA1416
        /// <summary>
        /// Started only after a connection succeeds. It sends a heartbeat every 10 seconds until
        /// IsConnected goes false.
        /// </summary>
        Thread HearbeatThread;
        /// <summary>
        /// Runs ReceiveThreadFunc, the only caller of ReceiveMessage and so the only reader of
        /// stream.
        /// </summary>
        Thread ReceiveThread;
        /// <summary>
        /// Number of prompt slots. Prompt ids run from 1 to this value and map to DisplayPrompts[id
        /// - 1]; for example, id 256 uses slot 255.
        /// </summary>
        const int MAX_DISPLAY_PROMPTS = 256;

        /// <summary>
        /// Only stores the window and creates the lock. Nothing connects until Enable is called.
        /// </summary>
        public Conexxus(DispenserWindow parent)
        {
            Parent = parent;
            IOLock = new Semaphore(1, 1);
        }

        /// <summary>
        /// Reports only the flag. True does not mean a connection is up; IsConnected tracks that
        /// separately.
        /// </summary>
        public Boolean IsEnabled()
        {
            return isEnabled;
        }

        /// <summary>
        /// Resets the device state before the startup thread starts, so every new connection begins
        /// with closed readers, Unknown states, fresh prompt slots and no pending bytes.
        /// </summary>
        public void Enable()
        {
            isEnabled = true;
            InitializeVariables();
            // A new background thread per call. Its connection retries block that thread rather
            // than the caller, and it does not keep the process alive.
            Thread startupThread = new Thread(new ThreadStart(StartupThread));
            startupThread.IsBackground = true;
            startupThread.Start();
        }

        /// <summary>
        /// Simulated reader open flags, reported by the GetOpenedCommand cases. The values here are
        /// set again by InitializeVariables on every Enable.
        /// </summary>
        Boolean IsMagstripeOpened = false;
        Boolean IsChipCardReaderOpened = false;
        /// <summary>
        /// Set from the AllowMagStripeFallback attribute of OpenChipCardReaderCommand. When true,
        /// CompleteTransaction also sends mag stripe track data and then clears it.
        /// </summary>
        Boolean AllowMagstripeFallback = false;
        /// <summary>
        /// Taken from the Timeout attribute of OpenChipCardReaderCommand. A non-numeric value
        /// becomes 0 through StringToInt.
        /// </summary>
        Int32 ChipCardTimeoutSec = 100;
        String MagstripeStatus = "Ok";
        String PrinterStatus = "Ok";
        String PrinterPaperStatus = "Ok";
        String KeypadStatus = "Ok";
        /// <summary>
        /// Reported by the chip reader GetStatusCommand. It stays Unknown until OpenChipCardReader
        /// sets Ok or ChangeChipCardStatus stores another value.
        /// </summary>
        String ChipCardReaderStatus = "Unknown";
        /// <summary>
        /// These states start at Unknown, which none of the Change methods ever set. So the first
        /// change to any real state always emits an event.
        /// </summary>
        private string TerminalState = "Unknown";
        private string CardPosition = "Unknown";
        private String EMVModuleState = "Unknown";
        /// <summary>
        /// Selects the canned application selection, transaction result and track data.
        /// TriggerEMVSwipe sets it.
        /// </summary>
        private CardBrands CurrentTransactionBrand = CardBrands.Visa;
        /// <summary>
        /// Prompt text by slot. SetDisplayPrompt and DeleteAllPromptsCommand write it; the prompt
        /// commands and DoDisplay read it.
        /// </summary>
        String[] DisplayPrompts = new String[MAX_DISPLAY_PROMPTS];

        /// <summary>
        /// Puts every device field back to its starting value. recvPending is cleared too, so bytes
        /// left over from a dropped connection are not placed in front of the first frame of the
        /// next one.
        /// </summary>
        private void InitializeVariables()
        {
            IsMagstripeOpened = false;
            IsChipCardReaderOpened = false;
            AllowMagstripeFallback = false;
            ChipCardTimeoutSec = 100;
            MagstripeStatus = "Ok";
            PrinterStatus = "Ok";
            PrinterPaperStatus = "Ok";
            KeypadStatus = "Ok";
            ChipCardReaderStatus = "Unknown";
            // A fresh array holds nulls until StartupThread fills it with empty strings. DoDisplay
            // treats null and empty the same way.
            DisplayPrompts = new String[MAX_DISPLAY_PROMPTS];
            TerminalState = "Unknown";
            CardPosition = "Unknown";
            EMVModuleState = "Unknown";
            CurrentTransactionBrand = CardBrands.Visa;
            recvPending = new byte[0];
        }

        /// <summary>
        /// isEnabled is cleared first. That stops StartupThread's retry loop and tells
        /// ReceiveThreadFunc not to reconnect once its loop ends. Clearing IsConnected then lets
        /// the receive and heartbeat loops finish on their next check.
        /// </summary>
        public void Disable()
        {
            isEnabled = false;
            try
            {
                // After a successful connection, stream and sslStream are the same object. Each
                // close sits in its own try, so an exception from one object does not stop the
                // others from being closed.
                stream?.Close();
                stream?.Dispose();
            }
            catch { }
            try
            {
                sslStream?.Close();
                sslStream?.Dispose();
            }
            catch { }
            try
            {
                tcpClient?.Close();
                tcpClient?.Dispose();
            }
            catch { }
            // The fields are cleared so that SendMessage and ReceiveMessage find a null stream and
            // do nothing until a new connection sets them again.
            IsConnected = false;
            stream = null;
            sslStream = null;
            tcpClient = null;
        }

        /// <summary>
        /// Blocks until IOLock is free. Every call must be paired with exactly one UnlockIO on
        /// every path, exceptions included, or all later sends and reads hang.
        /// </summary>
        void LockIO()
        {
            IOLock.WaitOne();
        }

        void UnlockIO()
        {
            // Releasing without a matching LockIO would push the count past its maximum of 1 and
            // throw SemaphoreFullException.
            IOLock.Release();
        }

        /// <summary>
        /// Runs once per Enable. It fills the prompt slots, retries TryToConnect every 500 ms while
        /// enabled, and starts the receive and heartbeat threads only after a success. If Disable
        /// runs during the retries, it returns without starting them.
        /// </summary>
        void StartupThread()
        {
            // Initialize Display Prompts
            for (int i = 0; i < MAX_DISPLAY_PROMPTS; i++)
                DisplayPrompts[i] = "";

            // isEnabled is tested first, so no further attempt is made once Disable has cleared
            // it. A success ends the loop with stream set.
            while (isEnabled && !TryToConnect())
                Thread.Sleep(500);

            if (!isEnabled)
                return;

            // IsConnected must be true before the threads start, because both of their loops exit
            // at once when it is false.
            IsConnected = true;
            ReceiveThread = new Thread(new ThreadStart(ReceiveThreadFunc));
            ReceiveThread.IsBackground = true;
            ReceiveThread.Start();
            HearbeatThread = new Thread(new ThreadStart(HeartBeatThreadFunc));
            HearbeatThread.IsBackground = true;
            HearbeatThread.Start();
        }

        /// <summary>
        /// Builds the TCP connection, then TLS on top of it, and reports success only if every
        /// step, including the handshake, completes. Any exception returns false, and StartupThread
        /// tries again after 500 ms. The client certificate is offered only when the PKCS#12 file
        /// exists; otherwise an empty collection goes into the handshake.
        /// </summary>
        Boolean TryToConnect()
        {
            try
            {
                tcpClient = new TcpClient(IPAddress, port);
                // Turns off Nagle's algorithm, so small frames such as heartbeats and short
                // replies go out at once instead of waiting to be combined.
                tcpClient.NoDelay = true;
                NetworkStream tcpStream = tcpClient.GetStream();
                // Reads give up after 500 ms. ReceiveMessage holds IOLock for the whole of each
                // read, so this timeout bounds how long SendMessage and the heartbeat wait for the
                // lock.
                tcpStream.ReadTimeout = 500;
                // The false argument means closing the SslStream also closes the NetworkStream
                // beneath it. App_CertificateValidation judges the server's certificate.
                sslStream = new SslStream(
                    tcpStream,
                    false,
                    new RemoteCertificateValidationCallback(App_CertificateValidation));
#pragma warning disable CA1416
                X509CertificateCollection certificates = new X509CertificateCollection();
                // The same file that App_CertificateValidation later compares the server
                // certificate against.
                String certificatePath = GetFd2ConexxusCertificatePath();
                if (File.Exists(certificatePath))
                {
                    // Loaded with the password from ResolveCertificatePassword. A wrong password
                    // or an unreadable file throws, and the whole attempt returns false.
                    clientCertificate = X509CertificateLoader.LoadPkcs12FromFile(
                        certificatePath,
                        ResolveCertificatePassword(),
                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    certificates.Add(clientCertificate);
                }
                // The name localhost is checked against the server certificate. A mismatch shows
                // up as a policy error, which App_CertificateValidation may still accept through
                // the thumbprint match. Only TLS 1.2 and 1.3 are offered, and revocation is not
                // checked.
                sslStream.AuthenticateAsClient("localhost", certificates, SslProtocols.Tls12 | SslProtocols.Tls13, false);
#pragma warning restore CA1416
                // The same 500 ms timeout is set through the SslStream, which is the object that
                // all reads go through.
                sslStream.ReadTimeout = 500;
                // Assigned last, so stream is set only when the handshake has succeeded.
                stream = sslStream;
            }
            catch (Exception) { return false; }

            return true;
        }

        /// <summary>
        /// Tries three sources in order: a non-empty environment variable, then the trimmed
        /// contents of certificate.pwd in the reader directory, then a fixed literal. A read error
        /// on the file falls through to the literal. Trim removes surrounding white space, such as
        /// a trailing newline left by an editor.
        /// </summary>
        private static string ResolveCertificatePassword()
        {
            string certificatePassword = Environment.GetEnvironmentVariable("FD2_CONEXXUS_CERT_PASSWORD");
            if (!string.IsNullOrEmpty(certificatePassword))
                return certificatePassword;

            string certificatePasswordPath = GetFd2ConexxusCertificatePasswordPath();
            if (File.Exists(certificatePasswordPath))
            {
                try
                {
                    return File.ReadAllText(certificatePasswordPath).Trim();
                }
                catch { }
            }

            return "<certificate-password>";
        }

        /// <summary>
        /// certificate.p12 in the reader directory. It serves both as the client certificate in
        /// TryToConnect and as the expected server certificate in App_CertificateValidation.
        /// </summary>
        private static string GetFd2ConexxusCertificatePath()
        {
            return Path.Combine(
                GetFd2ReaderDirectory(),
                "certificate.p12");
        }

        private static string GetFd2ConexxusCertificatePasswordPath()
        {
            return Path.Combine(
                GetFd2ReaderDirectory(),
                "certificate.pwd");
        }

        /// <summary>
        /// Both certificate files live in a READER subfolder of Utils.PIE_DATA_DIRECTORY_NAME.
        /// Path.Combine inserts the separator for the platform.
        /// </summary>
        private static string GetFd2ReaderDirectory()
        {
            return Path.Combine(Utils.PIE_DATA_DIRECTORY_NAME, "READER");
        }

        /// <summary>
        /// Accepts a server certificate that passes the normal chain and name checks. Otherwise it
        /// accepts it only when its thumbprint equals that of the local certificate.p12. A missing
        /// file, a load failure, or a null presented certificate (GetRawCertData then throws) all
        /// end in false, which fails the handshake.
        /// </summary>
        bool App_CertificateValidation(object sender,
            X509Certificate? certificate,
            X509Chain? chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // No policy errors means chain and host name already checked out, so no thumbprint
            // comparison is made.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

#pragma warning disable CA1416
            // Same path and password as the client certificate load in TryToConnect.
            string certificatePath = GetFd2ConexxusCertificatePath();
            if (File.Exists(certificatePath))
            {
                try
                {
                    using var expectedCertificate = X509CertificateLoader.LoadPkcs12FromFile(
                        certificatePath,
                        ResolveCertificatePassword(),
                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    // Rebuilt from the raw bytes because the base X509Certificate type has no
                    // Thumbprint property; the loaded certificate does.
                    using var presentedCertificate = X509CertificateLoader.LoadCertificate(
                        certificate.GetRawCertData());
                    // Thumbprints are hex strings, so an ordinal comparison that ignores case
                    // matches them whether they are written in upper or lower case.
                    return string.Equals(
                        expectedCertificate.Thumbprint,
                        presentedCertificate.Thumbprint,
                        StringComparison.OrdinalIgnoreCase);
                }
                catch { }
            }
#pragma warning restore CA1416

            return false;
        }

        /// <summary>
        /// Sends first and then waits 10 seconds, so the first heartbeat goes out as soon as the
        /// connection is up. A drop is noticed only after the sleep, so one more send may hit a
        /// null stream, which SendMessage ignores.
        /// </summary>
        void HeartBeatThreadFunc()
        {
            while (IsConnected)
            {
                SendHeartBeat();
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Fixed heartbeat event. ProcessMessage answers a heartbeat from the host with IGNORE, so
        /// heartbeats are never echoed back.
        /// </summary>
        void SendHeartBeat()
        {
            String msg = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><TerminalMessage>    <TerminalEvent>" +
                "        <Heartbeat/>    </TerminalEvent></TerminalMessage>";

            SendMessage(msg);
        }

        /// <summary>
        /// Frames msg and writes it while holding IOLock. A null stream writes nothing, and any
        /// exception, including a failed write, is discarded, so callers get no sign that a message
        /// did not go out. UnlockIO runs after the catch, so the lock is released on both paths.
        /// </summary>
        void SendMessage(String msg)
        {
            LockIO();
            try
            {
                // Framing example: "Hi" becomes the header 00 00 00 02 followed by 48 69, six
                // bytes in all.
                byte[] buildmsg = buildMessage(msg);
                String inputMessage = ByteArrayToHexString(buildmsg);
                int length = Convert.ToInt32(inputMessage.Substring(0, 8), 16);
                stream?.Write(buildmsg, 0, buildmsg.Length);
            }
            catch (Exception) { }
            UnlockIO();
        }

        /// <summary>
        /// Builds the frame through hex text. The header is message.Length written as 8 hex digits
        /// (4 bytes, most significant first), and each character is written as its code in hex. Any
        /// exception gives an empty array, and SendMessage then writes nothing.
        /// </summary>
        byte[] buildMessage(String message)
        {
            byte[] returnBytes;
            String hexMessage;

            try
            {
                // X8 with the invariant culture gives exactly eight uppercase digits for any
                // non-negative length; for example, 300 becomes 0000012C.
                String integerLenghtHex = message.Length.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
                hexMessage = CharStringToHexString(message);
                hexMessage = integerLenghtHex + hexMessage;
                returnBytes = ConvertHexStringToByteArray(hexMessage);
            }
            catch (Exception)
            {
                returnBytes = new byte[0];
            }

            return returnBytes;
        }

        /// <summary>
        /// When the host closes the connection while the reader is still enabled, the old
        /// connection is released and the startup loop connects again.
        /// </summary>
        void ReceiveThreadFunc()
        {
            // Each pass handles at most one read-and-process cycle. A read timeout just returns,
            // and the loop reads again.
            while (IsConnected)
                ReceiveMessage();

            if (isEnabled)
            {
                // Disable then Enable restarts everything: state reset, a new startup thread, and
                // new receive and heartbeat threads once connected. This thread then ends, so only
                // the new receive thread reads.
                Disable();
                Enable();
            }
        }

        /// <summary>
        /// Reads one chunk, keeps reading until the first frame in the buffer is complete, splits
        /// the buffer into messages, and then answers each queued message. Errors in the reading
        /// part are swallowed, so the processing loop at the end still runs. IOLock is held only
        /// around each Read and is released before processing, because replies go out through
        /// SendMessage, which takes the same lock.
        /// </summary>
        void ReceiveMessage()
        {
            try
            {
                int rxlen = 0;
                int recvSoFar = 0;
                byte[] b = new byte[RECV_LEN];
                byte[] recv = null;

                LockIO();
                try
                {
                    // Disable may have cleared stream. The lock is released before this early
                    // return.
                    if (stream == null)
                    {
                        UnlockIO();
                        return;
                    }
                    // When the 500 ms timeout expires with no data, this throws an IOException.
                    // The outer catch absorbs it, and recvPending keeps any partial frame for the
                    // next pass.
                    rxlen = stream.Read(b, 0, RECV_LEN);
                }
                catch (Exception)
                {
                    UnlockIO();
                    // Rethrown after the unlock, so the outer catch sees the error without the
                    // lock being left held.
                    throw;
                }
                UnlockIO();

                // A read of 0 bytes means the host closed the connection.
                if (rxlen == 0)
                {
                    // Ends the ReceiveThreadFunc loop, which then restarts the link if still
                    // enabled. The heartbeat loop stops after its current sleep.
                    IsConnected = false;
                    return;
                }

                // The bytes kept from the last read go first. At least the 4-byte length header
                // plus some payload must be present before the header is decoded; until then the
                // bytes are kept for the next read.
                recvSoFar = recvPending.Length + rxlen;
                recv = new byte[recvSoFar];
                Array.Copy(recvPending, recv, recvPending.Length);
                Array.Copy(b, 0, recv, recvPending.Length, rxlen);
                // Stored before the header check, so an early return or a timeout further down
                // keeps every byte received so far.
                recvPending = recv;
                // With six or more bytes the header is decoded. For example, 3 bytes from a first
                // read just wait in recvPending.
                if (recvSoFar > 5)
                {
                    // The first 8 hex digits are the first 4 bytes read big-endian; for example,
                    // 00 00 01 2C gives 300.
                    int ExpectedLength = Convert.ToInt32(ByteArrayToHexString(recv).Substring(0, 8), 16);
                    // Keeps reading until the payload bytes received (total minus the 4-byte
                    // header) reach the declared length. Example: the header says 100 and the
                    // first read returned 60 bytes, so 56 payload bytes are in hand and another
                    // read follows. A single read may also hold more than one frame;
                    // EnqueueReceivedData splits those and keeps the start of a last, unfinished one.
                    while (ExpectedLength > (recvSoFar - 4))
                    {
                        // recvtmp holds the bytes so far, so the larger array can be built with
                        // them in front of the new chunk.
                        byte[] recvtmp = recv;
                        LockIO();
                        try
                        {
                            if (stream == null)
                            {
                                UnlockIO();
                                return;
                            }
                            rxlen = stream.Read(b, 0, RECV_LEN);
                        }
                        catch (Exception)
                        {
                            UnlockIO();
                            throw;
                        }
                        UnlockIO();
                        // A close in the middle of a frame ends the call here. Its bytes stay in
                        // recvPending until the next Enable clears them.
                        if (rxlen == 0)
                        {
                            IsConnected = false;
                            return;
                        }
                        // Continuing the example: with a header of 100 and 60 bytes in hand, a
                        // read of 44 makes recvSoFar 104. That is 100 payload bytes, so the loop
                        // ends.
                        recvSoFar += rxlen;
                        recv = new byte[recvSoFar];
                        Array.Copy(recvtmp, recv, recvtmp.Length);
                        int tmp1 = 0;
                        for (int i = recvtmp.Length; i < recvSoFar; i++)
                            recv[i] = b[tmp1++];
                        // Kept, should the next read time out before the frame is whole.
                        recvPending = recv;
                    }
                    // The loop waits only for the first frame to complete. Any further frames that
                    // are already whole are decoded too, and a trailing partial one goes back into
                    // recvPending.
                    Queue<String> returnedqueue = EnqueueReceivedData(recv);
                    while (returnedqueue.Count > 0)
                    {
                        messagequeue.Enqueue(returnedqueue.Dequeue());
                    }
                }
            }
            catch (IOException iox)
            {
                // Timeouts and closed-stream errors end up here. The message is only copied to a
                // local, so nothing is reported and the next pass reads again.
                string iocheck = iox.Message;
            }
            catch (Exception ex)
            {
                string exfinal = ex.Message;
            }

            // Runs on this thread after IOLock has been released. Events that commands send
            // themselves go out during ProcessMessage, before the reply it returns. An empty or
            // IGNORE result sends nothing.
            while (messagequeue.Count > 0)
            {
                // Messages are answered in the order their frames arrived.
                String IncomingMessage = StripLeadingBom(messagequeue.Dequeue());
                String OutgoingMessage = ProcessMessage(IncomingMessage);

                if (OutgoingMessage != null && OutgoingMessage.Length > 0 && OutgoingMessage != "IGNORE")
                {
                    SendMessage(OutgoingMessage);
                }
            }
        }

        /// <summary>
        /// Splits a buffer that may hold several frames back to back into decoded strings. Each
        /// frame is 8 hex digits of length plus length*2 hex digits of payload. Example:
        /// "00000002414200000001" + "43" yields "AB" and then "C". A truncated last frame is kept
        /// in recvPending for the next read; frames already decoded are returned.
        /// </summary>
        Queue<String> EnqueueReceivedData(byte[] message)
        {
            Queue<String> outputqueue = new Queue<string>();
            // Cleared first because the caller already put the old pending bytes at the front of
            // message; keeping them would place them twice. If decoding throws, it stays empty.
            recvPending = new byte[0];
            try
            {
                String recvmsg = ByteArrayToHexString(message);
                // A remainder of 8 hex digits or fewer cannot hold a header and payload, so it is
                // kept as pending.
                while (recvmsg.Length > 8)
                {
                    int currentpos = 8;
                    int length = Convert.ToInt32(recvmsg.Substring(0, 8), 16);
                    // Stops at a frame whose payload has not fully arrived. Its header and partial
                    // payload remain in recvmsg and become recvPending.
                    if (recvmsg.Length < currentpos + (length * 2))
                        break;
                    String currentSQ = recvmsg.Substring(8, 6);
                    String payload = recvmsg.Substring(currentpos, (length * 2));
                    currentpos = currentpos + (length * 2);
                    recvmsg = recvmsg.Substring(currentpos);
                    String finalmsg = HexStringToCharString(payload);
                    outputqueue.Enqueue(finalmsg);
                }
                // Whatever follows the last whole frame, possibly nothing, is carried over to the
                // next read.
                recvPending = ConvertHexStringToByteArray(recvmsg);
            }
            catch (Exception) { }

            return outputqueue;
        }

        /// <summary>
        /// Null and empty both give an empty string. Otherwise a single U+FEFF at the start is
        /// removed, and the rest is returned unchanged.
        /// </summary>
        private static string StripLeadingBom(string message)
        {
            if (string.IsNullOrEmpty(message))
                return string.Empty;

            return message[0] == '\uFEFF'
                ? message.Substring(1)
                : message;
        }

        /// <summary>
        /// Turns one incoming XML terminal message into the response text to send back. It returns
        /// "IGNORE" for a heartbeat, for unparsable XML, for a missing TerminalMessage root, and
        /// for unknown commands. Any exception, including a SequenceNumber outside the Int32 range,
        /// is swallowed. In that case whatever response was built so far is returned.
        /// </summary>
        String ProcessMessage(String xmlmessage)
        {
            // IGNORE is both the starting value and the result for anything that no case handles.
            // ReceiveMessage sends nothing for it.
            String returnstring = "IGNORE";
            // Sequence number echoed in every response built below. It stays 0 when the command
            // carries none.
            int rxsq = 0;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlmessage);

                // The indexer matches the child element by its name. The host's default namespace
                // adds no prefix, so "TerminalMessage" still matches.
                var rootNodes = xmlDoc["TerminalMessage"].ChildNodes;

                // Only TerminalEvent and TerminalCommand children are handled. Any other child
                // name moves on to the next child.
                foreach (XmlNode a in rootNodes)
                {
                    switch (a.Name)
                    {
                        case "TerminalEvent":
                            var eventNodes = a.ChildNodes;
                            foreach (XmlNode b in eventNodes)
                            {
                                switch (b.Name)
                                {
                                    case "Heartbeat":
                                        // Returns at once, so later siblings are not examined. The
                                        // value is IGNORE unless an earlier TerminalCommand child
                                        // has already built a response.
                                        return returnstring;
                                }
                            }
                            break;
                        case "TerminalCommand":
                            var commandNodes = a.ChildNodes;
                            // Each command child may overwrite returnstring, so when several are
                            // present, only the last response built is returned.
                            foreach (XmlNode b in commandNodes)
                            {
                                // Searched only while rxsq is still 0. The value comes from the
                                // command element's own attribute, or else from its first child
                                // that has one; for example, <DisplayCommand><GetStatusCommand
                                // SequenceNumber="7"/></DisplayCommand> gives 7. A non-numeric
                                // value throws and ends processing in the catch.
                                if (rxsq == 0)
                                {
                                    if (b.Attributes["SequenceNumber"] != null)
                                    {
                                        rxsq = Convert.ToInt32(b.Attributes["SequenceNumber"].Value);
                                    }
                                    else if (b.HasChildNodes)
                                    {
                                        foreach (XmlNode c in b.ChildNodes)
                                        {
                                            if (c.Attributes["SequenceNumber"] != null)
                                            {
                                                rxsq = Convert.ToInt32(c.Attributes["SequenceNumber"].Value);
                                                break;
                                            }
                                        }
                                    }
                                }
                                switch (b.Name)
                                {
                                    // This case and the top-level cases after it, up to
                                    // DisableFunctionKeysCommand, answer with fixed text plus
                                    // TerminalID and rxsq, and change no state.
                                    case "GetSupportedTerminalIdsCommand":
                                        returnstring = String.Format(
                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                            "<TerminalResponse TerminalId=\"{0}\">" +
                                            "<GetSupportedTerminalIdsResponse SequenceNumber=\"{1}\" Success=\"true\">" +
                                            "<SupportedTerminal TerminalId=\"{0}\"/></GetSupportedTerminalIdsResponse></TerminalResponse></TerminalMessage>",
                                            TerminalID.ToString(),
                                            rxsq.ToString()
                                            );
                                        break;
                                    case "GetTerminalIdCommand":
                                        returnstring = String.Format(
                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                            "<TerminalResponse TerminalId=\"{0}\">" +
                                            "<GetTerminalIdResponse TerminalId=\"{0}\" Success=\"true\" SequenceNumber=\"{1}\"/>"+
                                            "</TerminalResponse></TerminalMessage>",
                                            TerminalID.ToString(),
                                            rxsq.ToString()
                                            );
                                        break;
                                    case "GetOperationalStateCommand":
                                        returnstring = String.Format(
                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                            "<TerminalResponse TerminalId=\"{0}\">" +
                                            "<GetOperationalStateResponse OperationalState=\"Operational\" Success=\"true\" SequenceNumber=\"{1}\"/>"+
                                            "</TerminalResponse></TerminalMessage>",
                                            TerminalID.ToString(),
                                            rxsq.ToString()
                                            );
                                        break;
                                    case "GetDeviceManufacturerCommand":
                                        returnstring = String.Format(
                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                            "<TerminalResponse TerminalId=\"{0}\">" +
                                            "<GetDeviceManufacturerResponse DeviceManufacturer=\"Wayne Pump Simulator\" Type=\"Simulator\" Success=\"true\" SequenceNumber=\"{1}\"/>"+
                                            "</TerminalResponse></TerminalMessage>",
                                            TerminalID.ToString(),
                                            rxsq.ToString()
                                            );
                                        break;
                                    case "GetTerminalStateCommand":
                                        returnstring = String.Format(
                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                            "<TerminalResponse TerminalId=\"{0}\">" +
                                            "<GetTerminalStateResponse TerminalState=\"Idle\" Success=\"true\" SequenceNumber=\"{1}\"/>" +
                                            "</TerminalResponse></TerminalMessage>",
                                            TerminalID.ToString(), rxsq.ToString());
                                        break;
                                    case "SetToIdleCommand":
                                        returnstring = String.Format(
                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                            "<TerminalResponse TerminalId=\"{0}\">" +
                                            "<SetToIdleResponse Success=\"true\" SequenceNumber=\"{1}\"/>" +
                                            "</TerminalResponse></TerminalMessage>",
                                            TerminalID.ToString(), rxsq.ToString());
                                        break;
                                    case "EnableFunctionKeysCommand":
                                        returnstring = String.Format(
                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                            "<TerminalResponse TerminalId=\"{0}\">" +
                                            "<EnableFunctionKeysResponse Success=\"true\" SequenceNumber=\"{1}\"/>" +
                                            "</TerminalResponse></TerminalMessage>",
                                            TerminalID.ToString(), rxsq.ToString());
                                        break;
                                    case "DisableFunctionKeysCommand":
                                        returnstring = String.Format(
                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                            "<TerminalResponse TerminalId=\"{0}\">" +
                                            "<DisableFunctionKeysResponse Success=\"true\" SequenceNumber=\"{1}\"/>" +
                                            "</TerminalResponse></TerminalMessage>",
                                            TerminalID.ToString(), rxsq.ToString());
                                        break;
                                    // Display commands nest one level deeper. Each child element
                                    // is handled in turn, and the last handled child decides the
                                    // response.
                                    case "DisplayCommand":
                                        foreach (XmlNode c in b.ChildNodes)
                                        {
                                            switch (c.Name)
                                            {
                                                case "GetStatusCommand":
                                                    returnstring = String.Format(
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"{0}\">" +
                                                        "<DisplayResponse>" +
                                                        "<GetStatusResponse State=\"Ok\" Success=\"true\" SequenceNumber=\"{1}\"/>" +
                                                        "</DisplayResponse></TerminalResponse></TerminalMessage>",
                                                        TerminalID.ToString(), rxsq.ToString());
                                                    break;
                                                case "GetSupportedLanguagesCommand":
                                                    returnstring = String.Format(
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"{0}\">" +
                                                        "<DisplayResponse>" +
                                                        "<GetSupportedLanguagesResponse Success=\"true\" SequenceNumber=\"{1}\">" +
                                                        "<SupportedLanguage Language=\"en\" IsDefault=\"true\"/>" +
                                                        "</GetSupportedLanguagesResponse>" +
                                                        "</DisplayResponse></TerminalResponse></TerminalMessage>",
                                                        TerminalID.ToString(), rxsq.ToString());
                                                    break;
                                                case "GetCurrentLanguageCommand":
                                                    returnstring = String.Format(
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"{0}\">" +
                                                        "<DisplayResponse>" +
                                                        "<GetCurrentLanguageResponse Success=\"true\" Language=\"en\" SequenceNumber=\"{1}\"/>" +
                                                        "</DisplayResponse></TerminalResponse></TerminalMessage>",
                                                        TerminalID.ToString(), rxsq.ToString());
                                                    break;
                                                // Every slot becomes empty, so a later
                                                // DisplayPromptCommand for any id reports Success
                                                // false until SetPromptDetailsCommand fills the slot
                                                // again.
                                                case "DeleteAllPromptsCommand": {
                                                        // Just delete all the display prompts
                                                        for (int del = 0; del < MAX_DISPLAY_PROMPTS; del++)
                                                            DisplayPrompts[del] = "";
                                                        returnstring = String.Format(
                                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                            "<TerminalResponse TerminalId=\"{0}\">" +
                                                            "<DisplayResponse>" +
                                                            "<DeleteAllPromptsResponse Success=\"true\" SequenceNumber=\"{1}\"/>" +
                                                            "</DisplayResponse></TerminalResponse></TerminalMessage>",
                                                            TerminalID.ToString(), rxsq.ToString());
                                                    }
                                                    break;
                                                case "GetPromptListCommand":
                                                    returnstring = String.Format(
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"{0}\">" +
                                                        "<DisplayResponse>" +
                                                        "<GetPromptListResponse Success=\"true\" SequenceNumber=\"{1}\"/>" +
                                                        "</DisplayResponse></TerminalResponse></TerminalMessage>",
                                                        TerminalID.ToString(), rxsq.ToString());
                                                    break;
                                                // Valid PromptId values are 1 to MAX_DISPLAY_PROMPTS
                                                // and map to array slot Id-1. A missing, non-numeric
                                                // or out-of-range Id reports Success true with empty
                                                // text. The prompt text is escaped for the
                                                // attribute.
                                                case "GetPromptDetailsCommand":
                                                    {
                                                        int Id = 0;
                                                        String PromptText = "";
                                                        if (c.Attributes["PromptId"] != null)
                                                        {
                                                            Id = StringToInt(c.Attributes["PromptId"].Value);
                                                        }
                                                        // Use the Id to determine the prompt to display
                                                        if (Id > 0 && Id <= MAX_DISPLAY_PROMPTS)
                                                        {
                                                            PromptText = DisplayPrompts[Id - 1];
                                                        }
                                                        returnstring = String.Format(
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"{0}\">" +
                                                        "<DisplayResponse>" +
                                                        "<GetPromptDetailsResponse SequenceNumber=\"{1}\" Success=\"true\">" +
                                                        "<PromptDetails PromptId=\"{2}\" PromptText=\"{3}\"/>" +
                                                        "</GetPromptDetailsResponse></DisplayResponse>" +
                                                        "</TerminalResponse></TerminalMessage>",
                                                        TerminalID.ToString(), rxsq.ToString(), Id.ToString(), Utils.XmlEscape(PromptText));
                                                    }
                                                    break;
                                                // Reads PromptId and PromptText from the first
                                                // PromptDetails child only. Success is true only
                                                // when SetDisplayPrompt accepts the id: PromptId 5
                                                // with text Hello fills slot 4, while a missing
                                                // PromptId stays 0 and gives false.
                                                case "SetPromptDetailsCommand":
                                                    {
                                                        string set_prompt_success = "false";
                                                        int Id = 0;
                                                        String PromptText = "";
                                                            foreach (XmlNode d in c.ChildNodes)
                                                            {
                                                                if (d.Name == "PromptDetails")
                                                                {
                                                                    if (d.Attributes["PromptId"] != null)
                                                                        Id = StringToInt(d.Attributes["PromptId"].Value);
                                                                    if (d.Attributes["PromptText"] != null)
                                                                        PromptText = d.Attributes["PromptText"].Value;
                                                                    break;
                                                                }
                                                            }
                                                            // Use the Id to determine the prompt to display
                                                            if (SetDisplayPrompt(Id, PromptText))
                                                                set_prompt_success = "true";

                                                        returnstring = String.Format(
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"{0}\">" +
                                                        "<DisplayResponse>" +
                                                        "<SetPromptDetailsResponse Success=\"{1}\" SequenceNumber=\"{2}\"/>" +
                                                        "</DisplayResponse></TerminalResponse></TerminalMessage>",
                                                        TerminalID.ToString(), set_prompt_success, rxsq.ToString());
                                                    }
                                                    break;
                                                // Acknowledged with Success true. No image data is
                                                // read or stored.
                                                case "SetImageDetailsCommand":
                                                    returnstring = String.Format(
                                                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"{0}\">" +
                                                    "<DisplayResponse>" +
                                                    "<SetImageDetailsResponse Success=\"true\" SequenceNumber=\"{1}\"/>" +
                                                    "</DisplayResponse></TerminalResponse></TerminalMessage>",
                                                    TerminalID.ToString(), rxsq.ToString());
                                                    break;
                                                case "SetPromptDetailsWithImageCommand":
                                                    returnstring = String.Format(
                                                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"{0}\">" +
                                                    "<DisplayResponse>" +
                                                    "<SetPromptDetailsWithImageResponse Success=\"true\" SequenceNumber=\"{1}\"/>" +
                                                    "</DisplayResponse></TerminalResponse></TerminalMessage>",
                                                    TerminalID.ToString(), rxsq.ToString());
                                                    break;
                                                // Uses the Id attribute, not PromptId. Success is
                                                // true only for an id in range whose slot holds
                                                // non-empty text: Id 3 with slot 2 set shows that
                                                // text, while Id 0, Id 300 or an empty slot report
                                                // false. The range check comes before indexing, so
                                                // DoDisplay is reached only with a valid id.
                                                case "DisplayPromptCommand":
                                                    {
                                                        int Id = 0;
                                                        String PromptText = "";
                                                        String displaySuccess = "false";
                                                        if (c.Attributes["Id"] != null)
                                                        {
                                                            Id = StringToInt(c.Attributes["Id"].Value);
                                                        }
                                                        // Use the Id to determine the prompt to display
                                                        if (Id > 0 && Id <= MAX_DISPLAY_PROMPTS)
                                                        {
                                                            PromptText = DisplayPrompts[Id - 1];
                                                        }
                                                        // Display prompt on Reader Screen
                                                        if (PromptText != "")
                                                        {
                                                            if (DoDisplay(Id))
                                                                displaySuccess = "true";
                                                        }
                                                        returnstring = String.Format(
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"{0}\">" +
                                                        "<DisplayResponse>" +
                                                        "<DisplayPromptResponse Message=\"OK\" Success=\"{1}\" SequenceNumber=\"{2}\"/>" +
                                                        "</DisplayResponse></TerminalResponse></TerminalMessage>",
                                                        TerminalID.ToString(), displaySuccess, rxsq.ToString());
                                                    }
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        break;
                                    // Mag stripe commands read and change IsMagstripeOpened and
                                    // report MagstripeStatus.
                                    case "MagStripeReaderCommand":
                                        foreach (XmlNode c in b.ChildNodes)
                                        {
                                            switch (c.Name)
                                            {
                                                case "GetOpenedCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"+
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<MagStripeReaderResponse><GetOpenedResponse Open=\"" +
                                                    (IsMagstripeOpened ? "true" : "false") +
                                                    "\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</MagStripeReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                // The response is built here but sent only after
                                                // ProcessMessage returns, while SetMagstripeOpen
                                                // sends its OpenChanged event right away. So the
                                                // host receives the event first, and only when the
                                                // reader was previously closed.
                                                case "OpenMagStripeReaderCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<MagStripeReaderResponse><OpenMagStripeReaderResponse Success=\"true\" SequenceNumber=\"" +
                                                    rxsq.ToString() +
                                                    "\"/></MagStripeReaderResponse></TerminalResponse></TerminalMessage>";
                                                    SetMagstripeOpen(true);
                                                    break;
                                                case "GetStatusCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<MagStripeReaderResponse><GetStatusResponse State=\"" + MagstripeStatus +
                                                    "\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</MagStripeReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        break;
                                    // Printer queries report the PrinterStatus and
                                    // PrinterPaperStatus fields. The capabilities response carries
                                    // no details.
                                    case "PrinterCommand":
                                        foreach (XmlNode c in b.ChildNodes)
                                        {
                                            switch (c.Name)
                                            {
                                                case "GetStatusCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<PrinterResponse><GetStatusResponse Message=\"OK\" State=\"" + PrinterStatus +
                                                    "\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</PrinterResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetPaperStatusCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<PrinterResponse><GetPaperStatusResponse Message=\"OK\" PrinterPaperStatus=\"" + PrinterPaperStatus +
                                                    "\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</PrinterResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetCapabilitiesCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<PrinterResponse><GetCapabilitiesResponse Message=\"OK\"" +
                                                    " Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</PrinterResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        break;
                                    // Keypad queries report KeypadStatus and a fixed Numeric
                                    // keypad type.
                                    case "KeypadCommand":
                                        foreach (XmlNode c in b.ChildNodes)
                                        {
                                            switch (c.Name)
                                            {
                                                case "GetStatusCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<KeypadResponse><GetStatusResponse State=\"" + KeypadStatus +
                                                    "\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</KeypadResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetKeypadTypeCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<KeypadResponse><GetKeypadTypeResponse KeypadType=\"Numeric\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</KeypadResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        break;
                                    // EMV module commands. The transaction commands send their own
                                    // messages and leave returnstring unchanged.
                                    case "EMVModuleCommand":
                                        foreach (XmlNode c in b.ChildNodes)
                                        {
                                            switch (c.Name)
                                            {
                                                // The command node goes to HandlePublicKeysData,
                                                // whose result sets Success. That method returns
                                                // true for any input.
                                                case "DownloadApplicationPublicKeysCommand":
                                                        string publickeyssuccess = HandlePublicKeysData(c) ? "true" : "false";
                                                        returnstring =
                                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                            "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                            "<EMVModuleResponse>" +
                                                            "<DownloadApplicationPublicKeysResponse Success=\"" + publickeyssuccess +
                                                            "\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                            "</EMVModuleResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "DownloadApplicationCommand":
                                                        string applicationsuccess = HandleApplicationData(c) ? "true" : "false";
                                                        returnstring =
                                                            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                            "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                            "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                            "<EMVModuleResponse>" +
                                                            "<DownloadApplicationResponse Success=\"" + applicationsuccess +
                                                            "\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                            "</EMVModuleResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetStatusCommand":
                                                    returnstring =
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                        "<EMVModuleResponse>" +
                                                        "<GetStatusResponse State=\"Idle\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() +
                                                        "\"/></EMVModuleResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetSupportedKeyHierarchiesCommand":
                                                    returnstring =
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                        "<EMVModuleResponse>" +
                                                        "<GetSupportedKeyHierarchiesResponse Success=\"true\" SequenceNumber=\"" + rxsq.ToString() +
                                                        "\"/></EMVModuleResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "SetAmountsCommand":
                                                    returnstring =
                                                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                        "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                        "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                        "<EMVModuleResponse>" +
                                                        "<SetAmountsResponse Success=\"true\" SequenceNumber=\"" + rxsq.ToString() +
                                                        "\"/></EMVModuleResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                // Sends EMVModuleStatusChanged for Idle,
                                                // ApplicationSelection and ApplicationSelected, each
                                                // only if it differs from the current state,
                                                // followed by the ApplicationSelected data. No
                                                // response is built here, so unless another command
                                                // sets returnstring, ReceiveMessage sends nothing
                                                // more.
                                                case "InitiateTransactionCommand":
                                                    InitiateTransaction();
                                                    break;
                                                // QuickChip is true only for a case-insensitive
                                                // TRUE. ContinueTransaction sends the response
                                                // carrying rxsq itself, then the transaction result.
                                                case "ContinueTransactionCommand":
                                                    bool isQuickChip = false;
                                                    if (c.Attributes["QuickChip"] != null)
                                                    {
                                                        isQuickChip = c.Attributes["QuickChip"].Value.ToUpper() == "TRUE";
                                                    }
                                                    ContinueTransaction(isQuickChip, rxsq);
                                                    break;
                                                // CompleteTransaction sends its own reply, so
                                                // returnstring is left as it was.
                                                case "CompleteOnlineTransactionCommand":
                                                    CompleteTransaction(rxsq);
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        break;
                                    case "ChipCardReaderCommand":
                                        foreach (XmlNode c in b.ChildNodes)
                                        {
                                            switch (c.Name)
                                            {
                                                case "GetOpenedCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ChipCardReaderResponse><GetOpenedResponse Open=\"" + (IsChipCardReaderOpened ? "true" : "false")+
                                                    "\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ChipCardReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                // Fallback and Timeout change only when their
                                                // attributes are present; otherwise they keep their
                                                // current values. Example:
                                                // AllowMagStripeFallback="True" with Timeout="30"
                                                // sets true and 30, while Timeout="abc" sets 0.
                                                case "OpenChipCardReaderCommand":
                                                    if (c.Attributes["AllowMagStripeFallback"] != null)
                                                    {
                                                        AllowMagstripeFallback = c.Attributes["AllowMagStripeFallback"].Value.ToUpper() == "TRUE";
                                                    }
                                                    if (c.Attributes["Timeout"] != null)
                                                    {
                                                        ChipCardTimeoutSec = StringToInt(c.Attributes["Timeout"].Value);
                                                    }
                                                    // OpenChipCardReader sets the status to Ok and sends
                                                    // any OpenChanged event before this response goes
                                                    // out. It returns true.
                                                    String OpenChipCardSuccess = OpenChipCardReader() ? "true" : "false";
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ChipCardReaderResponse><OpenChipCardReaderResponse Message=\"OK\" Success=\"" + OpenChipCardSuccess
                                                    +"\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ChipCardReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetStatusCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ChipCardReaderResponse><GetStatusResponse State=\"" + ChipCardReaderStatus +
                                                    "\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ChipCardReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                // CloseChipCardReader first sends
                                                // EMVModuleStatusChanged Complete and an OpenChanged
                                                // false event, each only on a change. The response
                                                // follows after ProcessMessage returns.
                                                case "CloseChipCardReaderCommand":
                                                    CloseChipCardReader();
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\"><ChipCardReaderResponse><CloseChipCardReaderResponse SequenceNumber=\"" + rxsq.ToString() + "\" Success=\"true\" Message=\"OK\" /></ChipCardReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        break;
                                    // Contactless commands are all acknowledged with fixed values.
                                    // The reader always reports itself closed, and no state
                                    // changes.
                                    case "ContactlessReaderCommand":
                                        foreach (XmlNode c in b.ChildNodes)
                                        {
                                            switch (c.Name)
                                            {
                                                case "GetStatusCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><GetStatusResponse State=\"Ok\" Success=\"true\" SequenceNumber=\"" +
                                                    rxsq.ToString() + "\"/>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetOpenedCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><GetOpenedResponse Open=\"false\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetContactlessReaderCapabilitiesCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><GetContactlessReaderCapabilitiesResponse Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\">" +
                                                    "<SupportedPaymentScheme><PaymentType>EmvWithMagFallback</PaymentType></SupportedPaymentScheme></GetContactlessReaderCapabilitiesResponse>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetContactlessKernelVersionInformationCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><GetContactlessKernelVersionInformationResponse Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\">" +
                                                    "<KernelVersionInfoItem>Simulator</KernelVersionInfoItem></GetContactlessKernelVersionInformationResponse>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "GetContactlessOperationalStateCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><GetContactlessOperationalStateResponse OperationalState=\"Operational\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "ResetContactlessConfigurationCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><ResetContactlessConfigurationResponse Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "DownloadContactlessPublicKeysCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><DownloadContactlessPublicKeysResponse Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "DownloadContactlessApplicationCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><DownloadContactlessApplicationResponse Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "OpenContactlessReaderCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><OpenContactlessReaderResponse Message=\"OK\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "CloseContactlessReaderCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><CloseContactlessReaderResponse Message=\"OK\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                case "SetTransactionOnlineCompletionCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<ContactlessReaderResponse><SetTransactionOnlineCompletionResponse Message=\"OK\" Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\"/>" +
                                                    "</ContactlessReaderResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        break;
                                    // Answers GetSupportedKeyHierarchiesCommand with one fixed key
                                    // hierarchy. Other children are ignored.
                                    case "SecurityModuleCommand":
                                        foreach (XmlNode c in b.ChildNodes)
                                        {
                                            switch (c.Name)
                                            {
                                                case "GetSupportedKeyHierarchiesCommand":
                                                    returnstring = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                                                    "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                                                    "<TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\">" +
                                                    "<SecurityModuleResponse>" +
                                                    "<GetSupportedKeyHierarchiesResponse Success=\"true\" SequenceNumber=\"" + rxsq.ToString() + "\">" +
                                                    "<KeyHierarchy Id=\"1\" Name=\"Simulator\" HierarchyType=\"MasterSession\" Active=\"true\" PINVerification=\"Online\"/>" +
                                                    "</GetSupportedKeyHierarchiesResponse>" +
                                                    "</SecurityModuleResponse></TerminalResponse></TerminalMessage>";
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            break;
                        default:
                            // Here continue has the same effect as break: it moves on to the next
                            // child of TerminalMessage.
                            continue;
                    }
                }
            }
            catch (Exception) { }
            return returnstring;
        }


        /// <summary>
        /// Sends OpenChanged only when the value actually changes; calling it with the current
        /// value returns without a message. The field is updated before the event is built, so the
        /// event carries the new value.
        /// </summary>
        public void SetMagstripeOpen(Boolean isOpen)
        {
            Boolean changed = false;
            if (isOpen != IsMagstripeOpened)
                changed = true;
            else
                return;
            IsMagstripeOpened = isOpen;
            if (changed)
                SendMagstripeOpenChange();
        }

        /// <summary>
        /// Builds the event from IsMagstripeOpened at the moment of sending, not from any argument.
        /// </summary>
        public void SendMagstripeOpenChange()
        {
            String msg = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                "<TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\">" +
                "<MagStripeReaderEvent><OpenChanged Open=\"" +
                (IsMagstripeOpened ? "true" : "false") +
                "\"/></MagStripeReaderEvent></TerminalEvent></TerminalMessage>";
            SendMessage(msg);
        }


        /// <summary>
        /// Stores a prompt in slot ID-1. IDs 1 to MAX_DISPLAY_PROMPTS are accepted; 0, negative
        /// values and larger ones return false and leave the array unchanged.
        /// </summary>
        public bool SetDisplayPrompt(int ID, String msg)
        {
            // Since we have set up the string array to 256 entries we can just insert at ID - 1
            if (ID <= 0)
                return false;
            if (ID > MAX_DISPLAY_PROMPTS)
                return false;
            // A null msg is stored as is. DoDisplay then treats that slot as empty.
            DisplayPrompts[ID - 1] = msg;
            return true;
        }

        /// <summary>
        /// Precondition: PromptID must be between 1 and MAX_DISPLAY_PROMPTS; other values index
        /// outside the array and throw. A null or empty slot returns false without touching the
        /// window. Otherwise the text is passed to the parent and the method returns true.
        /// </summary>
        public bool DoDisplay(int PromptID)
        {
            // Passes string to Reader Form and Changes the text of it's Display Label
            if (DisplayPrompts[PromptID - 1] == null || DisplayPrompts[PromptID - 1].Length < 1)
                return false;
            Parent.SetReaderDisplayPrompt(DisplayPrompts[PromptID - 1]);
            return true;
        }

        /// <summary>
        /// Same change-only pattern: an equal status returns silently, and a new one is stored and
        /// announced with a StatusChanged event. OpenChipCardReader writes the field directly and
        /// so sends no such event.
        /// </summary>
        public void ChangeChipCardStatus(string newStatus) {
            bool changed = false;
            if(newStatus != ChipCardReaderStatus)
                changed = true;
            else
                return;
            ChipCardReaderStatus = newStatus;
            if (changed)
                SendChipCardReaderStatusChange();
        }

        public void SendChipCardReaderStatusChange()
        {
            String msg = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                "<TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\">" +
                "<ChipCardReaderEvent><StatusChanged Status=\"" + ChipCardReaderStatus +
                "\"/></ChipCardReaderEvent></TerminalEvent></TerminalMessage>";
            SendMessage(msg);
        }

        /// <summary>
        /// Accepts any node and returns true, so DownloadApplicationPublicKeysCommand always
        /// reports success.
        /// </summary>
        public Boolean HandlePublicKeysData(XmlNode x)
        {
            // We don't have to do anything here - data for secure transmission
            return true;
        }

        public Boolean HandleApplicationData(XmlNode x)
        {
            // We don't have to do anything here - application data (for things like Apple Pay, etc)
            return true;
        }

        /// <summary>
        /// Always returns true. Writing the status field directly skips the StatusChanged event,
        /// while the open flag goes through ChipCardReaderOpenChange, which announces only a
        /// change.
        /// </summary>
        public Boolean OpenChipCardReader()
        {
            ChipCardReaderStatus = "Ok";
            ChipCardReaderOpenChange(true);
            return true;
        }

        /// <summary>
        /// Unlike SetMagstripeOpen, it stores the value even when unchanged, but the event is still
        /// sent only on a change.
        /// </summary>
        public void ChipCardReaderOpenChange(Boolean isOpen) {
            Boolean changed = false;
            if (IsChipCardReaderOpened != isOpen)
                changed = true;
            IsChipCardReaderOpened = isOpen;
            if (changed)
                SendChipCardOpenChange();
        }

        public void SendChipCardOpenChange()
        {
            String msg = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<TerminalMessage xmlns=\"http://tempuri.org/TerminalCommands.xsd\">" +
                "<TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\">" +
                "<ChipCardReaderEvent><OpenChanged Open=\"" + (IsChipCardReaderOpened ? "true" : "false") +
                "\"/></ChipCardReaderEvent></TerminalEvent></TerminalMessage>";
            SendMessage(msg);
        }

        /// <summary>
        /// Starts a simulated card insertion. It sends CardPositionChanged InReader and
        /// TerminalStatusChanged Busy (each only on a change), then the ChipCardData event for
        /// brand. CurrentTransactionBrand is set last; the later application selection, transaction
        /// result and track data read it, while the chip data uses the argument directly. Without a
        /// connection, SendMessage drops the messages, but the state still changes.
        /// </summary>
        public void TriggerEMVSwipe(CardBrands brand)
        {
            ChangeCardPosition("InReader");
            ChangeTerminalState("Busy");
            SendChipCardData(brand);
            CurrentTransactionBrand = brand;
        }

        /// <summary>
        /// Change-only: the event goes out only when cardPos differs from the stored position, so a
        /// second InReader in a row sends nothing.
        /// </summary>
        private void ChangeCardPosition(string cardPos)
        {
            bool changed = false;
            if(CardPosition != cardPos)
                changed = true;
            CardPosition = cardPos;
            if(changed)
                SendCardPositionChange();
        }

        private void SendCardPositionChange()
        {
            String msg =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString()
                + "\"><ChipCardReaderEvent><CardPositionChanged CardPosition=\"" + CardPosition + "\" /></ChipCardReaderEvent></TerminalEvent></TerminalMessage>";
            SendMessage(msg);
        }

        /// <summary>
        /// Same change-only rule as ChangeCardPosition, applied to TerminalState, with a
        /// TerminalStatusChanged event.
        /// </summary>
        private void ChangeTerminalState(string terminalState)
        {
            bool changed = false;
            
            if(TerminalState != terminalState)
                changed = true;

            TerminalState = terminalState;

            if (changed)
                SendTerminalStateChange();
        }

        private void SendTerminalStateChange()
        {
            String msg =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\">" +
                "<TerminalStatusChanged TerminalState=\"" + TerminalState + "\" /></TerminalEvent></TerminalMessage>";

            SendMessage(msg);
        }

        private void SendChipCardData(CardBrands brand)
        {
            SendMessage(GetChipCardDataCommandByBrand(brand));
        }

        /// <summary>
        /// Returns the fixed ChipCardData event. Visa has its own case, and any other value reaches
        /// the final return.
        /// </summary>
        private string GetChipCardDataCommandByBrand(CardBrands brand)
        {
            switch(brand)
            {
                case CardBrands.Visa:
                    return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\"><ChipCardReaderEvent><ChipCardData AtrData=\"3B6F00000031C173C800106457494943009000\" /></ChipCardReaderEvent></TerminalEvent></TerminalMessage>";
                default:
                    break;
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\"><ChipCardReaderEvent><ChipCardData AtrData=\"3B6F00000031C173C800106457494943009000\" /></ChipCardReaderEvent></TerminalEvent></TerminalMessage>";
        }

        /// <summary>
        /// Walks the EMV module through Idle, ApplicationSelection and ApplicationSelected in that
        /// order, with each step announced only if it changes the state. From Unknown, all three
        /// events go out, followed by the selection data.
        /// </summary>
        private void InitiateTransaction()
        {
            ChangeEMVModuleState("Idle");
            ChangeEMVModuleState("ApplicationSelection");
            SelectApplication();
        }

        /// <summary>
        /// Same change-only pattern as the other Change methods, with an EMVModuleStatusChanged
        /// event.
        /// </summary>
        private void ChangeEMVModuleState(String state)
        {
            bool changed = false;
            if(EMVModuleState != state)
                changed = true;
            EMVModuleState = state;
            if (changed)
                SendModuleStateChange();
        }

        private void SendModuleStateChange()
        {
            String msg =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\">" +
                "<EMVModuleEvent><EMVModuleStatusChanged EMVModuleState=\"" + EMVModuleState + "\" /></EMVModuleEvent></TerminalEvent></TerminalMessage>";

            SendMessage(msg);
        }

        /// <summary>
        /// Marks the state ApplicationSelected first, so the host receives the state event before
        /// the selection data.
        /// </summary>
        private void SelectApplication(string ApplicationAID = "")
        {
            ChangeEMVModuleState("ApplicationSelected");
            SendApplicationSelection(ApplicationAID);
        }

        private void SendApplicationSelection(string ApplicationAID = "")
        {
            SendMessage(GetApplicationSelectionMessage(ApplicationAID));
        }

        /// <summary>
        /// Chooses the ApplicationSelected event by CurrentTransactionBrand. The EMV data elements
        /// are sent as fixed text.
        /// </summary>
        private string GetApplicationSelectionMessage(string ApplicationID = "") {
            switch(CurrentTransactionBrand)
            {
                case CardBrands.Visa:
                    return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\"><EMVModuleEvent><ApplicationSelected><EmvDataElement>9F0607A0000000031010</EmvDataElement><EmvDataElement>5A084761739001011133</EmvDataElement><EmvDataElement>57114761739001011133D22122011045973489</EmvDataElement><EmvDataElement>9F0206000000015000</EmvDataElement><EmvDataElement>500A56697361204465626974</EmvDataElement><EmvDataElement>5F2403221231</EmvDataElement><EmvDataElement>9F110101</EmvDataElement><EmvDataElement>9F120E44454249544F2044452056495341</EmvDataElement></ApplicationSelected></EMVModuleEvent></TerminalEvent></TerminalMessage>";

            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\"><EMVModuleEvent><ApplicationSelected><EmvDataElement>9F0607A0000000031010</EmvDataElement><EmvDataElement>5A084761739001011133</EmvDataElement><EmvDataElement>57114761739001011133D22122011045973489</EmvDataElement><EmvDataElement>9F0206000000015000</EmvDataElement><EmvDataElement>500A56697361204465626974</EmvDataElement><EmvDataElement>5F2403221231</EmvDataElement><EmvDataElement>9F110101</EmvDataElement><EmvDataElement>9F120E44454249544F2044452056495341</EmvDataElement></ApplicationSelected></EMVModuleEvent></TerminalEvent></TerminalMessage>";
        }

        /// <summary>
        /// Sends the ContinueTransaction response carrying rxsq, then the TransactionResult event
        /// for CurrentTransactionBrand. Both go out directly rather than through ProcessMessage's
        /// return value.
        /// </summary>
        private void ContinueTransaction(bool isQuickChip, int rxsq) {
            String quickChip = isQuickChip ? "true" : "false";
            SendMessage("<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\"><EMVModuleResponse><ContinueTransactionResponse SequenceNumber=\"" + rxsq.ToString() + "\" Success=\"true\" Message=\"OK\" /></EMVModuleResponse></TerminalResponse></TerminalMessage>");
            if(isQuickChip) {
                SendMessage(GetTransactionResult());
            }
            else
            {
                SendMessage(GetTransactionResult());
            }
        }

        /// <summary>
        /// Returns a fixed TransactionResult event for the current brand, with the completion
        /// fields and EMV data as literal text.
        /// </summary>
        private string GetTransactionResult() {
            switch(CurrentTransactionBrand)
            {
                case CardBrands.Visa:
                    return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\"><EMVModuleEvent><TransactionResult TransactionCompletionStatus=\"Denied\" FailureReasonCode=\"Declined\" QuickChipApplicationCryptogram=\"9F2608DB338C9DFB33031E\" QuickChipCryptogramInformation=\"9F270180\" QuickChipIssuerApplicationData=\"9F100706011203A00000\"><EmvDataElement>500A56697361204465626974</EmvDataElement><EmvDataElement>57114761739001011133D22122011045973489</EmvDataElement><EmvDataElement>5F2403221231</EmvDataElement><EmvDataElement>5F2503090701</EmvDataElement><EmvDataElement>5F2A020840</EmvDataElement><EmvDataElement>5F340101</EmvDataElement><EmvDataElement>82025800</EmvDataElement><EmvDataElement>8A025A33</EmvDataElement><EmvDataElement>8E10000000000000000041035E0342031F00</EmvDataElement><EmvDataElement>8906000000000000</EmvDataElement><EmvDataElement>95050280008000</EmvDataElement><EmvDataElement>9A03220421</EmvDataElement><EmvDataElement>9B02E800</EmvDataElement><EmvDataElement>9C0100</EmvDataElement><EmvDataElement>4F07A0000000031010</EmvDataElement><EmvDataElement>9F0607A0000000031010</EmvDataElement><EmvDataElement>9F0702FF00</EmvDataElement><EmvDataElement>9F0802008D</EmvDataElement><EmvDataElement>9F09020096</EmvDataElement><EmvDataElement>9F0D05F040008800</EmvDataElement><EmvDataElement>9F0E050010000000</EmvDataElement><EmvDataElement>9F0F05F040009800</EmvDataElement><EmvDataElement>9F100706011203600000</EmvDataElement><EmvDataElement>9F120E44454249544F2044452056495341</EmvDataElement><EmvDataElement>9F1A020840</EmvDataElement><EmvDataElement>9F1B0400000000</EmvDataElement><EmvDataElement>9F1C083932313530303133</EmvDataElement><EmvDataElement>9F1E084739303530303532</EmvDataElement><EmvDataElement>9F2103100856</EmvDataElement><EmvDataElement>9F26081122334455667788</EmvDataElement><EmvDataElement>9F270100</EmvDataElement><EmvDataElement>9F33036008C8</EmvDataElement><EmvDataElement>9F34031F0002</EmvDataElement><EmvDataElement>9F350125</EmvDataElement><EmvDataElement>9F36020001</EmvDataElement><EmvDataElement>9F370417052BA0</EmvDataElement><EmvDataElement>9F390105</EmvDataElement></TransactionResult></EMVModuleEvent></TerminalEvent></TerminalMessage>";
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\"><EMVModuleEvent><TransactionResult TransactionCompletionStatus=\"Denied\" FailureReasonCode=\"Declined\" QuickChipApplicationCryptogram=\"9F2608DB338C9DFB33031E\" QuickChipCryptogramInformation=\"9F270180\" QuickChipIssuerApplicationData=\"9F100706011203A00000\"><EmvDataElement>500A56697361204465626974</EmvDataElement><EmvDataElement>57114761739001011133D22122011045973489</EmvDataElement><EmvDataElement>5F2403221231</EmvDataElement><EmvDataElement>5F2503090701</EmvDataElement><EmvDataElement>5F2A020840</EmvDataElement><EmvDataElement>5F340101</EmvDataElement><EmvDataElement>82025800</EmvDataElement><EmvDataElement>8A025A33</EmvDataElement><EmvDataElement>8E10000000000000000041035E0342031F00</EmvDataElement><EmvDataElement>8906000000000000</EmvDataElement><EmvDataElement>95050280008000</EmvDataElement><EmvDataElement>9A03220421</EmvDataElement><EmvDataElement>9B02E800</EmvDataElement><EmvDataElement>9C0100</EmvDataElement><EmvDataElement>4F07A0000000031010</EmvDataElement><EmvDataElement>9F0607A0000000031010</EmvDataElement><EmvDataElement>9F0702FF00</EmvDataElement><EmvDataElement>9F0802008D</EmvDataElement><EmvDataElement>9F09020096</EmvDataElement><EmvDataElement>9F0D05F040008800</EmvDataElement><EmvDataElement>9F0E050010000000</EmvDataElement><EmvDataElement>9F0F05F040009800</EmvDataElement><EmvDataElement>9F100706011203600000</EmvDataElement><EmvDataElement>9F120E44454249544F2044452056495341</EmvDataElement><EmvDataElement>9F1A020840</EmvDataElement><EmvDataElement>9F1B0400000000</EmvDataElement><EmvDataElement>9F1C083932313530303133</EmvDataElement><EmvDataElement>9F1E084739303530303532</EmvDataElement><EmvDataElement>9F2103100856</EmvDataElement><EmvDataElement>9F26081122334455667788</EmvDataElement><EmvDataElement>9F270100</EmvDataElement><EmvDataElement>9F33036008C8</EmvDataElement><EmvDataElement>9F34031F0002</EmvDataElement><EmvDataElement>9F350125</EmvDataElement><EmvDataElement>9F36020001</EmvDataElement><EmvDataElement>9F370417052BA0</EmvDataElement><EmvDataElement>9F390105</EmvDataElement></TransactionResult></EMVModuleEvent></TerminalEvent></TerminalMessage>";
        }

        /// <summary>
        /// Order: the EMV state becomes Complete first, then the reader is marked closed, each
        /// announced only on a change.
        /// </summary>
        private void CloseChipCardReader()
        {
            ChangeEMVModuleState("Complete");
            ChipCardReaderOpenChange(false);
        }

        /// <summary>
        /// Always answers with Success false, then moves the card to NoCard. If the last open
        /// allowed fallback, the mag stripe track event follows. The flag is cleared afterwards, so
        /// a second completion without a new open sends no track data.
        /// </summary>
        private void CompleteTransaction(int rxsq)
        {
            SendMessage("<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalResponse TerminalId=\"" + TerminalID.ToString() + "\"><EMVModuleResponse><CompleteOnlineTransactionResponse SequenceNumber=\"" + rxsq.ToString() + "\" Success=\"false\" Message=\"Invalid state\" /></EMVModuleResponse></TerminalResponse></TerminalMessage>");
            ChangeCardPosition("NoCard");
            if(AllowMagstripeFallback) {
                SendMessage(GetMagStripeData());
            }
            AllowMagstripeFallback = false;
        }

        /// <summary>
        /// Fixed mag stripe event for the current brand. The track text is sent as is.
        /// </summary>
        private string GetMagStripeData() {
            switch(CurrentTransactionBrand)
            {
                case CardBrands.Visa:
                    return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\"><MagStripeReaderEvent><MagStripeData><Tracks TrackNumber=\"1\" TrackData=\"%B4761739001010119^VISA ACQUIRER TEST/CARD 01^22122011758900096000000?N\" /><Tracks TrackNumber=\"2\" TrackData=\";4761739001010119=22122011758909689?5\" /></MagStripeData></MagStripeReaderEvent></TerminalEvent></TerminalMessage>";

            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TerminalMessage xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://tempuri.org/TerminalCommands.xsd\"><TerminalEvent TerminalId=\"" + TerminalID.ToString() + "\"><MagStripeReaderEvent><MagStripeData><Tracks TrackNumber=\"1\" TrackData=\"%B4761739001010119^VISA ACQUIRER TEST/CARD 01^22122011758900096000000?N\" /><Tracks TrackNumber=\"2\" TrackData=\";4761739001010119=22122011758909689?5\" /></MagStripeData></MagStripeReaderEvent></TerminalEvent></TerminalMessage>";
        }

        #region UTILITY_FUNCTIONS

        /// <summary>
        /// Two uppercase hex digits per byte; for example, {0x00, 0x2C} gives "002C". An empty
        /// array gives an empty string. A null array makes foreach throw, and the catch turns that
        /// into an empty string as well.
        /// </summary>
        public static String ByteArrayToHexString(Byte[] input)
        {
            try
            {
                String hexstring = String.Empty;
                foreach (Byte i in input)
                {
                    hexstring += i.ToString("X2");
                }
                return hexstring;
            }
            catch (Exception) { }
            return String.Empty;
        }

        /// <summary>
        /// Each pair of hex digits becomes one char with that code, 0 to 255, with no text
        /// decoding; for example, "4142" gives "AB". An odd length gives an empty string, and a
        /// non-hex pair throws FormatException to the caller.
        /// </summary>
        public static String HexStringToCharString(String hexString)
        {
            if (hexString.Length % 2 != 0)
                return String.Empty;

            String returnstring = String.Empty;
            for (int i = 0; i < (hexString.Length / 2); i++)
            {
                String tmpstring = hexString.Substring(i * 2, 2);
                byte result = Byte.Parse(tmpstring, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                returnstring += (char)(result);
            }

            return returnstring;
        }

        /// <summary>
        /// Inverse of ByteArrayToHexString: "002C" gives {0x00, 0x2C}, and an empty string gives an
        /// empty array. An odd length also gives an empty array, and non-hex digits throw
        /// FormatException.
        /// </summary>
        public byte[] ConvertHexStringToByteArray(String hexString)
        {
            if (hexString.Length % 2 != 0)
                return new byte[0];
            byte[] returnbytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnbytes.Length; i++)
            {
                String tmpstring = hexString.Substring(i * 2, 2);
                returnbytes[i] = Byte.Parse(tmpstring, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            }
            return returnbytes;
        }

        /// <summary>
        /// Writes each char's numeric code in hex with at least two digits; for example, "AB" gives
        /// "4142". An empty string gives an empty string.
        /// </summary>
        public static String CharStringToHexString(String chars)
        {
            String returnString = String.Empty;
            foreach (char c in chars)
            {
                int num = Convert.ToInt32(c);
                returnString += String.Format("{0:X2}", num);
            }
            return returnString;
        }

        /// <summary>
        /// Parses a decimal integer, allowing a sign and surrounding white space. Text that is not
        /// a number or lies outside the Int32 range gives 0, and so does null. For example, "12"
        /// gives 12, "-3" gives -3 and "x" gives 0. Callers range-check ids, so 0 and negative
        /// values are rejected there.
        /// </summary>
        public static int StringToInt(String str) {
            int n = 0;
            try {
                n = Convert.ToInt32(str);
            }
            catch(Exception) {
                return 0;
            }
            return n;
        }
        #endregion
    }
}
