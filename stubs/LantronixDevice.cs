// Stand-in for one Lantronix XPort device on UDP port 30718, for AlteRel's Lantronix
// configuration client. It answers discovery, config0 reads and writes, and the steps of the
// static-address sequence; every request is 0, flag, 0, command, then any payload.
using System.Net;
using System.Net.Sockets;
using AlteRel.Lantronix;

namespace Stubs;

public sealed class LantronixDevice : IDisposable
{
    private readonly UdpClient udp;
    private readonly byte[] mac;
    private readonly object gate = new();
    private LantronixConfig0Record record;

    /// <summary>
    /// Printed for every request and its stored address, mask and gateway.
    /// </summary>
    public event Action<string> Log;

    public LantronixDevice(IPAddress bind, LantronixConfig0Record record, byte[] mac)
    {
        this.record = record;
        this.mac = mac;
        udp = new UdpClient(new IPEndPoint(bind, LantronixXNetConstants.UdpPort));
    }

    public LantronixConfig0Record Record
    {
        get { lock (gate) return record; }
    }

    public void Start() => new Thread(Serve) { IsBackground = true }.Start();

    private void Serve()
    {
        while (true)
        {
            IPEndPoint from = null;
            byte[] request;
            try
            {
                request = udp.Receive(ref from);
            }
            catch
            {
                return;
            }
            if (request.Length < 4) continue;
            byte[] reply = Answer(request[3], request.AsSpan(4).ToArray());
            LantronixConfig0Record r = Record;
            Log?.Invoke($"{request[3]:X2} from {from}: {(reply == null ? "no reply" : "reply " + reply[3].ToString("X2"))}; " +
                $"address {r.IpAddressConfig}, mask {r.GetSubnetMask()}, gateway {r.Gateway}");
            if (reply != null) udp.Send(reply, reply.Length, from);
        }
    }

    private byte[] Answer(byte command, byte[] payload)
    {
        switch (command)
        {
            case 0xF6:
                // Discovery: product type at 8, firmware at 9, MAC at 24..29.
                var found = new byte[30];
                found[3] = 0xF7;
                found[8] = (byte)'X';
                found[9] = (byte)'6';
                Buffer.BlockCopy(mac, 0, found, 24, 6);
                return found;
            case LantronixXNetConstants.CmdGetConfig0:
                LantronixConfig0Record r = Record;
                byte[] config0 = LantronixConfig0Record.BuildPayload(r.IpAddressConfig, r.Reserved, r.Flag, r.HostBits,
                    r.TcpKeepAlive, r.Password, r.Gateway, r.Filler, r.DeviceName);
                return Header(0xF9).Concat(config0).ToArray();
            case 0xE3:
            case 0xE5:
            case 0xE6:
            case 0xE7:
                return Header((byte)(command - 0x10));
            case LantronixXNetConstants.CmdApplyConfig0:
            case LantronixXNetConstants.CmdSetConfig0:
                try
                {
                    LantronixConfig0Record stored = LantronixConfig0Record.Parse(payload);
                    lock (gate) record = stored;
                }
                catch (EndOfStreamException)
                {
                    return null;
                }
                return Header(LantronixXNetConstants.GetExpectedAckOverride(command));
            default:
                return null;
        }
    }

    private static byte[] Header(byte op) => new byte[] { 0, 0, 0, op };

    public void Dispose() => udp.Dispose();

    /// <summary>
    /// The stand-in's command: lantronix [bind address] [device address] [mask] [gateway] [name].
    /// </summary>
    public static int Run(string[] args)
    {
        IPAddress bind = IPAddress.Parse(args.ElementAtOrDefault(0) ?? "127.0.0.1");
        var record = new LantronixConfig0Record
        {
            IpAddressConfig = IPAddress.Parse(args.ElementAtOrDefault(1) ?? "10.0.0.50"),
            HostBits = LantronixConfig0Record.MaskToHostBits(IPAddress.Parse(args.ElementAtOrDefault(2) ?? "255.255.255.0")),
            Gateway = IPAddress.Parse(args.ElementAtOrDefault(3) ?? "10.0.0.1"),
            DeviceName = args.ElementAtOrDefault(4) ?? "XPORT1",
        };
        using var device = new LantronixDevice(bind, record, new byte[] { 0x00, 0x20, 0x4A, 0x12, 0x34, 0x56 });
        device.Log += Console.WriteLine;
        device.Start();
        Console.WriteLine($"XPort stand-in on udp {bind}:{LantronixXNetConstants.UdpPort}, address {record.IpAddressConfig}, " +
            $"mask {record.GetSubnetMask()}, gateway {record.Gateway}; Ctrl-C ends it");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
