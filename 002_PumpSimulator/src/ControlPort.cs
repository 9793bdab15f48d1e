/*
 * Runs a TCP service on port 10002 of every local interface that only records what clients send:
 * each read is decoded as ASCII and appended with a timestamp to P10002.txt, and nothing is sent
 * back. A background thread binds the listener and accepts clients, one background thread each.
 * Dispose sets the volatile stopping flag and stops the listener to end the accept loop, while
 * client threads see the flag only after their current blocking read returns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;

namespace PumpSimulator
{
    class ControlPort : System.IDisposable

    {
        TcpListener		tcpListener;
        Thread			listenThread;
        /// <summary>
        /// Shared with the listening and client threads; volatile so each loop sees Dispose's
        /// write.
        /// </summary>
        private	volatile	bool	stopping;


        public ControlPort()
        {
            try
            {
                tcpListener = new TcpListener(IPAddress.Any, 10002);
                this.listenThread = new Thread(new ThreadStart(ListenForClients));
                this.listenThread.IsBackground = true;
                this.listenThread.Start();
            }
            catch (Exception e)
            {
                // On failure the object still exists without a running thread, and Dispose still
                // works whether or not the listener was created.
                File.AppendAllText("P10002.txt", e.Message + e.StackTrace + e.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
                return;

            }
        }

        private void ListenForClients()
        {
            try
            {
                // Binding happens on this thread; a listener already cleared by Dispose is
                // skipped.
                tcpListener?.Start();
            }
            catch (Exception e)
            {
                // A port already in use is logged, as the constructor logs its failures.
                File.AppendAllText("P10002.txt", e.Message + " " + e.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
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
                    // Any other accept error stops this instance from taking more clients.
                    File.AppendAllText("P10002.txt", e.Message + " " + e.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
                    return;
                }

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

            NetworkStream clientStream = tcpClient.GetStream();
            byte[] message = new byte[4096];
            int bytesRead;

            while (!stopping)
            {
                bytesRead = 0;
                try
                {
                    // A reset connection or closed stream ends this session only, not the
                    // listener.
                    bytesRead = clientStream.Read(message, 0, 4096);
                }
                catch
                {
                    break;
                }
                // Zero bytes means the client closed the connection.
                if (bytesRead == 0)
                    break;

                ASCIIEncoding encoder = new System.Text.ASCIIEncoding();
                // Each read becomes one log line, so a message split over several reads gives
                // several lines.
                string result = encoder.GetString(message, 0, bytesRead).ToString();
                // Log failures, such as another client's thread appending at the same moment, are
                // ignored so they do not end the session.
                try
                {
                    File.AppendAllText("P10002.txt", "R-> " + result + " " + DateTime.Now.ToString() + Environment.NewLine);
                }
                catch
                {
                }
            }

            // Closed on every exit from the loop.
            tcpClient.Close();
        }
        #region IDisposable Members

        public void Dispose()
        {
            // Set before Stop so that the accept exception Stop causes passes the shutdown filter.
            stopping = true;
            try
            {
                tcpListener?.Stop();
            }
            catch
            {
            }
            tcpListener = null;
        }

        #endregion
    }
}
