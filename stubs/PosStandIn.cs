// Stand-in for the forecourt controller: the host that drives the simulator's data port, over
// TCP 127.0.0.1:10001 or a serial port (9600 8N1). It frames each message, sends it and prints
// the reply.
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using AlteRel;

namespace Stubs;

public static class PosStandIn
{
    /// <summary>
    /// STX, the text, ETX and the check digit over STX..ETX, as the data port checks it.
    /// </summary>
    public static byte[] Frame(string text)
    {
        byte[] framed = Encoding.ASCII.GetBytes("\x02" + text + "\x03");
        return framed.Append(Utils.calculateCheckDigit(framed)).ToArray();
    }

    public static int Run(string[] args)
    {
        string serial = null;
        var messages = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--serial" && i + 1 < args.Length) serial = args[++i];
            else messages.Add(args[i]);
        }
        if (messages.Count == 0)
        {
            Console.Error.WriteLine("usage: stubs pos [--serial PORT] MESSAGE...");
            return 2;
        }

        Stream stream;
        IDisposable connection;
        if (serial != null)
        {
            var sp = new SerialPort(serial, 9600, Parity.None, 8, StopBits.One);
            sp.Open();
            stream = sp.BaseStream;
            connection = sp;
        }
        else
        {
            var tcp = new TcpClient("127.0.0.1", 10001);
            stream = tcp.GetStream();
            connection = tcp;
        }

        using (connection)
        {
            foreach (string message in messages)
            {
                byte[] frame = Frame(message);
                stream.Write(frame, 0, frame.Length);
                Console.WriteLine("T-> " + Utils.ExtractControlChars(Encoding.ASCII.GetString(frame)));
                Console.WriteLine("R<- " + Utils.ExtractControlChars(ReadReply(stream)));
            }
        }
        return 0;
    }

    private static readonly byte[] buffer = new byte[4096];
    private static Task<int> pending;

    /// <summary>
    /// Waits up to a second for the reply, then takes what follows until the line is quiet.
    /// Commands that the data port does not answer give an empty reply. A read still waiting
    /// is kept for the next reply.
    /// </summary>
    private static string ReadReply(Stream stream)
    {
        var reply = new StringBuilder();
        int wait = 1000;
        while (true)
        {
            pending ??= stream.ReadAsync(buffer, 0, buffer.Length);
            if (!pending.Wait(wait))
                return reply.ToString();
            int n = pending.Result;
            pending = null;
            if (n == 0)
                return reply.ToString();
            reply.Append(Encoding.ASCII.GetString(buffer, 0, n));
            wait = 200;
        }
    }
}
