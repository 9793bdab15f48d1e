/*
 * Serves short text commands on TCP port 10005 that read or change the simulated dispensers held
 * by the main window. The constructor starts a background thread that accepts clients and gives
 * each one its own background thread. That thread treats every read as one command, logs it,
 * passes it to ProcessMessage and writes back the reply. ProcessMessage picks a handler by the
 * command's first character, and each handler acts on the first dispenser in the main window's
 * list whose id matches. Dispose sets the shared stopping flag and stops the listener, which ends
 * the accept loop.
 */
using Avalonia.Controls;
using AlteRel;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PumpSimulator
{
    internal class DispenserCommandsPort : IDisposable
    {
        /// <summary>
        /// Set to true only by Dispose; volatile so the accept and client threads see the change
        /// without locking.
        /// </summary>
        private volatile bool stopping;
        private string logfile = "dispcommands.log";

        private TcpListener? tcpListener
        {
            get;
            set;
        }

        private Thread? listenThread
        {
            get;
            set;
        }

        /// <summary>
        /// Source of the dispenser list and receiver of the traffic text; after Dispose clears it,
        /// handlers return NAK or an empty display reply.
        /// </summary>
        private PumpSimulator.Views.MainWindow? mainscreen
        {
            get;
            set;

        }
        public DispenserCommandsPort(PumpSimulator.Views.MainWindow? mainscreen)
        {
            this.mainscreen = mainscreen;
            // Listens on every local interface; the port is bound later on the listener thread, so
            // a port already in use does not throw here.
            tcpListener = new TcpListener(IPAddress.Any, 10005);
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.IsBackground = true;
            listenThread.Start();
        }
        /// <summary>
        /// Binds the port, then accepts clients until stopping is set, starting a background thread
        /// for each client.
        /// </summary>
        private void ListenForClients()
        {
            if (tcpListener == null) return;
            try
            {
                tcpListener.Start();
            }
            catch (Exception ex)
            {
                // A port already in use is logged instead of ending the program.
                Utils.LogMsg("DispenserCommandsPort", logfile, ex);
                return;
            }
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    // Dispose stops the listener, which makes this blocking call throw; because
                    // stopping is already set, the filtered catch returns without logging.
                    client = tcpListener.AcceptTcpClient();
                }
                catch when (stopping)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Utils.LogMsg("DispenserCommandsPort", logfile, ex);
                    return;
                }

                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.IsBackground = true;
                clientThread.Start(client);
            }
        }

        /// <summary>
        /// Each Read result is taken as one whole command and gets exactly one reply; nothing here
        /// joins a command across reads or splits several commands out of one read.
        /// </summary>
        private void HandleClientComm(object? client)
        {
            TcpClient? tcpClient = client as TcpClient;
            if (tcpClient == null) return;
            NetworkStream clientStream = tcpClient.GetStream();
            byte[] message = new byte[4096];

            // stopping is checked only between reads, so after Dispose an open session ends once
            // its next read returns.
            while (!stopping)
            {
                int bytesRead = 0;

                try
                {
                    bytesRead = clientStream.Read(message, 0, 4096);
                }
                catch
                {
                    //socket was closed - a normal client disconnect
                    break;
                }

                if (bytesRead == 0)
                {
                    //client closed the connection
                    break;
                }

                ASCIIEncoding encoder = new ASCIIEncoding();
                string msg = encoder.GetString(message, 0, bytesRead).ToString();

                // Logging failures are swallowed so that they do not end the session.
                try
                {
                    Utils.LogMsg("R-> " + msg, logfile);
                }
                catch { }

                mainscreen?.sendDCRX(msg);

                // The reply is never null: bad or short input yields the one-byte reply from
                // ProcessMessage's catch.
                byte[] x=ProcessMessage(msg);

                // Decoded copy of the reply, used only for the log and the window.
                string x1 = Encoding.ASCII.GetString(x);


                try
                {
                    clientStream.Write(x, 0, x.Length);
                }
                catch
                {
                    // The client went away before its reply; it is closed below.
                    break;
                }
                try
                {
                    Utils.LogMsg("T-> " + x1, logfile);
                }
                catch { }

                mainscreen?.sendDCTX(x1);

            }

            tcpClient.Close();
        }

        public void Dispose()
        {
            stopping = true;
            try { tcpListener?.Stop(); } catch { }
            tcpListener = null;
            // Once this is null, commands still arriving on open sessions can no longer reach the
            // dispenser list.
            mainscreen = null;
        }

        private  byte[] ProcessMessage(string receivedmessage)
        {
            try
            {
                string o = receivedmessage.Trim();
                string x = string.Empty;
                int dispid = 0;
                int hose = 0;
                int mop = 0;

                bool success=false;
                switch (o[0])
                {
                    case 'D':
                        dispid = Utils.ParseInt(o.Substring(1, 2));
                        // The display text is sent as it is, with no ACK; an unknown dispenser
                        // gives an empty reply of zero bytes.
                        return Encoding.ASCII.GetBytes(GetDisplayData(dispid));
                    case 'F':
                        dispid = Utils.ParseInt(o.Substring(1, 2));
                        // Example: "F01150" gives id text "01" and flow text "150"; a flow above
                        // 100 is capped to 100 before it is stored.
                        int p = Utils.ParseInt(o.Substring(3, 3));
                        if (p > 100) p = 100;
                        success = SetDispenserFlow(dispid, p);
                        break;
                    case 'H':
                        dispid = Utils.ParseInt(o.Substring(1, 2));
                        // Example: "H0123" takes the hose from "2" and the method of payment from
                        // "3", one character each.
                        hose = Utils.ParseInt(o.Substring(3, 1));
                        mop = Utils.ParseInt(o.Substring(4, 1));
                        success = SelectHose(dispid, hose, mop);
                        break;
                    case 'J':
                        dispid = Utils.ParseInt(o.Substring(1, 2));
                        success = JumpToFinalAmount(dispid);
                        break;
                    case 'O':
                        dispid = Utils.ParseInt(o.Substring(1, 2));
                        success = AllowOverrun(dispid);
                        break;
                    case 'E':
                        break;
                    case 'G':
                        break;
                    case 'I':
                        break;
                    default:
                        break;
                }

                if (success)
                {
                    x = Utils.ACK;
                }
                else
                {
                    x = Utils.NAK;
                }

                return Encoding.ASCII.GetBytes(x);
            }
            catch (Exception ex)
            {
                byte[] z = new byte[1];
                z[0] = 0x15;
                return z;
            }
        }


        //makes a dispenser jump to the final amount
        private bool JumpToFinalAmount(int dispenserId)
        {
            try
            {
                // Only the first dispenser with a matching id is changed; a null window makes this
                // loop throw, and the catch then returns false.
                foreach (Models.Dispenser d in mainscreen.dispensers)
                {
                    if (d.dispenserid == dispenserId)
                    {
                        d.jumptofinal = true;
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                return false;
            }

            return false;
        }

        //selects the hose and method of payment on a dispenser
        private bool SelectHose(int dispenserId, int hose, int mop)
        {
            try
            {
                foreach (Models.Dispenser d in mainscreen.dispensers)
                {
                    if (d.dispenserid == dispenserId)
                    {
                        d.selectedhose = hose;
                        d.selectedmop = mop;
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                return false;
            }

            return false;
        }
        //allows a dispenser to overrun
        private bool AllowOverrun(int dispenserId)
        {
            try
            {
                foreach (Models.Dispenser d in mainscreen.dispensers)
                {
                    if (d.dispenserid == dispenserId)
                    {
                        d.allowoverrun = true;
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                return false;
            }

            return false;
        }



        //returns the current display data for a dispenser
        private string GetDisplayData(int dispenserId)
        {
            try
            {
                // Uses the null-conditional operator, so a missing window returns an empty string,
                // just as an unknown id does.
                Models.Dispenser? x = mainscreen?.dispensers.Find(d => d.dispenserid == dispenserId);
                if (x==null) return string.Empty;

                // Example: with 2 amount decimals, an amount of 1234.5 under en-US gives
                // "A1,234.50", because the N format adds group separators from the current
                // culture; a flow of 7 gives "F007".
                string s="A" + x.currentamount.ToString("N" + x.amountdecimals.ToString()) + "|V" + x.currentvolume.ToString("N" + x.volumedecimals.ToString()) + "|P" +
                    x.currenttransactionprice.ToString("N" + x.pricedecimals.ToString()) +
                    "|H" + x.currenttransactionhose.ToString() +
                           "|M" + x.currenttransactionmop.ToString() + "|F" + x.selectedflowrate.ToString("000");
                return s;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        //sets the flow rate percentage of a dispenser
        private bool SetDispenserFlow(int dispenserId, int flowpercent)
        {
            try
            {
                foreach (Models.Dispenser d in mainscreen.dispensers)
                {
                    if (d.dispenserid == dispenserId)
                    {
                        // Stores the value that ProcessMessage has already capped at 100.
                        d.selectedflowrate = flowpercent;
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                return false;
            }

            return false;
        }

    }
}
