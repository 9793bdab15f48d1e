/*
 * Encrypts and decrypts a byte stream one byte at a time with AES-128 in 128-bit cipher feedback
 * mode, keeping separate state for each direction. Initialize must run before the first byte is
 * processed, or AesEcb throws. Seed loads the same 16-byte starting register for both directions.
 * Every 16 bytes the register is encrypted with AES-ECB to make a keystream block. Each byte is
 * XORed with the next keystream byte, and the ciphertext byte replaces it, so the next block
 * depends on the last 16 ciphertext bytes.
 */
using System;
using System.Security.Cryptography;

namespace AlteRel.Telneno
{
    public sealed class TelnenoCipher
    {
        private Aes aes;
        private ICryptoTransform aesEcb;
        private int encCount;
        private int decCount;
        private byte[] encIv = new byte[16];
        private byte[] decIv = new byte[16];

        private ICryptoTransform AesEcb =>
    aesEcb ?? throw new InvalidOperationException("Telneno cipher has not been initialized.");

        public void Initialize(byte[] key16)
        {
            if (key16 == null || key16.Length != 16)
                throw new ArgumentException("Key must be 16 bytes");

            aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key16;

            aesEcb = aes.CreateEncryptor();

            encCount = 0;
            decCount = 0;
        }

        public void Seed(byte[] shared16)
        {
            if (shared16 == null || shared16.Length != 16)
                throw new ArgumentException("Seed must be 16 bytes");

            Buffer.BlockCopy(shared16, 0, encIv, 0, 16);
            Buffer.BlockCopy(shared16, 0, decIv, 0, 16);
            encCount = 0;
            decCount = 0;
        }


        public byte EncryptByte(byte plain)
        {
            if (encCount == 0) RefillEnc();
            // encCount counts down from 16 after each refill, so i walks 0 to 15 through the
            // register.
            int i = 16 - encCount;
            byte c = (byte)(encIv[i] ^ plain);
            encIv[i] = c;
            encCount--;
            return c;
        }

        public byte DecryptByte(byte cipher)
        {
            if (decCount == 0) RefillDec();
            int i = 16 - decCount;
            byte p = (byte)(decIv[i] ^ cipher);
            decIv[i] = cipher;
            decCount--;
            return p;
        }

        private void RefillEnc()
        {
            byte[] tmp = new byte[16];
            AesEcb.TransformBlock(encIv, 0, 16, tmp, 0);
            Buffer.BlockCopy(tmp, 0, encIv, 0, 16);
            encCount = 16;
        }

        private void RefillDec()
        {
            byte[] tmp = new byte[16];
            AesEcb.TransformBlock(decIv, 0, 16, tmp, 0);
            Buffer.BlockCopy(tmp, 0, decIv, 0, 16);
            decCount = 16;
        }
    }
}
