/*
 * Drives TelnenoProtocolEngine in each mode by priming it, building transmit bytes and feeding
 * them back through the same engine. Decoded data arrives through the OnPlainByte event in the
 * plain and V3 modes and through OnFrame in the older encrypted modes. The encrypted modes put an
 * escaped 16-byte seed before the first frame, which SkipSeed removes so only frame bytes are fed
 * back. The cipher and escaping helpers are checked on their own at the end.
 */
using AlteRel.Telneno;
using Xunit;

namespace Tests.AlteRel;

public class TelnenoTests
{
    private sealed class Received
    {
        /// <summary>
        /// Collects bytes and frames as events fire, so a test can compare everything received
        /// after feeding.
        /// </summary>
        public readonly List<byte> Plain = new();
        public readonly List<byte[]> Frames = new();

        public Received(TelnenoProtocolEngine engine)
        {
            engine.OnPlainByte += b => Plain.Add(b);
            engine.OnFrame += f => Frames.Add(f);
        }
    }

    /// <summary>
    /// Splits the first transmission into the escaped 16-byte seed and the frame after it.
    /// </summary>
    private static byte[] SkipSeed(byte[] tx)
    {
        bool flag = false;
        int values = 0, i = 0;
        // The seed is escaped on the wire, so it can take more than 16 bytes. The loop counts
        // decoded values, not bytes, and the escape flag carries over between bytes.
        while (values < 16)
        {
            if (TelnenoUtils.TryUnescape(tx[i++], ref flag, out _)) values++;
        }
        return tx.Skip(i).ToArray();
    }

    /// <summary>
    /// Holds each byte the escaping changes, 0x00, 0x10 and 0xFF, plus 0xAA, which passes through
    /// unchanged.
    /// </summary>
    private static readonly byte[] Payload = { 0x41, 0x00, 0x10, 0xFF, 0x42, 0xAA };

    [Theory]
    [InlineData(TelnenoMode.V3_Encrypted)]
    [InlineData(TelnenoMode.V3_Encrypted2)]
    public void V3_encrypted_sends_the_seed_first_and_a_frame_decrypts_back(TelnenoMode mode)
    {
        var engine = new TelnenoProtocolEngine();
        var rx = new Received(engine);
        engine.PrimeMode((byte)mode);

        byte[] first = engine.BuildTxFrame(Payload);
        byte[] second = engine.BuildTxFrame(Payload);
        byte[] frame = SkipSeed(first);

        Assert.True(first.Length >= 16 + Payload.Length);
        // The second frame has no seed. Each escaped byte adds one 0x10 on the wire, so removing
        // those leaves the payload length.
        Assert.Equal(Payload.Length, second.Length - second.Count(b => b == 0x10));
        // The frame after the seed must differ from the merely escaped payload, showing it was
        // encrypted.
        Assert.NotEqual(TelnenoUtils.Escape(Payload), frame);

        foreach (byte b in frame.Concat(second)) engine.FeedByte(b);
        Assert.Equal(Payload.Concat(Payload), rx.Plain);
        // V3 modes deliver decoded data as plain bytes and raise no frame event.
        Assert.Empty(rx.Frames);
    }

    [Theory]
    [InlineData(TelnenoMode.Encrypted)]
    [InlineData(TelnenoMode.Encrypted2)]
    public void Old_encrypted_frames_with_AA_AA_and_comes_back_as_one_frame(TelnenoMode mode)
    {
        var engine = new TelnenoProtocolEngine();
        var rx = new Received(engine);
        engine.PrimeMode((byte)mode);

        byte[] frame = SkipSeed(engine.BuildTxFrame(Payload));
        // A null payload still produces a complete frame with no data in it.
        byte[] empty = engine.BuildTxFrame(null);
        byte[] second = engine.BuildTxFrame(new byte[] { 0x07 });

        // The total length goes big-endian and in clear, its zero high byte escaped as 10 30.
        Assert.Equal(new byte[] { 0xAA, 0xAA, 0x10, 0x30, (byte)(Payload.Length + 2) }, frame.Take(5));
        Assert.Equal(new byte[] { 0xAA, 0xAA, 0x10, 0x30, 0x03 }, second.Take(5));

        // A stray byte and a lone sync flag before the frame are skipped.
        // A frame of no payload comes back empty and the frame after it is kept.
        foreach (byte b in new byte[] { 0x55, 0xAA, 0x01 }.Concat(frame).Concat(empty).Concat(second)) engine.FeedByte(b);
        Assert.Equal(3, rx.Frames.Count);
        Assert.Equal(Payload, rx.Frames[0]);
        Assert.Empty(rx.Frames[1]);
        Assert.Equal(new byte[] { 0x07 }, rx.Frames[2]);
        // Framed modes report everything through OnFrame and nothing as plain bytes.
        Assert.Empty(rx.Plain);
    }

    [Theory]
    [InlineData(TelnenoMode.NonEncrypted)]
    [InlineData(TelnenoMode.V3_NonEncrypted)]
    public void Plain_modes_send_no_seed_and_escape_0x00_0x10_0xFF(TelnenoMode mode)
    {
        var engine = new TelnenoProtocolEngine();
        var rx = new Received(engine);
        engine.PrimeMode((byte)mode);

        byte[] tx = engine.BuildTxFrame(Payload);
        // Traced: 0x00, 0x10 and 0xFF become 10 30, 10 31 and 10 46; 0x41, 0x42 and 0xAA pass
        // unchanged.
        Assert.Equal(new byte[] { 0x41, 0x10, 0x30, 0x10, 0x31, 0x10, 0x46, 0x42, 0xAA }, tx);

        foreach (byte b in tx) engine.FeedByte(b);
        Assert.Equal(Payload, rx.Plain);
        // An escape flag followed by an unknown code yields nothing.
        engine.FeedByte(0x10);
        engine.FeedByte(0x99);
        // The plain byte count stays at the payload length after the unknown escape code.
        Assert.Equal(Payload.Length, rx.Plain.Count);
    }

    [Fact]
    public void An_invalid_mode_is_ignored_and_a_primed_mode_stays_locked()
    {
        var engine = new TelnenoProtocolEngine();
        var detected = new List<TelnenoMode>();
        engine.OnModeDetected += m => detected.Add(m);

        engine.PrimeMode(7);
        // An invalid mode value leaves the engine in None, where BuildTxFrame returns the bytes
        // unchanged.
        Assert.Equal(TelnenoMode.None, engine.Mode);
        Assert.Equal(new byte[] { 1, 2 }, engine.BuildTxFrame(new byte[] { 1, 2 }));

        engine.PrimeMode((byte)TelnenoMode.NonEncrypted);
        engine.PrimeMode((byte)TelnenoMode.V3_Encrypted);
        // The first valid mode locks; the second prime is ignored and OnModeDetected fires only
        // once.
        Assert.Equal(TelnenoMode.NonEncrypted, engine.Mode);
        Assert.Equal(new[] { TelnenoMode.NonEncrypted }, detected);
        Assert.False(TelnenoUtils.IsValidMode(0));
        Assert.Empty(TelnenoUtils.Escape(null));
    }

    [Fact]
    public void Cipher_needs_a_16_byte_key_and_seed()
    {
        var cipher = new TelnenoCipher();
        // Encrypting before Initialize throws. Both the key and the seed must be exactly 16 bytes,
        // so 8 and 15 are refused.
        Assert.Throws<InvalidOperationException>(() => cipher.EncryptByte(1));
        Assert.Throws<ArgumentException>(() => cipher.Initialize(new byte[8]));
        cipher.Initialize(new byte[16]);
        Assert.Throws<ArgumentException>(() => cipher.Seed(new byte[15]));
    }
}
