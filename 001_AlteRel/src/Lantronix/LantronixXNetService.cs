/*
 * Runs config0 reads and the static-IP write sequence through LantronixXNetClient.ExchangeAsync,
 * turning a read reply into a LantronixConfig0Record. Reads try the device by unicast first and
 * fall back to a broadcast that only the selected device's reply can satisfy, each attempt with
 * its own timeout. The write sequence is unicast only, runs five exchanges one after another, and
 * throws InvalidOperationException at the first that gets no reply.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AlteRel.Lantronix
{
    public sealed class LantronixXNetService
    {
        private readonly LantronixXNetClient _client;

        public LantronixXNetService(LantronixXNetClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// Unicast read with header flag 0 through ReadConfig0Async, then a fallback to the limited
        /// broadcast 255.255.255.255. The overload that takes broadcastIp and headerFlag sends its
        /// fallback to broadcastIp instead.
        /// </summary>
        public async Task<LantronixConfig0Record> ReadConfig0WithBroadcastFallbackAsync(
            IPAddress localIp,
            IPAddress deviceIp,
            int timeoutMs,
            CancellationToken ct)
        {
            LantronixConfig0Record direct = await ReadConfig0Async(localIp, deviceIp, timeoutMs, ct);
            if (direct != null)
                return direct;

            // requiredSourceIp keeps replies from other devices answering the broadcast from being
            // parsed as this device's config.
            var payload = await _client.ExchangeAsync(
                localIp: localIp,
                destIp: IPAddress.Broadcast,
                headerFlag: 0x00,
                command: LantronixXNetConstants.CmdGetConfig0,
                payload: Array.Empty<byte>(),
                expectedOp: 0xF9,
                timeoutMs: timeoutMs,
                ct: ct,
                requiredSourceIp: deviceIp);

            if (payload == null)
                return null;

            return LantronixConfig0Record.Parse(payload);
        }
        public async Task<LantronixConfig0Record> ReadConfig0Async(
            IPAddress localIp,
            IPAddress deviceIp,
            int timeoutMs,
            CancellationToken ct)
        {
            // expectedOp 0xF9 is CmdGetConfig0 + 1, the same reply rule as GetRecordPayloadAsync.
            var payload = await _client.ExchangeAsync(
                localIp: localIp,
                destIp: deviceIp,
                headerFlag: 0x00,
                command: LantronixXNetConstants.CmdGetConfig0,
                payload: Array.Empty<byte>(),
                expectedOp: 0xF9,
                timeoutMs: timeoutMs,
                ct: ct,
                requiredSourceIp: null);

            if (payload == null)
                return null;

            // Parse throws on a payload under 16 bytes, so a short reply ends as
            // EndOfStreamException rather than null.
            return LantronixConfig0Record.Parse(payload);
        }

        /// <summary>
        /// Same two-step read as the first overload, but the caller's header flag goes on both
        /// requests and the fallback is sent to broadcastIp.
        /// </summary>
        public async Task<LantronixConfig0Record> ReadConfig0WithBroadcastFallbackAsync(
    IPAddress localIp,
    IPAddress deviceIp,
    IPAddress broadcastIp,
    byte headerFlag,
    int timeoutMs,
    CancellationToken ct)
        {
            var payload = await _client.ExchangeAsync(
                localIp: localIp,
                destIp: deviceIp,
                headerFlag: headerFlag,
                command: LantronixXNetConstants.CmdGetConfig0,
                payload: Array.Empty<byte>(),
                expectedOp: 0xF9,
                timeoutMs: timeoutMs,
                ct: ct,
                requiredSourceIp: null);

            // The broadcast runs only when the unicast read gave null, from a timeout or an
            // unreachable network or host.
            if (payload == null)
            {
                payload = await _client.ExchangeAsync(
                    localIp: localIp,
                    destIp: broadcastIp,
                    headerFlag: headerFlag,
                    command: LantronixXNetConstants.CmdGetConfig0,
                    payload: Array.Empty<byte>(),
                    expectedOp: 0xF9,
                    timeoutMs: timeoutMs,
                    ct: ct,
                    requiredSourceIp: deviceIp);
            }

            if (payload == null)
                return null;

            return LantronixConfig0Record.Parse(payload);
        }


        /// <summary>
        /// Sends E3, E5, E6 and E7 with empty payloads, each expecting the opcode 0x10 lower, then
        /// config0Payload under CmdApplyConfig0 expecting 0xFB. Every step goes to deviceIp and
        /// accepts replies from deviceIp only. Reply payloads are not read, only whether a reply
        /// came. Nothing is undone when a later step fails, and a null config0Payload throws
        /// ArgumentNullException only at the fifth step, after the first four have run.
        /// </summary>
        public async Task ApplyStaticIpWireExactUnicastOnlyAsync(
            IPAddress localIp,
            IPAddress deviceIp,
            byte[] config0Payload,
            byte headerFlag,
            int timeoutMs,
            CancellationToken ct)
        {
            var r1 = await _client.ExchangeAsync(
                localIp,
                deviceIp,
                headerFlag,
                0xE3,
                Array.Empty<byte>(),
                0xD3,
                timeoutMs,
                ct,
                deviceIp);
            if (r1 == null)
                throw new InvalidOperationException("No reply to E3 (expected D3) from selected device.");

            var r2 = await _client.ExchangeAsync(
                localIp,
                deviceIp,
                headerFlag,
                0xE5,
                Array.Empty<byte>(),
                0xD5,
                timeoutMs,
                ct,
                deviceIp);
            if (r2 == null)
                throw new InvalidOperationException("No reply to E5 (expected D5) from selected device.");

            var r3 = await _client.ExchangeAsync(
                localIp,
                deviceIp,
                headerFlag,
                0xE6,
                Array.Empty<byte>(),
                0xD6,
                timeoutMs,
                ct,
                deviceIp);
            if (r3 == null)
                throw new InvalidOperationException("No reply to E6 (expected D6) from selected device.");

            var r4 = await _client.ExchangeAsync(
                localIp,
                deviceIp,
                headerFlag,
                0xE7,
                Array.Empty<byte>(),
                0xD7,
                timeoutMs,
                ct,
                deviceIp);
            if (r4 == null)
                throw new InvalidOperationException("No reply to E7 (expected D7) from selected device.");

            // The payload should be the 120-byte layout from LantronixConfig0Record.ToPayload.
            var r5 = await _client.ExchangeAsync(
                localIp,
                deviceIp,
                headerFlag,
                LantronixXNetConstants.CmdApplyConfig0,
                config0Payload,
                0xFB,
                timeoutMs,
                ct,
                deviceIp);
            if (r5 == null)
                throw new InvalidOperationException("No ACK to FD (expected FB) from selected device.");
        }
    }
}
