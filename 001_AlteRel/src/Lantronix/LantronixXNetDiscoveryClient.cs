using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AlteRel.Lantronix
{
    public sealed class LantronixXNetDiscoveryClient
    {
        public async Task<List<LantronixXNetDeviceInfo>> DiscoverAsync(
            IPAddress localIp,
            IPAddress broadcastIp,
            TimeSpan listenFor,
            CancellationToken ct)
        {
            if (localIp == null) throw new ArgumentNullException(nameof(localIp));
            if (broadcastIp == null) throw new ArgumentNullException(nameof(broadcastIp));

            var byMac = new Dictionary<string, LantronixXNetDeviceInfo>(StringComparer.OrdinalIgnoreCase);

            using (var udp = new UdpClient(AddressFamily.InterNetwork))
            {
                udp.EnableBroadcast = true;
                udp.Client.Bind(new IPEndPoint(localIp, 0));

                var destDirected = new IPEndPoint(broadcastIp, LantronixXNetConstants.UdpPort);
                var destLimited = new IPEndPoint(IPAddress.Broadcast, LantronixXNetConstants.UdpPort);

                // Directed broadcast probe
                var probeDirected = new byte[] { 0x00, 0x00, 0x00, 0xF6 };
                // The two probes differ only in the second header byte: 0 here, 1 in the limited
                // one.
                await udp.SendAsync(probeDirected, probeDirected.Length, destDirected);

                // Limited broadcast probe
                var probeLimited = new byte[] { 0x00, 0x01, 0x00, 0xF6 };
                await udp.SendAsync(probeLimited, probeLimited.Length, destLimited);

                // Listening starts after both sends. As in the client, the deadline is checked
                // between 100 ms waits, so collection can run up to about 100 ms past listenFor.
                DateTime until = DateTime.UtcNow.Add(listenFor);

                Task<UdpReceiveResult> rxTask = null;
                while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
                {
                    rxTask ??= udp.ReceiveAsync(ct).AsTask();
                    var delayTask = Task.Delay(100, ct);
                    var done = await Task.WhenAny(rxTask, delayTask);
                    if (done != rxTask) continue;

                    var rx = await rxTask;
                    rxTask = null;
                    LantronixXNetDeviceInfo info = TryParseDiscoveryReply(rx.RemoteEndPoint, rx.Buffer);
                    if (info == null) continue;

                    if (!string.IsNullOrWhiteSpace(info.MacAddress))
                        byMac[info.MacAddress] = info;
                    else
                        byMac[rx.RemoteEndPoint.Address.ToString()] = info;
                }
            }

            var list = new List<LantronixXNetDeviceInfo>();
            foreach (var kv in byMac)
                list.Add(kv.Value);

            return list;
        }

        /// <summary>
        /// Accepts any datagram of 30 bytes or more without looking at its opcode. Bytes 24 to 29
        /// become the MAC, and bytes 8 and 9 the two-character code, each byte cast straight to a
        /// char. A byte 8 of 'T' or 'X' picks a product label; any other value leaves it empty. Raw
        /// keeps the whole datagram, header included.
        /// </summary>
        public static LantronixXNetDeviceInfo TryParseDiscoveryReply(IPEndPoint remote, byte[] data)
        {
            if (remote == null) return null;
            if (data == null) return null;
            if (data.Length < 30) return null;

            var mac = FormatMac(data, 24);

            string productType = string.Empty;
            string fwCode = string.Empty;

            if (data.Length > 9)
            {
                byte p = data[8];
                byte f = data[9];

                if (p == (byte)'T') productType = "XPress .NET";
                else if (p == (byte)'X') productType = "XPort .NET";

                fwCode = ((char)p).ToString() + ((char)f).ToString();
            }

            return new LantronixXNetDeviceInfo
            {
                DeviceIp = remote.Address,
                MacAddress = mac,
                ProductType = productType,
                FirmwareTypeCode = fwCode,
                Raw = data
            };
        }

        /// <summary>
        /// Gives an empty string unless six bytes remain at offset; otherwise bytes 0A 1B 2C 3D 4E
        /// 5F give 0A-1B-2C-3D-4E-5F.
        /// </summary>
        private static string FormatMac(byte[] data, int offset)
        {
            if (data == null) return string.Empty;
            if (offset < 0) return string.Empty;
            if (data.Length < offset + 6) return string.Empty;

            return string.Format(
                "{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}",
                data[offset],
                data[offset + 1],
                data[offset + 2],
                data[offset + 3],
                data[offset + 4],
                data[offset + 5]);
        }
    }
}
