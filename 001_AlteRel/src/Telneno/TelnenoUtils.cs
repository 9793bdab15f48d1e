/*
 * Helpers for the protocol engine: checking a mode byte, byte stuffing that keeps 0x00, 0xFF and
 * 0x10 off the wire, and drawing random seeds. Escape works on whole arrays and TryUnescape undoes
 * it one byte at a time, with the caller holding the flag between calls.
 */
using System;
using System.Security.Cryptography;

namespace AlteRel.Telneno
{
    public static class TelnenoUtils
    {
        // -------------------
        // MODE VALIDATION
        // -------------------
        public static bool IsValidMode(byte val)
        {
            // Matches the six non-None TelnenoMode values; None (0) is rejected.
            return val == 6 || val == 22 || val == 38 || val == 54 || val == 70 || val == 86;
        }

        // -------------------
        // ESCAPE / UNESCAPE
        // -------------------
        public static byte[] Escape(byte[] src)
        {
            // A null input gives an empty array rather than an exception.
            if (src == null) return Array.Empty<byte>();

            // Each of 0x00, 0xFF and 0x10 becomes 0x10 plus a code byte, so output is at most
            // twice the input; it is trimmed afterwards. Example: 41 00 10 becomes 41 10 30 10 31.
            byte[] tmp = new byte[src.Length * 2];
            int j = 0;

            foreach (byte b in src)
            {
                if (b == 0x00)
                {
                    tmp[j++] = 0x10;
                    tmp[j++] = 0x30;
                }
                else if (b == 0xFF)
                {
                    tmp[j++] = 0x10;
                    tmp[j++] = 0x46;
                }
                else if (b == 0x10)
                {
                    tmp[j++] = 0x10;
                    tmp[j++] = 0x31;
                }
                else
                {
                    tmp[j++] = b;
                }
            }

            Array.Resize(ref tmp, j);
            return tmp;
        }

        /// <summary>
        /// Returns false while waiting for the byte after a prefix. It also returns false for an
        /// unknown code after the prefix, which drops that pair and lets decoding go on with the
        /// next byte.
        /// </summary>
        public static bool TryUnescape(byte raw, ref bool gotFlag, out byte value)
        {
            if (gotFlag)
            {
                gotFlag = false;

                if (raw == 0x30)
                {
                    value = 0x00;
                    return true;
                }
                else if (raw == 0x46)
                {
                    value = 0xFF;
                    return true;
                }
                else if (raw == 0x31)
                {
                    value = 0x10;
                    return true;
                }
                else
                {
                    value = 0;
                    return false;
                }
            }
            else
            {
                if (raw == 0x10)
                {
                    gotFlag = true;
                    value = 0;
                    return false;
                }
                else
                {
                    value = raw;
                    return true;
                }
            }
        }

        // -------------------
        // RANDOM SEED
        // -------------------
        public static byte[] GenerateRandom16()
        {
            // Fills 16 bytes from the platform cryptographic random generator.
            byte[] b = new byte[16];
            RandomNumberGenerator.Fill(b);
            return b;
        }
    }
}
