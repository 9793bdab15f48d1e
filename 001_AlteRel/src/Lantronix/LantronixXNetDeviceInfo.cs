/*
 * Holds what discovery learned about one device: its address, formatted MAC, product label,
 * two-character code and the raw reply bytes.
 */
using System.Net;
using System.Net.Sockets;

namespace AlteRel.Lantronix
{
    public sealed class LantronixXNetDeviceInfo
    {
        public IPAddress DeviceIp { get; set; } = IPAddress.Any;
        public string MacAddress { get; set; } = string.Empty;
        public string ProductType { get; set; } = string.Empty;
        public string FirmwareTypeCode { get; set; } = string.Empty;
        public byte[] Raw { get; set; } = new byte[0];
    }
}
