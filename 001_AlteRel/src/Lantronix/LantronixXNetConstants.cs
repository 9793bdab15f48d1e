/*
 * Holds the UDP port, the config0 opcodes and the write acknowledgement rule. The rule puts the
 * command's low nibble under a high nibble of B, so 0xFA gives 0xBA; 0xFD instead expects 0xFB.
 */
namespace AlteRel.Lantronix
{
    public static class LantronixXNetConstants
    {
        public const int UdpPort = 30718;

        public const byte CmdGetConfig0 = 0xF8;
        public const byte CmdSetConfig0 = 0xFA;
        public const byte CmdApplyConfig0 = 0xFD; // group write/apply config0

        public static byte GetExpectedAck(byte command)
        {
            return (byte)(0xB0 | (command & 0x0F));
        }

        public static byte GetExpectedAckOverride(byte command)
        {
            if (command == CmdApplyConfig0) return 0xFB; // group write/apply -> FB host ACK
            return GetExpectedAck(command);
        }


    }
}
