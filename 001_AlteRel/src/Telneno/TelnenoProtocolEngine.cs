/*
 * Turns an escaped incoming byte stream into plain bytes or whole frames, and builds escaped
 * outgoing frames, in a mode chosen once per instance. FeedByte first unescapes each raw byte. It
 * then either passes the byte straight to OnPlainByte, decrypts it on its own for the V3 encrypted
 * modes, or, for the older encrypted modes, feeds a length-framed state machine that raises
 * OnFrame once a whole payload arrives. Until PrimeMode sets a valid mode, Mode stays None and
 * bytes pass through unchanged in both directions. Receiving and sending share one cipher object,
 * and in encrypted modes the random seed drawn at mode selection goes out ahead of the first built
 * frame.
 */
using System;
using System.Security.Cryptography;

namespace AlteRel.Telneno
{
    public sealed class TelnenoProtocolEngine
    {
        /// <summary>
        /// Starts as None; only PrimeMode changes it, and only once per instance.
        /// </summary>
        public TelnenoMode Mode { get; private set; } = TelnenoMode.None;

        /// <summary>
        /// Raised for each decoded byte in the pass-through and V3 modes; the older encrypted modes
        /// report only through OnFrame.
        /// </summary>
        public event Action<byte> OnPlainByte;
        /// <summary>
        /// Raised with a copy of each completed old-mode payload; an empty payload arrives as a
        /// zero-length array.
        /// </summary>
        public event Action<byte[]> OnFrame;
        public event Action<TelnenoMode> OnModeDetected;

        /// <summary>
        /// Gets the fixed key in the constructor and a random seed when an encrypted mode is
        /// selected; used for both decrypting input and encrypting output.
        /// </summary>
        private readonly TelnenoCipher cipher = new TelnenoCipher();
        private static readonly byte[] LegacyKey16 = TelnenoCryptoConstants.LegacyRijndaelKey16;

        /// <summary>
        /// Keeps a pending escape prefix across FeedByte calls, so an escape pair may be split
        /// between two calls.
        /// </summary>
        private bool gotEscapeFlag = false;

        /// <summary>
        /// pendingSeed holds the seed until BuildTxFrame sends it ahead of the first outgoing
        /// frame; seedSent stops it from going out twice.
        /// </summary>
        private bool seedSent = false;
        private byte[] pendingSeed = null;

        /// <summary>
        /// Set by the first valid PrimeMode call; later calls are ignored, so the mode cannot
        /// change within this instance.
        /// </summary>
        private bool modeLockedForSession = false;

        /// <summary>
        /// Two of these in a row start an old-mode frame.
        /// </summary>
        private const byte OldSyncFlag = 0xAA;
        /// <summary>
        /// An inner length above this drops the frame and returns the parser to the sync search.
        /// </summary>
        private const int MaxOldFramePayloadLength = 4096;

        /// <summary>
        /// Parser state for one old-mode frame: sync bytes seen, the outer total and how much of it
        /// is left, the inner data length and how many payload bytes remain, and the buffer being
        /// filled.
        /// </summary>
        private sealed class OldFrameState
        {
            public int SyncCount;

            /// <summary>
            /// Once both total bytes are read, this counts the frame bytes still expected after the
            /// total field, including the two inner length bytes.
            /// </summary>
            public int TotalCountRemaining;
            public int TotalCountBytesRead;

            public int DataCountRemaining;
            public int DataCountBytesRead;

            private byte[] payload;
            private int payloadIndex;

            /// <summary>
            /// Rejects negative counts, an inner length over the limit, or one longer than the
            /// total has room for. Example: a total of 5, less the two inner length bytes, leaves
            /// 3, so an inner length of 4 fails.
            /// </summary>
            public bool HasSaneCounts(int maxPayloadLength)
            {
                if (TotalCountRemaining < 0)
                    return false;

                if (DataCountRemaining < 0)
                    return false;

                if (DataCountRemaining > maxPayloadLength)
                    return false;

                if (DataCountRemaining > TotalCountRemaining)
                    return false;

                return true;
            }

            /// <summary>
            /// Sizes the buffer to exactly the announced inner length, with a negative length
            /// clamped to zero.
            /// </summary>
            public void AllocPayload()
            {
                if (DataCountRemaining < 0)
                    DataCountRemaining = 0;

                payload = new byte[DataCountRemaining];
                payloadIndex = 0;
            }

            /// <summary>
            /// Bytes arriving before a buffer exists or after it is full are dropped without error.
            /// </summary>
            public void StorePayload(byte b)
            {
                if (payload == null)
                    return;

                if (payloadIndex < payload.Length)
                    payload[payloadIndex++] = b;
            }

            /// <summary>
            /// Returns only the bytes actually stored, so a partly filled buffer yields a shorter
            /// array.
            /// </summary>
            public byte[] GetPayloadCopy()
            {
                if (payload == null || payloadIndex <= 0)
                    return Array.Empty<byte>();

                byte[] copy = new byte[payloadIndex];
                Buffer.BlockCopy(payload, 0, copy, 0, payloadIndex);
                return copy;
            }

            public void ClearPayload()
            {
                payload = null;
                payloadIndex = 0;
            }

            /// <summary>
            /// Drops any partial payload and puts the parser back into the sync search.
            /// </summary>
            public void Reset()
            {
                SyncCount = 0;
                TotalCountRemaining = 0;
                TotalCountBytesRead = 0;
                DataCountRemaining = 0;
                DataCountBytesRead = 0;
                payload = null;
                payloadIndex = 0;
            }
        }

        private readonly OldFrameState old = new OldFrameState();

        public TelnenoProtocolEngine()
        {
            // Applies the fixed key at construction, before any mode or seed is set.
            cipher.Initialize(LegacyKey16);
        }

        /// <summary>
        /// Only the six values IsValidMode accepts are taken; an invalid byte does not lock the
        /// mode, so a later valid byte can still select it.
        /// </summary>
        public void PrimeMode(byte modeByte)
        {
            if (!TelnenoUtils.IsValidMode(modeByte))
                return;

            if (modeLockedForSession)
                return;

            TelnenoMode selected = (TelnenoMode)modeByte;
            Mode = selected;
            modeLockedForSession = true;
            ModeSelected();
        }

        /// <summary>
        /// Unescaping comes first: an escape prefix yields nothing yet, and a prefix followed by an
        /// unknown code drops both bytes. The surviving byte is routed by Mode, with None falling
        /// to the pass-through default.
        /// </summary>
        public void FeedByte(byte raw)
        {
            if (!TelnenoUtils.TryUnescape(raw, ref gotEscapeFlag, out byte b))
                return;

            switch (Mode)
            {
                case TelnenoMode.NonEncrypted:
                case TelnenoMode.V3_NonEncrypted:
                    EmitByte(b);
                    break;

                case TelnenoMode.Encrypted:
                case TelnenoMode.Encrypted2:
                    ProcessOldMode(b);
                    break;

                case TelnenoMode.V3_Encrypted:
                case TelnenoMode.V3_Encrypted2:
                    // V3 encrypted modes decrypt each byte on its own, with no framing.
                    byte plain = cipher.DecryptByte(b);
                    EmitByte(plain);
                    break;

                default:
                    EmitByte(b);
                    break;
            }
        }

        /// <summary>
        /// Listeners are notified first. Encrypted modes then get a fresh 16-byte seed that is
        /// passed to the cipher and queued for sending; plain modes clear the seed and mark it as
        /// sent, so BuildTxFrame never prepends one. The old-mode parser is reset in both cases.
        /// </summary>
        private void ModeSelected()
        {
            OnModeDetected?.Invoke(Mode);

            bool isEncrypted =
                Mode == TelnenoMode.Encrypted ||
                Mode == TelnenoMode.Encrypted2 ||
                Mode == TelnenoMode.V3_Encrypted ||
                Mode == TelnenoMode.V3_Encrypted2;

            if (isEncrypted)
            {
                pendingSeed = TelnenoUtils.GenerateRandom16();
                cipher.Seed(pendingSeed);
                seedSent = false;
                old.Reset();
            }
            else
            {
                pendingSeed = null;
                seedSent = true;
                old.Reset();
            }
        }

        private void EmitByte(byte b)
        {
            OnPlainByte?.Invoke(b);
        }

        private void EmitFrame(byte[] frame)
        {
            OnFrame?.Invoke(frame);
        }

        // -------------------------------------------------
        // OLD MODE (V1/V2)
        // -------------------------------------------------
        private void ProcessOldMode(byte unescaped)
        {
            // Sync phase needs two consecutive 0xAA bytes, and any other byte restarts the count.
            // Example: AA 41 AA AA reaches 2 only on the last byte, and a third AA would then be
            // read as the high byte of the total.
            if (old.SyncCount < 2)
            {
                if (unescaped == OldSyncFlag)
                    old.SyncCount++;
                else
                    old.SyncCount = 0;

                if (old.SyncCount == 2)
                {
                    old.TotalCountRemaining = 0;
                    old.TotalCountBytesRead = 0;
                    old.DataCountRemaining = 0;
                    old.DataCountBytesRead = 0;
                    old.ClearPayload();
                }
                return;
            }

            // Payload length as 2 bytes, big-endian
            if (old.TotalCountBytesRead < 2)
            {
                // The total arrives high byte first and unencrypted, so a total of 5 is sent as 00
                // 05.
                if (old.TotalCountBytesRead == 0)
                    old.TotalCountRemaining = unescaped << 8;
                else
                    old.TotalCountRemaining |= unescaped;

                old.TotalCountBytesRead++;

                if (old.TotalCountBytesRead == 2)
                {
                    // A total below 2 cannot even hold the inner length field, so the frame is
                    // dropped.
                    if (old.TotalCountRemaining < 2)
                        old.Reset();
                    else
                    {
                        old.DataCountBytesRead = 0;
                        old.DataCountRemaining = 0;
                    }
                }
                return;
            }

            // Inner data length as 2 bytes, encrypted
            if (old.DataCountBytesRead < 2)
            {
                // Unlike the total, the inner length bytes are encrypted, and each one counts
                // against the total.
                byte decrypted = cipher.DecryptByte(unescaped);

                if (old.DataCountBytesRead == 0)
                    old.DataCountRemaining = decrypted << 8;
                else
                    old.DataCountRemaining |= decrypted;

                old.DataCountBytesRead++;

                old.TotalCountRemaining--;

                if (old.TotalCountRemaining < 0)
                {
                    old.Reset();
                }
                else if (old.DataCountBytesRead == 2)
                {
                    // Once both inner length bytes are in, counts that fail the checks drop the
                    // frame; otherwise the payload buffer is sized.
                    if (!old.HasSaneCounts(MaxOldFramePayloadLength))
                        old.Reset();
                    else
                    {
                        old.AllocPayload();

                        // An empty inner payload completes the frame here; any trailing bytes the
                        // total still counts are skipped below.
                        if (old.DataCountRemaining == 0)
                        {
                            EmitFrame(old.GetPayloadCopy());
                            // If the total still has bytes left after an empty payload, the parser
                            // stays put and the trailing-byte branch below consumes them.
                            if (old.TotalCountRemaining == 0)
                                old.Reset();
                        }
                    }
                }

                return;
            }

            // Payload bytes
            if (old.DataCountRemaining > 0)
            {
                // Each payload byte is decrypted, stored and counted against both lengths. When
                // the inner length is reached the frame is emitted and the parser reset, so any
                // further bytes the total counted are read as sync-search input.
                byte decrypted = cipher.DecryptByte(unescaped);

                old.StorePayload(decrypted);
                old.DataCountRemaining--;
                old.TotalCountRemaining--;

                if (old.TotalCountRemaining < 0)
                {
                    old.Reset();
                    return;
                }

                if (old.DataCountRemaining == 0)
                {
                    EmitFrame(old.GetPayloadCopy());
                    old.Reset();
                }

                return;
            }

            // Extra trailing bytes are ignored.
            old.TotalCountRemaining--;

            // Counts off trailing bytes left in the total after an empty inner payload, then
            // returns to the sync search.
            if (old.TotalCountRemaining <= 0)
                old.Reset();
        }

        // -------------------------------------------------
        // BUILD TX FRAME
        // -------------------------------------------------
        public byte[] BuildTxFrame(byte[] payload)
        {
            // Builds the mode-specific raw frame, then escapes it. A null payload is treated as
            // empty, and pass-through modes escape the payload directly. The first call after an
            // encrypted mode is chosen also sends the escaped seed in front of the frame.
            if (payload == null)
                payload = Array.Empty<byte>();

            byte[] rawFrame;

            switch (Mode)
            {
                case TelnenoMode.NonEncrypted:
                case TelnenoMode.V3_NonEncrypted:
                    rawFrame = payload;
                    break;

                case TelnenoMode.Encrypted:
                case TelnenoMode.Encrypted2:
                    rawFrame = BuildOldEncrypted(payload);
                    break;

                case TelnenoMode.V3_Encrypted:
                case TelnenoMode.V3_Encrypted2:
                    rawFrame = BuildEncryptedSimple(payload);
                    break;

                default:
                    rawFrame = payload;
                    break;
            }

            // The seed and the frame are escaped separately and joined. Because escaping works
            // byte by byte, this gives the same bytes as escaping them together.
            if (!seedSent && pendingSeed != null)
            {
                seedSent = true;
                byte[] seedEsc = TelnenoUtils.Escape(pendingSeed);
                byte[] frameEsc = TelnenoUtils.Escape(rawFrame);

                byte[] combined = new byte[seedEsc.Length + frameEsc.Length];
                Buffer.BlockCopy(seedEsc, 0, combined, 0, seedEsc.Length);
                Buffer.BlockCopy(frameEsc, 0, combined, seedEsc.Length, frameEsc.Length);
                return combined;
            }

            return TelnenoUtils.Escape(rawFrame);
        }

        /// <summary>
        /// Encrypts byte by byte with no header, matching the V3 branch in FeedByte.
        /// </summary>
        private byte[] BuildEncryptedSimple(byte[] payload)
        {
            // V3 encrypts payload bytes only.
            byte[] enc = new byte[payload.Length];
            for (int i = 0; i < payload.Length; i++)
                enc[i] = cipher.EncryptByte(payload[i]);
            return enc;
        }

        /// <summary>
        /// Layout is AA AA, the total big-endian, the encrypted inner length big-endian, then the
        /// encrypted payload. Example: a 3-byte payload gives a total of 5 and a 9-byte buffer, AA
        /// AA 00 05 followed by five encrypted bytes. The total covers the inner length and
        /// payload, which is what ProcessOldMode counts down.
        /// </summary>
        private byte[] BuildOldEncrypted(byte[] payload)
        {
            int payloadLen = payload.Length;
            int total = payloadLen + 2;
            byte[] buf = new byte[6 + payloadLen];

            int p = 0;
            // 0x10 is escaped later by TelnenoUtils.Escape, no need to hand-escape here.
            // 0xAA pattern at the head:
            buf[p++] = OldSyncFlag;
            buf[p++] = OldSyncFlag;
            // total = payloadLen + 2, big-endian
            buf[p++] = (byte)((total >> 8) & 0xFF);
            buf[p++] = (byte)(total & 0xFF);
            // inner length, encrypted
            buf[p++] = cipher.EncryptByte((byte)((payloadLen >> 8) & 0xFF));
            buf[p++] = cipher.EncryptByte((byte)(payloadLen & 0xFF));
            // payload, encrypted
            for (int i = 0; i < payload.Length; i++)
                buf[p++] = cipher.EncryptByte(payload[i]);

            return buf;
        }
    }
}
