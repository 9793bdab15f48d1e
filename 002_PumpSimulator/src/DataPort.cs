/*
 * Simulates the controller end of a fuel-dispenser data link. It answers ASCII commands framed as
 * STX, body, ETX and a check digit, which arrive from TCP clients on port 10001 or from a serial
 * port. The constructor picks the transport and starts a background thread; the TCP listener then
 * starts one more thread for each client. Every receive path feeds ProcessMessage, which checks
 * the frame, dispatches on the body's first character and acts on the matching Dispenser in the
 * main window's list. A reply is a bare ACK or NAK string, a framed data message built by
 * PrepareMessage, the single byte 21, or nothing. The controller flags, dispenser list and log
 * file are shared by these threads, and Dispose ends them through the volatile stopping flag.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Text;
using PumpSimulator.Views;
using PumpSimulator.Models;
using AlteRel;

namespace PumpSimulator
{
    /// <summary>
    /// This class manages the communication over the dataport to all virtual fuel dispensers
    /// Services communications on a single port.
    /// </summary>
    class DataPort : IDisposable
    {
        /// <summary>
        /// Set only by Dispose. The serial, accept and client loops test it on each pass, and
        /// volatile makes the write visible to those threads without a lock.
        /// </summary>
        private volatile bool stopping = false;
        /// <summary>
        /// Created only for the "ethernet" port name and cleared by Dispose. ListenForClients
        /// returns at once when it is null.
        /// </summary>
        private TcpListener? tcpListener { get; set; }
        private Thread? listenThread { get; set; }
        /// <summary>
        /// Created and opened by StartSerialClient on the listen thread, so it stays null until
        /// that thread runs. Dispose closes it, which makes the pending serial call throw and ends
        /// the serial loop through its catch.
        /// </summary>
        private SerialPort? sp { get; set; }
        /// <summary>
        /// Source of the dispenser list and receiver of the sendRX/sendTX display calls. Once
        /// Dispose clears it, every dispenser command is answered with NAK at its lookup.
        /// </summary>
        private MainWindow? mainscreen { get; set; }

        /// <summary>
        /// A relative path, so it resolves against the process working directory. ManageLogFileSize
        /// rotates it by size.
        /// </summary>
        private string logfile = "dataport.log";

        /// <summary>
        /// Controller-wide status bits reported by the "FE" status reply. requiresconfiguration
        /// starts true and is cleared by the first 'J' price-change message.
        /// </summary>
        private bool evenmodeactive = false;
        private bool cardreaderstatuschanged = false;
        private bool communicationdownforallpumps = false;
        private bool errorinqueue = false;
        private bool requiresconfiguration = true;
        private bool emergencystopsent = false;

        /// <summary>
        /// The port name is compared with "ethernet" after lower-casing, so the match ignores case;
        /// any other value is passed to the serial thread as a port name. Both branches return
        /// straight away and do their I/O on a background thread, so a failure to listen or to open
        /// the port is logged on that thread and not thrown here.
        /// </summary>
        public DataPort(string portname, MainWindow mainscreen)
        {
            try
            {
                this.mainscreen = mainscreen;

                if (portname.ToLower() == "ethernet")
                {
                    // Listens on every local interface. Start is left to ListenForClients, so a
                    // bind failure is logged from that thread.
                    tcpListener = new TcpListener(IPAddress.Any, 10001);

                    listenThread = new Thread(new ThreadStart(ListenForClients));
                    listenThread.IsBackground = true;
                    listenThread.Start();
                }
                else
                {
                    listenThread = new Thread(new ParameterizedThreadStart(StartSerialClient));
                    listenThread.IsBackground = true;
                    // The name travels as the thread argument, which is why StartSerialClient
                    // takes an object.
                    listenThread.Start(portname);
                }
            }
            catch (Exception ex)
            {
                // Only failures while building the listener or threads land here. The object is
                // still returned, with whatever transport fields had been set.
                Utils.LogMsg("DataPort", logfile, ex);
            }
        }

        /// <summary>
        /// Runs the whole serial session on the listen thread. It opens the port at 9600 baud, 8
        /// data bits, no parity and one stop bit, then polls it, cuts complete frames from the text
        /// gathered so far, and answers each one through ProcessMessage. Any exception ends the
        /// loop and is logged, including a failed open or the port being closed by Dispose.
        /// </summary>
        private void StartSerialClient(object? portname)
        {
            try
            {
                // A null argument ends the thread without opening anything.
                if (portname == null)
                {
                    return;
                }
                sp = new SerialPort((string)portname);
                sp.BaudRate = 9600;
                sp.Parity = Parity.None;
                sp.DataBits = 8;
                sp.StopBits = StopBits.One;

                sp.Open();

                // Holds received text between polls until a complete frame, or a poll that brings
                // nothing, releases it.
                string pending = string.Empty;
                while (!stopping)
                {
                    // Checked once per poll, before anything from that pass is logged.
                    ManageLogFileSize();

                    // ReadExisting does not wait for a full frame, so what arrives is gathered
                    // across polls. Each complete frame is answered on its own and an incomplete one
                    // waits for the next poll; what never completes is taken as it stands once a
                    // poll brings nothing new.
                    string received = sp.ReadExisting();
                    pending += received;
                    int frameend = SerialFrameEnd(pending);
                    // Example: pending holds "\x02B01" with no ETX yet. frameend is 0 and received
                    // is non-empty, so nothing is taken. If the next poll reads "\x03X", pending
                    // becomes a full frame and frameend 6 takes it. If the next poll reads
                    // nothing, "\x02B01" is taken as it stands and is answered with byte 21,
                    // because it has no ETX. With nothing pending and nothing read, the message is
                    // empty and no reply goes out.
                    string receivedmessage = frameend > 0 ? pending.Substring(0, frameend) : received.Length == 0 ? pending : string.Empty;
                    // Removes exactly the part that was taken. Any bytes after the frame, possibly
                    // the start of the next one, stay pending.
                    pending = pending.Substring(receivedmessage.Length);

                    if (receivedmessage.Length > 0)
                    {
                        try
                        {
                            // Logging failures are swallowed so that a locked or unwritable log
                            // does not stop the reply.
                            Utils.LogMsg("R-> " + receivedmessage, logfile);
                        }
                        catch { }

                        mainscreen?.sendRX(receivedmessage);

                        byte[] msg = ProcessMessage(receivedmessage);
                        // Decoded only for the log and the screen; the raw bytes are what is
                        // written to the port.
                        string sendmessage = Encoding.ASCII.GetString(msg);

                        // An empty reply from a command that sets nothing writes zero bytes, so
                        // the host receives no answer.
                        sp.Write(msg, 0, msg.Length);

                        try
                        {
                            Utils.LogMsg("T-> " + sendmessage, logfile);
                        }
                        catch { }
                        mainscreen?.sendTX(sendmessage);
                    }

                    // Polls every 100 ms; a second frame that arrived with this one is answered on
                    // the next pass.
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                Utils.LogMsg("DataPort-StartSerialClient", logfile, ex);
            }
        }

        /// <summary>
        /// The length of text up to and including the check digit of its first complete frame: the
        /// first ETX after STX whose next character is the check digit over STX..ETX, so an ETX
        /// inside the text does not end it. 0 while no frame is complete.
        /// </summary>
        private int SerialFrameEnd(string text)
        {
            int stx = text.IndexOf(Convert.ToChar(2));
            for (int etx = text.IndexOf(Convert.ToChar(3), stx + 1); stx >= 0 && etx >= 0 && etx + 1 < text.Length; etx = text.IndexOf(Convert.ToChar(3), etx + 1))
            {
                // Example: for "\x02B01\x03X", stx is 0 and etx is 4. The check digit over STX,
                // 'B', '0', '1', ETX is 88, which is the 'X' at index 5, so 6 is returned. An ETX
                // that is the last character is never tested, because its check digit has not
                // arrived yet.
                if (calculateCheckDigit(Encoding.ASCII.GetBytes(text.Substring(stx, etx - stx + 1))) == text[etx + 1])
                    return etx + 2;
            }
            return 0;
        }

        /// <summary>
        /// Starts the listener and accepts clients until stopping is set, giving each client its
        /// own background thread so several hosts can be served at once. All those threads call
        /// ProcessMessage against the same dispenser list and controller flags.
        /// </summary>
        private void ListenForClients()
        {
            if (tcpListener == null)
            {
                return;
            }
            try
            {
                tcpListener.Start();
            }
            catch (Exception ex)
            {
                Utils.LogMsg("DataPort-ListenForClients", logfile, ex);
                return;
            }

            while (!stopping)
            {
                TcpClient tcpClient;
                try
                {
                    // Blocks until a client connects. Dispose stopping the listener is what
                    // unblocks it.
                    tcpClient = tcpListener.AcceptTcpClient();
                }
                catch when (stopping)
                {
                    // The failed accept was caused by Dispose stopping the listener, so it ends
                    // the loop without logging.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other accept failure is logged and also ends accepting, while client
                    // threads already running carry on.
                    Utils.LogMsg("DataPort-ListenForClients", logfile, ex);
                    break;
                }

                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.IsBackground = true;
                // Client threads are background threads, so they do not keep the process alive.
                clientThread.Start(tcpClient);
            }
        }

        /// <summary>
        /// Serves one TCP client. It reads, answers and logs in a loop until the client
        /// disconnects, a read or write fails, or stopping is set, and then closes the connection.
        /// </summary>
        private void HandleClientComm(object? client)
        {
            if (client == null)
            {
                return;
            }
            TcpClient tcpClient = (TcpClient)client;
            NetworkStream clientStream = tcpClient.GetStream();

            // Each Read result, at most 4096 bytes, is handed on as one message with no carrying
            // over between reads. ProcessMessage finds the frame inside it.
            byte[] buffer = new byte[4096];
            while (!stopping)
            {
                ManageLogFileSize();

                int bytesRead = 0;

                try
                {
                    //blocks until a client sends a message
                    bytesRead = clientStream.Read(buffer, 0, 4096);
                }
                catch
                {
                    //a socket error has occurred
                    break;
                }

                // Read returns zero bytes when the peer has closed its side.
                if (bytesRead == 0)
                {
                    break; //the client has disconnected from the server
                }

                ASCIIEncoding encoder = new ASCIIEncoding();
                // ASCIIEncoding turns any byte above 127 into '?', so such bytes take part in the
                // check digit as '?'.
                string receivedmessage = encoder.GetString(buffer, 0, bytesRead).ToString();

                try
                {
                    Utils.LogMsg("R-> " + receivedmessage, logfile);
                }
                catch { }

                mainscreen?.sendRX(receivedmessage);

                byte[] sendbytes = ProcessMessage(receivedmessage);
                string sendmessage = Encoding.ASCII.GetString(sendbytes);

                try
                {
                    clientStream.Write(sendbytes, 0, sendbytes.Length);
                }
                catch
                {
                    // The client went away before its reply; it is closed below.
                    break;
                }

                try
                {
                    Utils.LogMsg("T-> " + sendmessage, logfile);
                }
                catch { }
                mainscreen?.sendTX(sendmessage);
            }

            // Reached on every loop exit, including shutdown through stopping, so this thread
            // always closes its own connection.
            tcpClient.Close();
        }

        /// <summary>
        /// Sets stopping before releasing anything, so the accept loop treats its coming failure as
        /// a shutdown. It then stops the listener and closes the serial port, which makes their
        /// blocked calls fail and their threads exit. Each release has its own try, so one failure
        /// does not skip the rest. Clearing mainscreen makes any command still in progress answer
        /// NAK at its dispenser lookup.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
            try { tcpListener?.Stop(); } catch { }
            try { sp?.Close(); } catch { }
            try { sp?.Dispose(); } catch { }
            tcpListener = null;
            sp = null;
            mainscreen = null;
        }

        /// <summary>
        /// Checks one received message and returns the reply bytes. The frame runs from the first
        /// STX to the last ETX and is followed by the check-digit character; the body between STX
        /// and ETX is dispatched on its first character. The reply is Utils.ACK or Utils.NAK, a
        /// framed data reply from PrepareMessage, or an empty array for commands that set nothing.
        /// A missing frame, a failed check digit or any exception yields the single byte 21.
        /// </summary>
        private byte[] ProcessMessage(string receivedmessage)
        {
            string sendmessage = string.Empty;

            try
            {
                int stx_index = receivedmessage.IndexOf(Convert.ToChar(2));
                int etx_index = receivedmessage.LastIndexOf(Convert.ToChar(3));

                // Example: "\x02B01" has no ETX and "\x03\x02" has its ETX before the STX, so both
                // return byte 21 at once.
                if (stx_index < 0 || etx_index < 0 || etx_index <= stx_index)
                {
                    return [21];
                }

                string msgwithetx = receivedmessage.Substring(stx_index, etx_index - stx_index + 1);

                // The character after the last ETX is the check digit, so a message that ends on
                // ETX has none and is rejected.
                if (receivedmessage.Length <= etx_index + 1)
                {
                    return [21];
                }

                string msgwithcheckdigit = receivedmessage.Substring(stx_index, etx_index - stx_index + 2);

                // msgwithcheckdigit ends exactly one character after ETX, so GetCheckDigit reads
                // the received check character.
                byte receivedmessagecheckdigit = GetCheckDigit(msgwithcheckdigit);
                byte calculatedcheckdigit = calculateCheckDigit(Encoding.ASCII.GetBytes(msgwithetx));
                //only check for valid check digit if it was originally there and if the one we calculated isn't 0 for sanity check
                if ((calculatedcheckdigit == receivedmessagecheckdigit || receivedmessagecheckdigit == 0) && calculatedcheckdigit != 0)
                {
                    // Body only, without STX and ETX. An empty body makes msgonly[0] throw, and
                    // the outer catch answers with byte 21.
                    string msgonly = receivedmessage.Substring(stx_index + 1, etx_index - stx_index - 1);

                    int dispenserid = 0;
                    decimal maxamt = 0;
                    decimal maxvol = 0;
                    bool populationmodeenabled;
                    bool unattended;

                    // Indices in the cases below are into the body, where index 0 is the command
                    // letter.
                    switch (msgonly[0])
                    {
                        case '!': //Host “Dispenser authorize” message.
                            // Needs a sub-command letter. Only 'A' is handled, and any other
                            // letter is NAKed.
                            if (msgonly.Length < 2)
                            {
                                sendmessage = Utils.NAK;
                            }
                            else
                            {
                                switch (msgonly[1])
                                {
                                    case 'A':
                                        // Layout: characters 2–5 hold the dispenser id, 6 the auth
                                        // type, 7 the population mode digit, 8–17 the maximum
                                        // amount and 18–27 the maximum volume, so at least 28
                                        // characters are needed. Characters 28 and 29 are optional
                                        // extension digits.
                                        if (msgonly.Length < 28)
                                        {
                                            sendmessage = Utils.NAK;
                                            break;
                                        }

                                        dispenserid = Utils.ParseInt(msgonly.Substring(2, 4));
                                        char authtype = msgonly[6];
                                        int populationmode = Utils.ParseInt(msgonly.Substring(7, 1));
                                        // Scaled by the program-wide decimal places. With 2 amount
                                        // decimals, a field parsed as 5000 gives a limit of 50.00.
                                        maxamt = Utils.ParseDecimal(msgonly.Substring(8, 10)) / (decimal)Math.Pow(10, Program.amountDecimalPlaces);
                                        maxvol = Utils.ParseDecimal(msgonly.Substring(18, 10)) / (decimal)Math.Pow(10, Program.volumeDecimalPlaces);
                                        int transactionmop = 0;

                                        // An auth type of '?' marks the extended form, where a
                                        // method of payment takes the place of the price tier.
                                        // Otherwise the auth type digit is the requested tier.
                                        bool hasExtended = authtype == '?';
                                        if (hasExtended && msgonly.Length >= 30)
                                        {
                                            int lowNibble = Utils.ParseInt(msgonly.Substring(28, 1));
                                            int highNibble = Utils.ParseInt(msgonly.Substring(29, 1));
                                            // Character 28 is the low nibble and character 29 the
                                            // high one, so "31" gives (1 << 4) | 3 = 19. If the
                                            // extension is too short, transactionmop stays 0.
                                            transactionmop = (highNibble << 4) | lowNibble;
                                        }

                                        int requestedpricetier = hasExtended ? 0 : Utils.ParseInt(authtype.ToString());
                                        // A non-zero mop or tier turns population mode on and
                                        // unattended off; zero turns population mode off and
                                        // unattended on.
                                        populationmodeenabled = hasExtended ? (transactionmop != 0) : (requestedpricetier != 0);
                                        unattended = hasExtended ? (transactionmop == 0) : (requestedpricetier == 0);

                                        if (mainscreen == null)
                                        {
                                            sendmessage = Utils.NAK;
                                            break;
                                        }

                                        // The first dispenser with the id is used.
                                        Dispenser? d = mainscreen.dispensers.FirstOrDefault(d => d.dispenserid == dispenserid);
                                        if (d == null)
                                        {
                                            sendmessage = Utils.NAK;
                                            break;
                                        }
                                        else
                                        {
                                            // Decimal places are copied from the program settings
                                            // on every authorize, so the dispenser's later reports
                                            // use the same scaling as the limits set here.
                                            d.amountdecimals = Program.amountDecimalPlaces;
                                            d.volumedecimals = Program.volumeDecimalPlaces;
                                            d.pricedecimals = Program.priceDecimalPlaces;

                                            // This AuthDispenser overload takes tier and mop as
                                            // separate arguments; the 'A' command calls a
                                            // different argument list.
                                            sendmessage = d.AuthDispenser(maxamt, maxvol, requestedpricetier, transactionmop, hasExtended, populationmodeenabled, populationmode, unattended) ? Utils.ACK : Utils.NAK;
                                            break;
                                        }
                                    default:
                                        sendmessage = Utils.NAK;
                                        break;
                                }
                            }
                            break;
                        // Body layout: characters 1–2 hold the dispenser id and 3 the hose.
                        // Character 4 is either 'E' for the extended form or the control
                        // character, followed by optional hex fields and the two load fields.
                        case 'A':   //Host “Dispenser authorize” message.
                            dispenserid = Utils.ParseInt(msgonly.Substring(1, 2));

                            int requestedHoseITEM =Utils.ParseInt(msgonly.Substring(3, 1));

                            if (msgonly.Length < 5)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }

                            // 'E' moves the control character to index 5 and fixes each load field
                            // at 10 digits.
                            bool hasExtended2 =msgonly[4] == 'E';
                            int controlPos = hasExtended2 ? 5 : 4;
                            int loadDigits = hasExtended2 ? 10 : 0;

                            if (msgonly.Length <= controlPos)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }

                            // 'X' means the flags follow as two hex digits, instead of the control
                            // character being the flag byte itself.
                            bool prepayControl = msgonly[controlPos] == 'X';

                            byte prepayFlags = 0;
                            int prepayArg = 0;

                            // defaults (normal authorize)
                            populationmodeenabled = false;
                            unattended = false;
                            bool pricetieronly = false;
                            int pricetier = 4;

                            int dataStart = 0;

                            if (prepayControl)
                            {
                                if (!TryReadHexByte(msgonly, controlPos + 1, out prepayFlags))
                                {
                                    sendmessage = Utils.NAK;
                                    break;
                                }

                                // Flag bits: 0x20 population mode, 0x10 unattended, 0x01 tier
                                // only, and bits 1–3 the price tier. Example: "X2B" gives flags
                                // 0x2B, which turns on population mode and tier only, leaves
                                // unattended off, and gives tier (0x2B >> 1) & 7 = 5.
                                populationmodeenabled = (prepayFlags & 0x20) != 0;
                                unattended = (prepayFlags & 0x10) != 0;

                                if (populationmodeenabled)
                                {
                                    // In population mode the next two hex digits are the
                                    // population argument, so the load data start two characters
                                    // later.
                                    if (!TryReadHexByte(msgonly, controlPos + 3, out byte popmode))
                                    {
                                        sendmessage = Utils.NAK;
                                        break;
                                    }

                                    prepayArg = popmode;
                                    dataStart = controlPos + 5;
                                }
                                else
                                {
                                    prepayArg = 0;
                                    dataStart = controlPos + 3;
                                }

                                pricetieronly = (prepayFlags & 0x01) != 0;
                                pricetier = (prepayFlags >> 1) & 0x07;

                                // A 3-bit tier ranges from 0 to 7. Tier 7, the only value above 6
                                // it allows, falls back to 4.
                                if (pricetier < 0) pricetier = 4;
                                if (pricetier > 6) pricetier = 4;

                                // A non-zero population argument forces tier-only authorization.
                                if (populationmodeenabled && prepayArg != 0) pricetieronly = true;
                            }
                            else
                            {
                                // Without 'X', the control character's own code is the flag byte.
                                // For example, '1' (0x31) sets population mode, unattended and
                                // tier only, with tier 0.
                                prepayFlags = (byte)msgonly[controlPos];

                                populationmodeenabled = (prepayFlags & 0x20) != 0;
                                unattended = (prepayFlags & 0x10) != 0;
                                pricetieronly = (prepayFlags & 0x01) != 0;
                                pricetier = (prepayFlags >> 1) & 0x07;

                                if (pricetier < 0) pricetier = 4;
                                if (pricetier > 6) pricetier = 4;

                                dataStart = controlPos + 1;

                                if (populationmodeenabled)
                                {
                                    // In population mode the whole flag byte becomes the argument.
                                    // Since bit 0x20 is set it is never 0 here, and the tier is
                                    // left at -1 for the load amounts to decide.
                                    prepayArg = prepayFlags & 0xFF;
                                    pricetieronly = prepayArg != 0;
                                    pricetier = -1;
                                }
                                else
                                {
                                    prepayArg = 0;
                                }
                            }

                            Dispenser? d1 = null;

                            if (mainscreen == null)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }

                            // Stops at the first dispenser with the id, which the 'B' to 'J'
                            // lookups do not do.
                            foreach (Dispenser di in mainscreen.dispensers)
                            {
                                if (di.dispenserid == dispenserid)
                                {
                                    di.amountdecimals = Program.amountDecimalPlaces;
                                    di.volumedecimals = Program.volumeDecimalPlaces;
                                    di.pricedecimals = Program.priceDecimalPlaces;

                                    d1 = di;
                                    break;
                                }
                            }
                            if (d1 == null)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }

                            // Without 'E', the field width follows the remaining length. Twenty or
                            // more characters give two 10-digit fields, 12 to 19 give two 6-digit
                            // fields, and fewer are NAKed. Example: 12 remaining characters
                            // "001000000000" give amount "001000" and volume "000000".
                            if (loadDigits == 0)
                            {
                                int remaining = msgonly.Length - dataStart;

                                if (remaining >= 20)
                                {
                                    loadDigits = 10;
                                }
                                else if (remaining >= 12)
                                {
                                    loadDigits = 6;
                                }
                                else
                                {
                                    sendmessage = Utils.NAK;
                                    break;
                                }
                            }
                            else if (msgonly.Length - dataStart < loadDigits * 2)
                            {
                                // The extended form needs both 10-digit fields in full.
                                sendmessage = Utils.NAK;
                                break;
                            }

                            maxamt = Utils.ParseDecimal(msgonly.Substring(dataStart, loadDigits));
                            maxvol = Utils.ParseDecimal(msgonly.Substring(dataStart + loadDigits, loadDigits));
                            maxamt = maxamt / (decimal)Math.Pow(10, Program.amountDecimalPlaces);
                            maxvol = maxvol / (decimal)Math.Pow(10, Program.volumeDecimalPlaces);

                            // Only the non-'X' population path leaves the tier at -1. Amount-only
                            // loads then get tier 0, volume-only loads tier 2, and anything else
                            // tier 4.
                            if (!prepayControl && populationmodeenabled && pricetier < 0)
                            {
                                if (maxamt > 0m && maxvol == 0m) pricetier = 0;
                                else if (maxvol > 0m && maxamt == 0m) pricetier = 2;
                                else pricetier = 4;
                            }

                            // Keeps the tier within 0–6 before it reaches AuthDispenser, with 4 as
                            // the fallback.
                            if (pricetier < 0) pricetier = 4;
                            if (pricetier > 6) pricetier = 4;

                            int nozzle = 0;
                            // Population mode ignores the hose digit and leaves nozzle at 0.
                            // Outside population mode, only hoses 1–8 select a nozzle.
                            if (!populationmodeenabled)
                            {
                                if (requestedHoseITEM >= 1 && requestedHoseITEM <= 8) nozzle = requestedHoseITEM;
                            }

                            // A locked dispenser accepts only a nozzle whose bit (nozzle - 1) is
                            // set in its mask. With mask 5 (hoses 1 and 3), nozzle 3 passes and
                            // nozzle 2 is NAKed. A zero mask or nozzle 0 skips the check.
                            if (d1.multihoselock)
                            {
                                int mask = d1.multihosemask;
                                if (mask != 0 && nozzle > 0)
                                {
                                    if ((mask & (1 << (nozzle - 1))) == 0)
                                    {
                                        sendmessage = Utils.NAK;
                                        break;
                                    }
                                }
                            }

                            // Outside population mode, requireNozzle is true when hose 0 is given
                            // without tier only. In population mode, it is true when the argument
                            // is 0.
                            bool requireNozzle = (!populationmodeenabled && requestedHoseITEM == 0 && !pricetieronly) || (populationmodeenabled && prepayArg == 0);

                            // Only the boolean result of AuthDispenser decides between ACK and
                            // NAK.
                            sendmessage = d1.AuthDispenser(maxamt, maxvol, nozzle, prepayArg, populationmodeenabled, pricetieronly, pricetier, requireNozzle) ? Utils.ACK : Utils.NAK;
                            break;

                        // Body: characters 1–2 hold the dispenser id, followed by letters that
                        // choose the request. The lookup loop keeps the last dispenser with the
                        // id.
                        case 'B':   //“status request” message
                            dispenserid = Utils.ParseInt(msgonly.Substring(1, 2));
                            Dispenser? d2 = null;
                            if (mainscreen == null)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }
                            else
                            {
                                foreach (Dispenser di in mainscreen.dispensers)
                                {
                                    if (di.dispenserid == dispenserid)
                                    {
                                        d2 = di;
                                    }
                                }
                                if (d2 == null)
                                {
                                    sendmessage = Utils.NAK;
                                    break;
                                }

                                // The letters are searched anywhere in the body, in the order C,
                                // R, E. A body containing both "C" and "E" is therefore a cancel,
                                // and a body with none of them gets an empty reply.
                                if (msgonly.Contains("C")) //cancel request
                                {
                                    // A cancel resets the sale, authorization and multi-hose lock
                                    // fields directly on the dispenser, without calling any of its
                                    // methods.
                                    d2.saleready = false;
                                    d2.authorized = false;
                                    d2.armed = false;
                                    d2.currenttransactionmop = 0;
                                    d2.currenttransactionprice = 0;
                                    d2.multihoselock = false;
                                    d2.multihosemask = 0;
                                    sendmessage = Utils.ACK;
                                    break;

                                }
                                else if (msgonly.Contains("R")) //return completed sales information
                                {
                                    // Amounts are sent as implied-decimal integers. Example: 12.34
                                    // with 2 decimals becomes 1234 and is formatted as "001234".
                                    decimal amt0 = d2.currentamount * (decimal)Math.Pow(10, d2.amountdecimals);
                                    string amt = amt0.ToString("000000");
                                    decimal vol0 = d2.currentvolume * (decimal)Math.Pow(10, d2.volumedecimals);
                                    string vol = vol0.ToString("000000");

                                    // Reported hose: the transaction hose if it is 1–8, otherwise
                                    // the selected hose if it is 1–8, otherwise the lowest hose
                                    // set in the multi-hose mask, otherwise 1. Example: mask 12
                                    // (hoses 3 and 4) gives hose 3.
                                    nozzle = d2.currenttransactionhose;
                                    if (nozzle < 1 || nozzle > 8)
                                    {
                                        if (d2.selectedhose >= 1 && d2.selectedhose <= 8) nozzle = d2.selectedhose;
                                        else if (d2.multihosemask != 0)
                                        {
                                            for (int i = 1; i <= 8; i++)
                                            {
                                                if ((d2.multihosemask & (1 << (i - 1))) != 0)
                                                {
                                                    nozzle = i;
                                                    break;
                                                }
                                            }
                                            if (nozzle < 1) nozzle = 1;
                                        }
                                        else nozzle = 1;
                                    }

                                    // Reply: two-digit id, hose, method of payment, six-digit
                                    // amount and six-digit volume, framed by PrepareMessage.
                                    sendmessage = d2.dispenserid.ToString("00") + nozzle.ToString() + d2.currenttransactionmop.ToString() + amt + vol;
                                    sendmessage = PrepareMessage(sendmessage);
                                    break;
                                }
                                else if (msgonly.Contains("E")) // extended
                                {
                                    sendmessage = d2.dispenserid.ToString("00");
                                    // Every character from the first 'E' onward requests a field.
                                    // Fields are appended after the two-digit id in the order
                                    // asked, and a letter with no case, including the 'E' itself,
                                    // adds nothing.
                                    int startpos = msgonly.IndexOf("E", StringComparison.Ordinal);
                                    string cursorcommand = msgonly.Substring(startpos);
                                    foreach (char c in cursorcommand)
                                    {
                                        switch (c)
                                        {
                                            // These letters are accepted but add no field.
                                            case 'N': continue;
                                            case 'O': continue;
                                            case 'Q': continue;
                                            case 'R': continue;
                                            case 'U': continue;
                                            case 'H':
                                                nozzle = d2.currenttransactionhose;
                                                if (nozzle < 1 || nozzle > 8)
                                                {
                                                    if (d2.selectedhose >= 1 && d2.selectedhose <= 8) nozzle = d2.selectedhose;
                                                    else if (d2.multihosemask != 0)
                                                    {
                                                        for (int i = 1; i <= 8; i++)
                                                        {
                                                            if ((d2.multihosemask & (1 << (i - 1))) != 0)
                                                            {
                                                                nozzle = i;
                                                                break;
                                                            }
                                                        }
                                                        if (nozzle < 1) nozzle = 1;
                                                    }
                                                    else nozzle = 1;
                                                }
                                                sendmessage = sendmessage + "H" + nozzle.ToString();
                                                continue;
                                            case 'M': sendmessage = sendmessage + "M" + d2.selectedmop.ToString(); continue;
                                            // Amount and volume are sent as ten-digit
                                            // implied-decimal integers, and the price below as six
                                            // digits.
                                            case '$': sendmessage = sendmessage + "$" + (d2.currentamount * (decimal)Math.Pow(10, d2.amountdecimals)).ToString("0000000000"); continue;
                                            case 'V': sendmessage = sendmessage + "V" + (d2.currentvolume * (decimal)Math.Pow(10, d2.volumedecimals)).ToString("0000000000"); continue;
                                            case 'P':
                                                sendmessage = sendmessage + "P" + ((d2.currenttransactionprice) * (decimal)Math.Pow(10, d2.pricedecimals)).ToString("000000");
                                                continue;
                                            // The status bytes are in whatever form the
                                            // dispenser's getStatusBytes builds.
                                            case 'S': sendmessage = sendmessage + "S" + d2.getStatusBytes(); continue;
                                            case 'T':
                                                decimal casha = 0, credita = 0, volumea = 0;
                                                Dispenser di4 = d2;
                                                // Sums the first six entries of each per-hose totals
                                                // array. The sums are sent as volume, credit and
                                                // cash, ten digits each.
                                                for (int i = 0; i < 6; i++)
                                                {
                                                    casha = casha + di4.totalcashsales[i];
                                                    credita = credita + di4.totalcreditsales[i];
                                                    volumea = volumea + di4.totalvolumedispensed[i];
                                                }
                                                sendmessage = sendmessage + "T" + (volumea * (decimal)Math.Pow(10, di4.volumedecimals)).ToString("0000000000") + (credita * (decimal)Math.Pow(10, di4.amountdecimals)).ToString("0000000000") + (casha * (decimal)Math.Pow(10, di4.amountdecimals)).ToString("0000000000");
                                                continue;
                                            case 'L':
                                                // Formats with group separators, then strips them
                                                // together with the decimal point to get an
                                                // implied-decimal digit string. The invariant
                                                // culture gives the '.' and ',' stripped here.
                                                string amt = d2.authorizedamount.ToString("N" + d2.amountdecimals.ToString(), System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").Replace(",", "");
                                                // Example: 12.5 with 2 decimals formats as "12.50",
                                                // strips to "1250" and pads to "001250". A value
                                                // needing more than six digits is sent longer.
                                                sendmessage = sendmessage + "L" + amt.PadLeft(6, '0'); continue;
                                        }
                                    }
                                    sendmessage = PrepareMessage(sendmessage);
                                    break;
                                }
                            }

                            break;

                        case 'C':   //“dispenser Pause” message.
                            // Answered with ACK only if StopDispenser reports success; an unknown
                            // id is NAKed.
                            dispenserid = Utils.ParseInt(msgonly.Substring(1, 2));
                            d2 = null;
                            if (mainscreen == null)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }

                            foreach (Dispenser di in mainscreen.dispensers)
                            {
                                if (di.dispenserid == dispenserid)
                                {
                                    d2 = di;
                                }
                            }
                            if (d2 != null)
                            {
                                if (d2.StopDispenser())
                                {
                                    sendmessage = Utils.ACK;
                                }
                                else
                                {
                                    sendmessage = Utils.NAK;
                                }
                            }
                            else
                            {
                                sendmessage = Utils.NAK;
                            }

                            break;

                        case 'D':   //“dispenser continue” messag
                            // Uses the same lookup as the pause case and answers from the result
                            // of ResumeDispenser.
                            dispenserid = Utils.ParseInt(msgonly.Substring(1, 2));
                            d2 = null;
                            if (mainscreen == null)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }

                            foreach (Dispenser di in mainscreen.dispensers)
                            {
                                if (di.dispenserid == dispenserid)
                                {
                                    d2 = di;
                                }
                            }
                            if (d2 != null)
                            {
                                if(d2.ResumeDispenser())
                                {
                                    sendmessage = Utils.ACK;
                                }
                                else
                                {
                                    sendmessage = Utils.NAK;
                                }
                                
                            }
                            else
                            {
                                sendmessage = Utils.NAK;
                            }

                            break;

                        // Accepted without changing any dispenser.
                        case 'E':   //“Everything off” message
                            sendmessage = Utils.ACK;
                            break;

                        case 'F':   //“Default status” message

                            // Only the "FE" form is answered; any other 'F' body gets an empty
                            // reply.
                            if (msgonly.Length > 1 && msgonly[1] == 'E')
                            {
                                int statusbyte1 = 0;
                                int statusbyte2 = 0;

                                if (evenmodeactive)
                                {
                                    // Each status byte fits in one hex digit. The first can reach
                                    // 8+2+1 = 11 ("B") and the second 8+4+1 = 13 ("D"). At
                                    // start-up, with only requiresconfiguration set, the pair is
                                    // "04".
                                    statusbyte1 += 8;
                                }
                                if (cardreaderstatuschanged)
                                {
                                    statusbyte1 += 2;
                                }
                                if (communicationdownforallpumps)
                                {
                                    statusbyte1 += 1;
                                }

                                if (errorinqueue)
                                {
                                    statusbyte2 += 8;
                                }
                                if (requiresconfiguration)
                                {
                                    statusbyte2 += 4;
                                }
                                if (emergencystopsent)
                                {
                                    statusbyte2 += 1;
                                }

                                // Format "X" gives upper-case hex with no padding, which is enough
                                // because each value stays below 16.
                                string controllerstatumessage = statusbyte1.ToString("X"); //convert to hex
                                string controllerstatumessage2 = statusbyte2.ToString("X"); //convert to hex

                                sendmessage = controllerstatumessage + controllerstatumessage2;

                                if (mainscreen != null)
                                {
                                    // Appends status bytes for ids 1 to 32 in id order, whatever
                                    // order the list has. Dispensers with other ids are left out,
                                    // and two dispensers sharing an id both appear.
                                    for (int di = 1; di <= 32; di++)
                                    {
                                        foreach (Dispenser d in mainscreen.dispensers)
                                        {
                                            if (d.dispenserid == di)
                                            {
                                                sendmessage += d.getStatusBytes();
                                            }
                                        }
                                    }
                                }

                                sendmessage = PrepareMessage(sendmessage);
                            }
                            
                            break;

                        case 'G':   //“Dispenser level status” message
                            // Leaves the reply empty, so the host receives no bytes.
                            break;

                        case 'H':   //“Miscellaneous” messag
                            sendmessage = Utils.ACK;
                            break;

                        case 'I':   //“Request totals for hose” message
                            // Body: characters 1–2 hold the dispenser id and 3 the hose. A hose
                            // above 8 leaves the reply empty, and hose 0 reports hose 1.
                            dispenserid = Utils.ParseInt(msgonly.Substring(1, 2));
                            int hoseid = Utils.ParseInt(msgonly.Substring(3, 1));
                            if (hoseid > 8)
                            {
                                break;
                            }
                            else if(hoseid == 0) //send totsl for hose id 1
                            {
                                hoseid = 1;
                            }

                            d2 = null;
                            if (mainscreen == null)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }

                            foreach (Dispenser di in mainscreen.dispensers)
                            {
                                if (di.dispenserid == dispenserid)
                                {
                                    d2 = di;
                                }
                            }

                            if (d2 != null)
                            {
                                // Indexed by hose - 1, so hose 8 reads entry 7 of each totals
                                // array.
                                decimal volumetotals0 = d2.totalvolumedispensed[hoseid - 1] * (decimal)Math.Pow(10, d2.volumedecimals);
                                string volumetotals =volumetotals0.ToString("0000000000");

                                decimal creditsales0 = d2.totalcreditsales[hoseid - 1] * (decimal)Math.Pow(10, d2.amountdecimals);
                                string creditsales = creditsales0.ToString("0000000000");

                                decimal cashsales0 = d2.totalcashsales[hoseid - 1] * (decimal)Math.Pow(10, d2.amountdecimals);
                                string cashsales = cashsales0.ToString("0000000000");

                                // Reply: two-digit id, hose, the literal "3", then volume, credit
                                // sales and cash sales as ten-digit implied-decimal integers.
                                sendmessage = d2.dispenserid.ToString("00")+hoseid.ToString()+"3"+ volumetotals + creditsales+cashsales;
                                sendmessage = PrepareMessage(sendmessage);
                            }
                            else
                            {
                                sendmessage = Utils.NAK;
                            }
                            break;

                        case 'J':   //“Price or level change” message
                            // Cleared before the dispenser lookup, so even a NAKed price change
                            // turns off the configuration flag in later status replies.
                            requiresconfiguration = false;
                            dispenserid = Utils.ParseInt(msgonly.Substring(1, 2));
                            hoseid = Utils.ParseInt(msgonly.Substring(3, 1));
                            if (hoseid == 0)
                            {
                                hoseid = 1;
                            }

                            d2 = null;
                            if (mainscreen == null)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }

                            foreach (Dispenser di in mainscreen.dispensers)
                            {
                                if (di.dispenserid == dispenserid)
                                {
                                    d2 = di;
                                }
                            }
                            if (d2 == null)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }
                            else
                            {
                                // Characters 5–10 and 11–16 are two six-digit prices, both scaled
                                // by the price decimals. With 3 decimals, a field parsed as 1499
                                // gives 1.499.
                                decimal newamount = Utils.ParseDecimal(msgonly.Substring(5, 6));
                                decimal newvolume = Utils.ParseDecimal(msgonly.Substring(11, 6));

                                newamount = newamount / (decimal)Math.Pow(10, d2.pricedecimals);
                                newvolume = newvolume / (decimal)Math.Pow(10, d2.pricedecimals);

                                // Hose 0 has already been mapped to 1 above.
                                d2.SetPrice(newamount, newvolume, hoseid);

                                sendmessage = Utils.ACK;
                            }

                            break;
                            
                        case 'K':   //“Price Start Test” message
                            break;

                        case 'L':   //“Price End Test” message
                            break;

                        case 'M':   //“clear configuration” message
                            sendmessage = Utils.ACK;
                            break;

                        case 'N':   //Host “Dispenser deauthorize” message.
                            if (mainscreen == null)
                            {
                                sendmessage = Utils.NAK;
                                break;
                            }
                            dispenserid = Utils.ParseInt(msgonly.Substring(1, 2));
                            // The first dispenser with the id is used. Hose selection and the
                            // multi-hose lock are cleared only when Deauthorize succeeds.
                            d2 = mainscreen.dispensers.FirstOrDefault(d => d.dispenserid == dispenserid);

                            if (d2?.Deauthorize() == true)
                            {
                                d2.multihoselock = false;
                                d2.multihosemask = 0;
                                d2.currenttransactionhose = 0;
                                d2.selectedhose = 0;
                                sendmessage = Utils.ACK;
                            }
                            else
                            {
                                sendmessage = Utils.NAK;
                            }

                            break;

                        case 'R':   //Information request” message.
                            sendmessage = Utils.NAK;
                            break;

                        case 'T':   //Test mode” messag
                            sendmessage = Utils.ACK;
                            break;

                        case 'Z':   //System revision
                            sendmessage = Utils.ACK;
                            break;

                        // These commands leave the reply empty, so the host receives no bytes.
                        case 'O':   //"Read real time clock" message.
                            break;

                        case 'P':   //”Write real time clock" message.
                            break;

                        case 'Q':   //"Read system parameters" message.
                            break;

                        case 'S':   //"Write system parameters" message.
                            break;

                        case 'U':   //"Read dispenser parameters" message.
                            break;

                        case 'V':   //"Write dispenser parameters" message.
                            break;

                        case 'W':   //"Read dispenser Text" message.
                            break;

                        case 'X':     //"Write dispenser Text" message.
                            break;

                        case 'Y':   //"Read ranging firmware revisions" message.
                            break;

                    }
                    // An empty sendmessage becomes an empty array here, not byte 21.
                    return Encoding.ASCII.GetBytes(sendmessage);
                    
                }
            }
            catch (Exception ex)
            {
                
            }
            // Reached when the check digit fails, when the computed check digit is 0, or when any
            // exception is thrown while parsing, such as a body shorter than the indices it reads.
            return [21];
        }

        /// <summary>
        /// Returns the code of the last character. An empty string, or a character above 255, makes
        /// the conversion throw and yields 0, which ProcessMessage treats as no check digit.
        /// </summary>
        private byte GetCheckDigit(string message)
        {
            try
            {
                return Convert.ToByte(message[message.Length - 1]);
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Rotates the log once it passes 5,000,000 bytes. The bak5 backup is deleted, each other
        /// backup moves up one number, and the current log becomes bak1. Errors are ignored, so a
        /// failed rotation is tried again on the next call. The serial loop calls it on each poll
        /// and each client thread calls it on each read.
        /// </summary>
        private void ManageLogFileSize()
        {
            try
            {
                if (File.Exists(logfile))
                {
                    FileInfo fileinfo = new FileInfo(logfile);

                    if (fileinfo.Length > 5000000)
                    {
                        // Moves run oldest first, so each rename targets a name that has just been
                        // freed.
                        if (File.Exists("dataport.txt.bak5")) File.Delete("dataport.txt.bak5");
                        if (File.Exists("dataport.txt.bak4")) File.Move("dataport.txt.bak4", "dataport.txt.bak5");
                        if (File.Exists("dataport.txt.bak3")) File.Move("dataport.txt.bak3", "dataport.txt.bak4");
                        if (File.Exists("dataport.txt.bak2")) File.Move("dataport.txt.bak2", "dataport.txt.bak3");
                        if (File.Exists("dataport.txt.bak1")) File.Move("dataport.txt.bak1", "dataport.txt.bak2");
                        if (File.Exists(logfile)) File.Move(logfile, "dataport.txt.bak1");
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Adds the bytes modulo 256, negates the sum in two's complement and keeps the low 7 bits.
        /// Example: STX, "B01" and ETX add up to 2+66+48+49+3 = 168. 0 - 168 wraps to 88, and 88
        /// &amp; 0x7F is 88, the character 'X'. Starting from the first byte gives the same sum as
        /// starting from 0, and an empty array gives 0.
        /// </summary>
        private byte calculateCheckDigit(byte[] bytes)
        {
            byte checkDigit = 0;
            try
            {
                bool first = true;
                foreach (byte b in bytes)
                {
                    if (first)
                    {
                        checkDigit = b;
                        first = false;
                    }
                    else
                    {
                        checkDigit += b;
                    }
                }
                // The byte additions above wrap at 256 in the default unchecked context. After
                // negation and masking, adding the check digit to the byte sum gives a multiple of
                // 128.
                checkDigit = (byte)(0 - checkDigit);

                checkDigit &= 0x7f;
            }
            catch (Exception ex)
            {

            }
            return checkDigit;
        }

        /// <summary>
        /// Frames a reply body as STX, body, ETX and check digit, with the check digit computed
        /// over STX through ETX. It then puts Utils.ACK in front of the frame. When the check digit
        /// is 16, a '1' character is appended after it.
        /// </summary>
        private string PrepareMessage(string message)
        {
            message = Convert.ToChar(2) + message + Convert.ToChar(3);
            byte checkdigit = calculateCheckDigit(Encoding.ASCII.GetBytes(message));
            message = message + Convert.ToChar(checkdigit);
            message = Utils.ACK + message;

            if(checkdigit == 16)
            {
                message += "1";
            }

            return message;    
        }
        /// <summary>
        /// Gives the value 0–15 of a hex digit in either case, or -1 for any other character.
        /// </summary>
        internal static int HexDigitValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return 10 + (c - 'A');
            if (c >= 'a' && c <= 'f') return 10 + (c - 'a');
            return -1;
        }

        /// <summary>
        /// Reads two hex digits at index and index + 1, high digit first, so "2B" gives 0x2B = 43.
        /// It returns false, leaving value at 0, if fewer than two characters remain or either
        /// character is not hex.
        /// </summary>
        internal static bool TryReadHexByte(string s, int index, out byte value)
        {
            value = 0;
            if (index + 1 >= s.Length) return false;
            int hi = HexDigitValue(s[index]);
            int lo = HexDigitValue(s[index + 1]);
            if (hi < 0 || lo < 0) return false;
            value = (byte)((hi << 4) | lo);
            return true;
        }

        /// <summary>
        /// Same bit values as the 0x10 unattended and 0x20 population-mode tests in the 'A'
        /// parsing.
        /// </summary>
        private const byte FLAG_SIG_SINGLE = 0x10;
        private const byte FLAG_SIG_MASK = 0x20;

    }

}
