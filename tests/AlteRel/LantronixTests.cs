/*
 * Runs the Lantronix XNet clients against a LantronixDevice stub that answers on loopback. The
 * stub is started with a known config record and MAC. Tests discover the stub, read its config
 * record, write and apply new addresses, and compare the result with the stub's stored record. A
 * silent UDP socket stands in for a device that never answers, so the clients' null, false, empty
 * and exception outcomes can be checked. Pure tests cover payload parsing, building and netmask
 * conversion without any socket.
 */
using System.Net;
using System.Net.Sockets;
using AlteRel.Lantronix;
using Stubs;
using Xunit;

namespace Tests.AlteRel;

public class LantronixTests
{
    /// <summary>
    /// Loopback serves as the local bind address, the device address and the broadcast address in
    /// most calls.
    /// </summary>
    private static readonly IPAddress Lo = IPAddress.Loopback;
    private static readonly byte[] Mac = { 0x00, 0x20, 0x4A, 0xAB, 0xCD, 0xEF };
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own service and client.
    /// </summary>
    private readonly LantronixXNetService service = new(new LantronixXNetClient());

    /// <summary>
    /// The filler holds distinct byte values so that a byte lost or moved during a write shows up
    /// in the comparison after it. HostBits 8 corresponds to a mask with the low eight bits clear.
    /// </summary>
    private static LantronixConfig0Record Sample() => new()
    {
        IpAddressConfig = IPAddress.Parse("10.20.30.40"),
        Flag = 0x05,
        HostBits = 8,
        TcpKeepAlive = 45,
        Password = "pw",
        Gateway = IPAddress.Parse("10.20.30.1"),
        Filler = Enumerable.Range(0, 96).Select(i => (byte)i).ToArray(),
        DeviceName = "PUMPXP",
    };

    /// <summary>
    /// The stub is started before it is returned so it already listens when the test sends. Each
    /// test disposes it with using.
    /// </summary>
    private static LantronixDevice Device()
    {
        var device = new LantronixDevice(Lo, Sample(), Mac);
        device.Start();
        return device;
    }

    [Fact]
    public async Task Discovery_finds_the_device_once()
    {
        using LantronixDevice device = Device();

        // Within the 600 ms window the stub must be reported exactly once, with its MAC formatted
        // as upper-case hyphenated hex.
        List<LantronixXNetDeviceInfo> found = await new LantronixXNetDiscoveryClient().DiscoverAsync(Lo, Lo, TimeSpan.FromMilliseconds(600), CancellationToken.None);

        LantronixXNetDeviceInfo info = Assert.Single(found);
        Assert.Equal("00-20-4A-AB-CD-EF", info.MacAddress);
        Assert.Equal("XPort .NET", info.ProductType);
        Assert.Equal("X6", info.FirmwareTypeCode);
        Assert.Equal(Lo, info.DeviceIp);
        // The raw reply is kept whole, and the parser requires exactly this 30-byte length.
        Assert.Equal(30, info.Raw.Length);
    }

    [Fact]
    public void TryParseDiscoveryReply_refuses_short_replies()
    {
        var from = new IPEndPoint(Lo, 30718);
        // A reply one byte short, a null buffer or a null sender all give null rather than
        // throwing.
        Assert.Null(LantronixXNetDiscoveryClient.TryParseDiscoveryReply(from, new byte[29]));
        Assert.Null(LantronixXNetDiscoveryClient.TryParseDiscoveryReply(from, null));
        Assert.Null(LantronixXNetDiscoveryClient.TryParseDiscoveryReply(null, new byte[30]));
        var reply = new byte[30];
        reply[8] = (byte)'T';
        reply[9] = (byte)'2';
        LantronixXNetDeviceInfo info = LantronixXNetDiscoveryClient.TryParseDiscoveryReply(from, reply);
        // The product type is derived from the two code bytes at offsets 8 and 9. The untouched
        // zero bytes give an all-zero MAC.
        Assert.Equal(("XPress .NET", "T2", "00-00-00-00-00-00"), (info.ProductType, info.FirmwareTypeCode, info.MacAddress));
    }

    [Fact]
    public async Task Config0_is_read_with_its_address_mask_gateway_and_name()
    {
        using LantronixDevice device = Device();

        LantronixConfig0Record r = await service.ReadConfig0Async(Lo, Lo, 1000, CancellationToken.None);
        // The mask is not stored in the record but computed by GetSubnetMask from HostBits.
        Assert.Equal((IPAddress.Parse("10.20.30.40"), IPAddress.Parse("255.255.255.0"), IPAddress.Parse("10.20.30.1"), "PUMPXP"),
            (r.IpAddressConfig, r.GetSubnetMask(), r.Gateway, r.DeviceName));

        Assert.Equal("PUMPXP", (await service.ReadConfig0WithBroadcastFallbackAsync(Lo, Lo, 1000, CancellationToken.None)).DeviceName);
        // Both fallback overloads return the same record when the device answers.
        Assert.Equal("PUMPXP", (await service.ReadConfig0WithBroadcastFallbackAsync(Lo, Lo, Lo, 0, 1000, CancellationToken.None)).DeviceName);
        byte[] raw = await new LantronixXNetClient().GetRecordPayloadAsync(Lo, Lo, Lo, 0, LantronixXNetConstants.CmdGetConfig0, 1000, CancellationToken.None);
        // The raw record payload is 120 bytes, the same length BuildPayload produces.
        Assert.Equal(120, raw.Length);
    }

    [Fact]
    public async Task A_static_address_is_applied_and_the_other_fields_are_kept()
    {
        using LantronixDevice device = Device();
        LantronixConfig0Record before = await service.ReadConfig0Async(Lo, Lo, 1000, CancellationToken.None);

        // ToPayload replaces only address, mask and gateway; every other field comes from the
        // record that was read.
        byte[] payload = before.ToPayload(IPAddress.Parse("172.16.5.9"), IPAddress.Parse("255.255.0.0"), IPAddress.Parse("172.16.0.1"));
        await service.ApplyStaticIpWireExactUnicastOnlyAsync(Lo, Lo, payload, 0, 1000, CancellationToken.None);

        LantronixConfig0Record after = await service.ReadConfig0Async(Lo, Lo, 1000, CancellationToken.None);
        Assert.Equal((IPAddress.Parse("172.16.5.9"), IPAddress.Parse("255.255.0.0"), IPAddress.Parse("172.16.0.1")),
            (after.IpAddressConfig, after.GetSubnetMask(), after.Gateway));
        // Flag, keep-alive, password, name and the whole filler must survive the apply unchanged.
        Assert.Equal((before.Flag, before.TcpKeepAlive, before.Password, before.DeviceName), (after.Flag, after.TcpKeepAlive, after.Password, after.DeviceName));
        Assert.Equal(before.Filler, after.Filler);
    }

    [Fact]
    public async Task A_written_record_is_acknowledged()
    {
        using LantronixDevice device = Device();
        byte[] payload = Sample().ToPayload(IPAddress.Parse("192.168.7.7"), IPAddress.Parse("255.255.255.128"), IPAddress.Parse("192.168.7.1"));

        Assert.True(await new LantronixXNetClient().SetRecordPayloadAsync(Lo, Lo, Lo, LantronixXNetConstants.CmdSetConfig0, 0, payload, 1000, CancellationToken.None));
        // A mask with a last octet of 128 leaves 7 host bits, which the stub stores in its record.
        Assert.Equal((IPAddress.Parse("192.168.7.7"), (byte)7), (device.Record.IpAddressConfig, device.Record.HostBits));

        // A write that the selected device (127.0.0.2, silent) leaves unanswered is not sent to the
        // broadcast address, where this other device would take it.
        byte[] other = Sample().ToPayload(IPAddress.Parse("10.9.9.9"), IPAddress.Parse("255.0.0.0"), IPAddress.Parse("10.0.0.1"));
        Assert.False(await new LantronixXNetClient().SetRecordPayloadAsync(Lo, IPAddress.Parse("127.0.0.2"), Lo, LantronixXNetConstants.CmdSetConfig0, 0, other, 200, CancellationToken.None));
        Assert.Equal(IPAddress.Parse("192.168.7.7"), device.Record.IpAddressConfig);
    }

    [Fact]
    public async Task A_device_that_never_answers_gives_null_false_or_the_first_missing_reply()
    {
        // Binding the XNet port without ever replying makes every request go unanswered. The
        // socket also collects the sent datagrams.
        using var silent = new UdpClient(new IPEndPoint(Lo, LantronixXNetConstants.UdpPort));
        var client = new LantronixXNetClient();
        CancellationToken ct = CancellationToken.None;

        // Each entry point shows its own form of no reply: a null record, a null payload, false
        // for a write and an empty discovery list.
        Assert.Null(await service.ReadConfig0Async(Lo, Lo, 200, ct));
        Assert.Null(await service.ReadConfig0WithBroadcastFallbackAsync(Lo, Lo, Lo, 0, 200, ct));
        Assert.Null(await client.GetRecordPayloadAsync(Lo, Lo, Lo, 0, LantronixXNetConstants.CmdGetConfig0, 200, ct));
        Assert.False(await client.SetRecordPayloadAsync(Lo, Lo, Lo, LantronixXNetConstants.CmdSetConfig0, 0, new byte[128], 200, ct));
        Assert.Empty(await new LantronixXNetDiscoveryClient().DiscoverAsync(Lo, Lo, TimeSpan.FromMilliseconds(200), ct));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApplyStaticIpWireExactUnicastOnlyAsync(Lo, Lo, new byte[128], 0, 200, ct));
        // Only the apply call throws; its message names the command that was sent and the reply
        // that was expected.
        Assert.Equal("No reply to E3 (expected D3) from selected device.", ex.Message);
        // Queued datagrams prove the requests were really sent and not dropped before reaching the
        // port.
        Assert.True(silent.Available > 0);

        // The fallback to a subnet-directed broadcast address (loopback's) is sent, not refused.
        IPAddress subnet = IPAddress.Parse("127.255.255.255");
        Assert.Null(await client.GetRecordPayloadAsync(Lo, Lo, subnet, 0, LantronixXNetConstants.CmdGetConfig0, 200, ct));
        Assert.Null(await service.ReadConfig0WithBroadcastFallbackAsync(Lo, Lo, subnet, 0, 200, ct));
    }

    [Fact]
    public void Config0_payload_round_trips_and_masks_convert_to_host_bits()
    {
        LantronixConfig0Record s = Sample();
        // The password is cut to 4 characters and the name to 8. A 3-byte filler is padded out to
        // the fixed 96 bytes.
        byte[] payload = LantronixConfig0Record.BuildPayload(s.IpAddressConfig, 1, s.Flag, s.HostBits, s.TcpKeepAlive, "toolongpw", s.Gateway, new byte[3], "a-very-long-name");
        Assert.Equal(120, payload.Length);
        // The configured address occupies the first four payload bytes in network order.
        Assert.Equal(new byte[] { 10, 20, 30, 40 }, payload.Take(4));

        LantronixConfig0Record r = LantronixConfig0Record.Parse(payload);
        Assert.Equal((s.IpAddressConfig, (byte)1, s.Flag, s.HostBits, s.TcpKeepAlive, "tool", s.Gateway, "a-very-l"),
            (r.IpAddressConfig, r.Reserved, r.Flag, r.HostBits, r.TcpKeepAlive, r.Password, r.Gateway, r.DeviceName));
        Assert.Equal(new byte[96], r.Filler);

        // The two conversions are inverses: 8 host bits give a mask ending in 0, 32 host bits give
        // an all-zero mask and 0 gives all ones.
        Assert.Equal(IPAddress.Parse("255.255.255.0"), LantronixConfig0Record.HostBitsToMask(8));
        Assert.Equal(IPAddress.Parse("0.0.0.0"), LantronixConfig0Record.HostBitsToMask(32));
        Assert.Equal(IPAddress.Parse("255.255.255.255"), LantronixConfig0Record.HostBitsToMask(0));
        Assert.Equal(16, LantronixConfig0Record.MaskToHostBits(IPAddress.Parse("255.255.0.0")));
        Assert.Equal(32, LantronixConfig0Record.MaskToHostBits(IPAddress.Parse("0.0.0.0")));
        // Fixes the reply code expected for the set command and the override for the apply
        // command.
        Assert.Equal(0xBA, LantronixXNetConstants.GetExpectedAck(LantronixXNetConstants.CmdSetConfig0));
        Assert.Equal(0xFB, LantronixXNetConstants.GetExpectedAckOverride(LantronixXNetConstants.CmdApplyConfig0));
    }

    [Fact]
    public void A_short_payload_is_refused_or_padded()
    {
        // A payload under 16 bytes is too short to parse and throws. A 20-byte one parses, with
        // the missing filler padded to 96 bytes and an empty name.
        Assert.Throws<EndOfStreamException>(() => LantronixConfig0Record.Parse(new byte[15]));
        LantronixConfig0Record r = LantronixConfig0Record.Parse(LantronixConfig0Record.BuildPayload(Lo, 0, 0, 8, 0, "", Lo, null, "").Take(20).ToArray());
        Assert.Equal(96, r.Filler.Length);
        Assert.Equal("", r.DeviceName);
        // Null input to Parse or a null address to ToPayload raises ArgumentNullException instead
        // of producing a partial payload.
        Assert.Throws<ArgumentNullException>(() => LantronixConfig0Record.Parse(null));
        Assert.Throws<ArgumentNullException>(() => Sample().ToPayload(null, Lo, Lo));
    }
}
