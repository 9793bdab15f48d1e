/*
 * Runs a TCP service on port 10003 of every local interface that logs what clients send and
 * acknowledges each read. The constructor creates the listener and starts a background thread.
 * That thread binds the port and accepts clients, giving each its own background thread. A client
 * thread decodes each read as ASCII, appends it with a timestamp to configport.txt, and replies
 * with one 0x06 byte. Dispose sets the volatile stopping flag and stops the listener; the accept
 * loop and the client loops check the flag between operations.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace PumpSimulator
{
    class ConfigPort : System.IDisposable
    {
        TcpListener		tcpListener;
        Thread			listenThread;
        /// <summary>
        /// Written by Dispose and read by the listening thread and every client thread; volatile
        /// makes each loop see the change without a lock.
        /// </summary>
        private	volatile	bool	stopping;


        public ConfigPort()
        {
            try
            {
                tcpListener = new TcpListener(IPAddress.Any, 10003);
                this.listenThread = new Thread(new ThreadStart(ListenForClients));
                this.listenThread.IsBackground = true;
                this.listenThread.Start();
            }
            catch (Exception e)
            {
                File.AppendAllText("configport.txt", e.Message + e.StackTrace + e.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
                return;

            }
        }

        private void ListenForClients()
        {
            try
            {
                // The socket binds and listens here, on this thread, rather than in the
                // constructor; if Dispose has already cleared the field, nothing starts.
                tcpListener?.Start();
            }
            catch (Exception e)
            {
                // A port already in use is logged, as the constructor logs its failures.
                File.AppendAllText("configport.txt", e.Message + " " + e.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
                return;
            }

            while (!stopping)
            {
                TcpClient client;
                try
                {
                    if (tcpListener == null)
                        return;
                    client = tcpListener.AcceptTcpClient();
                }
                catch when (stopping)
                {
                    return;
                }
                catch (Exception e)
                {
                    // Any other accept failure ends the loop, so this instance accepts no further
                    // clients.
                    File.AppendAllText("configport.txt", e.Message + " " + e.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
                    return;
                }

                // Each client gets its own thread, with no limit on their number.
                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.IsBackground = true;
                clientThread.Start(client);
            }
        }

        private void HandleClientComm(object client)
        {
            TcpClient tcpClient = client as TcpClient;
            if (tcpClient == null)
                return;

            try
            {
                NetworkStream clientStream = tcpClient.GetStream();
                // A read returns at most 4096 bytes of whatever has arrived, so one message may
                // span several reads, each logged and acknowledged on its own; for example, 6000
                // bytes could arrive as 4096 and 1904, giving two log lines and two ACKs.
                byte[] message = new byte[4096];
                int bytesRead;

                while (!stopping)
                {
                    bytesRead = 0;
                    try
                    {
                        bytesRead = clientStream.Read(message, 0, 4096);
                    }
                    catch
                    {
                        break;
                    }
                    // Zero bytes means the client closed its side.
                    if (bytesRead == 0)
                        break;

                    ASCIIEncoding encoder = new System.Text.ASCIIEncoding();
                    string result = encoder.GetString(message, 0, bytesRead).ToString();

                    try
                    {
                        File.AppendAllText("configport.txt", "R-> " + result + " " + DateTime.Now.ToString() + Environment.NewLine);
                    }
                    catch
                    {
                    }

                    byte[] sendback = { 0x06 };
                    clientStream.Write(sendback, 0, sendback.Length);
                    try
                    {
                        File.AppendAllText("configport.txt", "T-> ACK " + DateTime.Now.ToString() + Environment.NewLine);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Also catches a failed ACK write. A log failure here is ignored too, so the client
                // is still closed.
                try
                {
                    File.AppendAllText("configport.txt", "EXCEPTION-> " + e.Message + " " + e.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
                }
                catch
                {
                }
            }

            // Reached after the loop ends for any reason, so every accepted client is closed.
            tcpClient.Close();
        }
        #region IDisposable Members

        public void Dispose()
        {
            // The flag is set before Stop so that the exception Stop causes in AcceptTcpClient
            // already passes the shutdown filter.
            stopping = true;
            try
            {
                tcpListener?.Stop();
            }
            catch
            {
            }
            // Clearing the field makes the accept loop return at its null check if it has not yet
            // blocked.
            tcpListener = null;
        }

        #endregion
    }
}
