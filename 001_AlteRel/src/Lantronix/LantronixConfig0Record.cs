/*
 * Converts the 120-byte config0 payload to and from a record, so a caller can read a device's
 * settings and write them back with a new address, mask and gateway. Parse and BuildPayload use
 * the same field order, and ToPayload passes this record's other fields to BuildPayload. Addresses
 * go on the wire as four octets in their usual order, and the mask goes as a count of host bits.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace AlteRel.Lantronix
{
    public sealed class LantronixConfig0Record
    {
        public IPAddress IpAddressConfig { get; set; } = IPAddress.Any;
        public byte Reserved { get; set; }
        public byte Flag { get; set; }
        public byte HostBits { get; set; }
        public byte TcpKeepAlive { get; set; }
        public object HardwareAddress { get; set; }
        public string Password { get; set; } = string.Empty;
        public IPAddress Gateway { get; set; } = IPAddress.Any;
        public byte[] Filler { get; set; } = new byte[96];
        public string DeviceName { get; set; } = string.Empty;

        /// <summary>
        /// Under 16 bytes, BinaryReader throws EndOfStreamException inside the fixed fields or the
        /// gateway. Past that, ReadBytes returns fewer bytes, so a short filler is padded and the
        /// name comes out short or empty. Bytes past 120 are ignored.
        /// </summary>
        public static LantronixConfig0Record Parse(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            using var ms = new MemoryStream(payload, writable: false);
            using var br = new BinaryReader(ms);
            var r = new LantronixConfig0Record();
            r.IpAddressConfig = ReadIPv4FromUInt32Lantronix(br);
            r.Reserved = br.ReadByte();
            r.Flag = br.ReadByte();
            r.HostBits = br.ReadByte();
            r.TcpKeepAlive = br.ReadByte();
            r.Password = ReadFixedString(br, 4);
            r.Gateway = ReadIPv4FromUInt32Lantronix(br);
            r.Filler = br.ReadBytes(96);
            r.DeviceName = ReadFixedString(br, 8);
            if (r.Filler.Length != 96) r.Filler = PadTo(r.Filler, 96);
            return r;
        }

        /// <summary>
        /// Only the IP, the host bits from newMask and the gateway are new; the other fields come
        /// from this record, which is left unchanged.
        /// </summary>
        public byte[] ToPayload(IPAddress newIp, IPAddress newMask, IPAddress newGateway)
        {
            if (newIp == null) throw new ArgumentNullException(nameof(newIp));
            if (newMask == null) throw new ArgumentNullException(nameof(newMask));
            if (newGateway == null) throw new ArgumentNullException(nameof(newGateway));
            var hostBits = MaskToHostBits(newMask);
            return BuildPayload(newIp, Reserved, Flag, hostBits, TcpKeepAlive, Password, newGateway, Filler, DeviceName);
        }

        /// <summary>
        /// Always produces 120 bytes: 4+1+1+1+1+4+4+96+8. Strings are truncated or zero-padded to
        /// their field width.
        /// </summary>
        public static byte[] BuildPayload(IPAddress ip, byte reserved, byte flag, byte hostBits,
            byte tcpKeepAlive, string password4, IPAddress gateway, byte[] filler96, string deviceName8)
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write(WriteIPv4ToUInt32Lantronix(ip));
            bw.Write(reserved);
            bw.Write(flag);
            bw.Write(hostBits);
            bw.Write(tcpKeepAlive);
            WriteFixedString(bw, password4, 4);
            bw.Write(WriteIPv4ToUInt32Lantronix(gateway));
            // A null or wrong-length filler is zero-padded or cut to 96 bytes, which keeps the
            // output at 120.
            var filler = filler96 ?? new byte[96];
            if (filler.Length != 96) filler = PadTo(filler, 96);
            bw.Write(filler, 0, 96);
            WriteFixedString(bw, deviceName8, 8);
            bw.Flush();
            return ms.ToArray();
        }
        public IPAddress GetSubnetMask()
        {
            return HostBitsToMask(HostBits);
        }

        public static IPAddress HostBitsToMask(byte hostBits)
        {
            var prefix = 32 - hostBits;
            uint mask = prefix <= 0 ? 0u : (uint)(~((1u << (32 - prefix)) - 1u));
            var b = new byte[4];
            b[0] = (byte)((mask >> 24) & 0xFF);
            b[1] = (byte)((mask >> 16) & 0xFF);
            b[2] = (byte)((mask >> 8) & 0xFF);
            b[3] = (byte)(mask & 0xFF);
            return new IPAddress(b);
        }

        public static byte MaskToHostBits(IPAddress mask)
        {
            var bytes = mask.GetAddressBytes();
            if (bytes.Length != 4) throw new InvalidOperationException("IPv4 only.");
            int ones = 0;
            bool done = false;
            for (int i = 0; i < 4; i++)
            {
                byte b = bytes[i];
                for (int bit = 7; bit >= 0; bit--)
                {
                    int v = (b >> bit) & 1;
                    if (!done && v == 1) { ones++; }
                    else { done = true; }
                }
            }
            var prefix = ones;
            if (prefix < 0) prefix = 0;
            if (prefix > 32) prefix = 32;
            return (byte)(32 - prefix);
        }

        /// <summary>
        /// The reader is little-endian and IPAddress(long) takes the first octet from the lowest
        /// byte, so wire bytes 192,168,1,10 read as 192.168.1.10.
        /// </summary>
        private static IPAddress ReadIPv4FromUInt32Lantronix(BinaryReader br)
        {
            var raw = br.ReadUInt32();
            return new IPAddress((long)raw);
        }

        private static uint WriteIPv4ToUInt32Lantronix(IPAddress ip)
        {
            if (ip == null) throw new ArgumentNullException(nameof(ip));
            var b = ip.GetAddressBytes();
            if (b.Length != 4) throw new InvalidOperationException("IPv4 only.");
            return (uint)b[3] << 24 | (uint)b[2] << 16 | (uint)b[1] << 8 | (uint)b[0];
        }
        /// <summary>
        /// Reads len bytes, or fewer at end of stream, and decodes ASCII up to the first zero byte,
        /// or to the end if none.
        /// </summary>
        private static string ReadFixedString(BinaryReader br, int len)
        {
            var raw = br.ReadBytes(len);
            int term = Array.IndexOf(raw, (byte)0);
            if (term < 0) term = raw.Length;
            return Encoding.ASCII.GetString(raw, 0, term);
        }

        /// <summary>
        /// Always writes len bytes: the value's ASCII bytes cut to len, then zeros. A full-length
        /// value gets no terminator, and null writes only zeros.
        /// </summary>
        private static void WriteFixedString(BinaryWriter bw, string value, int len)
        {
            var bytes = Encoding.ASCII.GetBytes(value ?? string.Empty);
            var buf = new byte[len];
            var n = Math.Min(len, bytes.Length);
            Buffer.BlockCopy(bytes, 0, buf, 0, n);
            bw.Write(buf);
        }

        private static byte[] PadTo(byte[] src, int len)
        {
            var b = new byte[len];
            if (src != null) Buffer.BlockCopy(src, 0, b, 0, Math.Min(len, src.Length));
            return b;
        }
    }
}
