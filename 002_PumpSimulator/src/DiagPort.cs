using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading;

namespace PumpSimulator
{
    /// <summary>
    /// Passive listener on port 10004. It never replies; it only appends each received chunk to
    /// P10004.txt with a timestamp.
    /// </summary>
    class DiagPort : IDisposable
    {
        private TcpListener? tcpListener;
        private Thread? listenThread;
        /// <summary>
        /// Set by Dispose on the caller's thread and read by the listener and client threads, hence
        /// volatile.
        /// </summary>
        private volatile bool stopping;

        /// <summary>
        /// Constructs and starts the passive listener thread on port 10004.
        /// </summary>
        public DiagPort()
        {
            //Failures while creating the listener or starting its thread
            //are logged instead of becoming unhandled.
            try
            {
                tcpListener = new TcpListener(IPAddress.Any, 10004);
                listenThread = new Thread(new ThreadStart(ListenForClients));
                // Background threads do not keep the process alive once the app exits.
                listenThread.IsBackground = true;
                listenThread.Start();
            }
            catch (Exception ex)
            {
                File.AppendAllText("P10004.txt", ex.Message + ex.StackTrace + ex.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
            }
        }

        /// <summary>
        /// Accepts incoming connections until stopping is set. AcceptTcpClient
        /// blocks, so Dispose() also unblocks it by stopping the listener.
        /// </summary>
        private void ListenForClients()
        {
            // The listener is started on this thread, so a failure to bind the port is raised
            // here, outside the constructor's catch, and is logged here the same way.
            try
            {
                tcpListener?.Start();
            }
            catch (Exception ex)
            {
                File.AppendAllText("P10004.txt", ex.Message + " " + ex.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
                return;
            }
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    // Dispose sets tcpListener to null, so a pass after shutdown exits here.
                    if (tcpListener == null) return;
                    client = tcpListener.AcceptTcpClient();
                }
                catch when (stopping)
                {
                    return;
                }
                catch (Exception e)
                {
                    File.AppendAllText("P10004.txt", e.Message + " " + e.StackTrace + " " + DateTime.Now.ToString() + Environment.NewLine);
                    return;
                }

                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.IsBackground = true;
                clientThread.Start(client);
            }
        }

        /// <summary>
        /// Reads data from a client until the socket closes, then closes it.
        /// </summary>
        private void HandleClientComm(object? client)
        {
            TcpClient? tcpClient = client as TcpClient;
            if (tcpClient == null) return;
            NetworkStream clientStream = tcpClient.GetStream();
            byte[] message = new byte[4096];

            // stopping is only checked between reads. Dispose stops the listener but leaves
            // accepted clients open, so a blocked Read holds this thread until the client
            // disconnects.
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
                // Log failures, such as another client's thread appending at the same moment, are
                // ignored so they do not end the session.
                try
                {
                    File.AppendAllText("P10004.txt", "R-> " + msg + " " + DateTime.Now.ToString() + Environment.NewLine);
                }
                catch
                {
                }

            }

            tcpClient.Close();
        }

        /// <summary>
        /// Stops accepting clients and releases the listener.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
            try { tcpListener?.Stop(); } catch { }
            tcpListener = null;
        }
    }
}
