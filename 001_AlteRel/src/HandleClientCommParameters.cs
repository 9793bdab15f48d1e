/*
 * Holds a TcpClient together with an int tid, so both can be passed as one object.
 */
using System.Net.Sockets;

namespace AlteRel
{
    public class HandleClientCommParameters
    {
        public TcpClient client = null;
        public int tid = 0;
       

        public HandleClientCommParameters(TcpClient client, int tid)
        {
            this.client = client;
            this.tid = tid;
        }
    }
}
