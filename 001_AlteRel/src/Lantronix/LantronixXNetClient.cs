/*
 * Sends one UDP request to a device's fixed port and waits for a matching reply, in three forms: a
 * read that returns the reply payload, a write that reports whether an acknowledgement came, and a
 * general exchange with a caller-chosen reply opcode. A request is a 4-byte header of 0, header
 * flag, 0 and command, followed by any payload. A reply is matched on its fourth byte and, when
 * asked, on its source address. Each attempt opens its own socket on the given local address and a
 * free port, and disposes it afterwards.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AlteRel.Lantronix
{
    public sealed class LantronixXNetClient
    {
        /// <summary>
        /// Sends command and takes the first reply whose fourth byte is command + 1. It tries
        /// unicast to deviceIp from any source first, then, only if that timed out, broadcastIp
        /// accepting deviceIp alone. Each step has a full timeoutMs, so a failed read takes about
        /// twice that. Returns the bytes after the header, or null.
        /// </summary>
        public async Task<byte[]> GetRecordPayloadAsync(
            IPAddress localIp,
            IPAddress deviceIp,
            IPAddress broadcastIp,
            byte headerFlag,
            byte command,
            int timeoutMs,
            CancellationToken ct)
        {
            if (localIp == null) throw new ArgumentNullException(nameof(localIp));
            if (deviceIp == null) throw new ArgumentNullException(nameof(deviceIp));
            if (broadcastIp == null) throw new ArgumentNullException(nameof(broadcastIp));

            // The byte cast wraps, so 0xF8 expects 0xF9 and 0xFF would expect 0x00.
            var expectedReply = (byte)(command + 1);

            // Step 1: unicast to the selected device only
            var unicastResult = await GetRecordPayloadCoreAsync(
                localIp,
                deviceIp,
                headerFlag,
                command,
                expectedReply,
                timeoutMs,
                ct,
                requiredSourceIp: null);

            if (unicastResult != null)
                return unicastResult;

            // Step 2: directed broadcast fallback, but accept only replies from the real selected device
            return await GetRecordPayloadCoreAsync(
                localIp,
                broadcastIp,
                headerFlag,
                command,
                expectedReply,
                timeoutMs,
                ct,
                requiredSourceIp: deviceIp);
        }

        /// <summary>
        /// One pending ReceiveAsync is kept across iterations and raced against a 100 ms delay only
        /// so the deadline and token get rechecked; a datagram arriving between checks still
        /// completes that receive. The deadline is tested between waits, so the wait can overrun
        /// timeoutMs by up to about 100 ms.
        /// </summary>
        private async Task<byte[]> GetRecordPayloadCoreAsync(
            IPAddress localIp,
            IPAddress destIp,
            byte headerFlag,
            byte command,
            byte expectedReply,
            int timeoutMs,
            CancellationToken ct,
            IPAddress requiredSourceIp = null)
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);

            // SO_BROADCAST is on for every send: a subnet-directed broadcast address, which the
            // socket cannot tell from a unicast one, is refused without it, and a unicast send is
            // not changed by it.
            udp.EnableBroadcast = true;
            // Binding to localIp fixes the request's source address, so the reply is addressed to
            // this host; port 0 lets the system pick a free port.
            udp.Client.Bind(new IPEndPoint(localIp, 0));

            var dest = new IPEndPoint(destIp, LantronixXNetConstants.UdpPort);
            var packet = new byte[] { 0, headerFlag, 0, command };

            await udp.SendAsync(packet, packet.Length, dest);

            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            Task<UdpReceiveResult> rxTask = null;
            while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
            {
                rxTask ??= udp.ReceiveAsync(ct).AsTask();
                var delayTask = Task.Delay(100, ct);

                var done = await Task.WhenAny(rxTask, delayTask);
                if (done != rxTask)
                    continue;

                var rx = await rxTask;
                rxTask = null;

                // A reply from another address is dropped before the opcode test, and the wait
                // goes on.
                if (requiredSourceIp != null)
                {
                    if (!rx.RemoteEndPoint.Address.Equals(requiredSourceIp))
                        continue;
                }

                // Length must exceed 4, so a bare header with the right opcode is not accepted
                // here and the wait continues.
                if (rx.Buffer != null &&
                    rx.Buffer.Length > 4 &&
                    rx.Buffer[3] == expectedReply)
                {
                    var payload = new byte[rx.Buffer.Length - 4];
                    Buffer.BlockCopy(rx.Buffer, 4, payload, 0, payload.Length);
                    return payload;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes payload to deviceIp and reports whether an acknowledgement came. Both attempts
        /// unicast the same packet to deviceIp. The first takes an acknowledgement from any source
        /// and the second only from deviceIp, so a write with no acknowledgement is sent twice and
        /// takes about twice timeoutMs. Note that command comes before headerFlag here, the reverse
        /// of GetRecordPayloadAsync.
        /// </summary>
        public async Task<bool> SetRecordPayloadAsync(
            IPAddress localIp,
            IPAddress deviceIp,
            IPAddress broadcastIp,
            byte command,
            byte headerFlag,
            byte[] payload,
            int timeoutMs,
            CancellationToken ct)
        {
            if (localIp == null) throw new ArgumentNullException(nameof(localIp));
            if (deviceIp == null) throw new ArgumentNullException(nameof(deviceIp));
            if (broadcastIp == null) throw new ArgumentNullException(nameof(broadcastIp));
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            // Step 1: unicast to the selected device only
            var unicastOk = await SetRecordPayloadCoreAsync(
                localIp,
                deviceIp,
                command,
                headerFlag,
                payload,
                timeoutMs,
                ct,
                requiredSourceIp: null);

            if (unicastOk)
                return true;

            // Step 2: unicast once more, accepting the ACK from the selected device only. A write is
            // never broadcast, since its payload names no device and every device would take it.
            return await SetRecordPayloadCoreAsync(
                localIp,
                deviceIp,
                command,
                headerFlag,
                payload,
                timeoutMs,
                ct,
                requiredSourceIp: deviceIp);
        }

        private async Task<bool> SetRecordPayloadCoreAsync(
            IPAddress localIp,
            IPAddress destIp,
            byte command,
            byte headerFlag,
            byte[] payload,
            int timeoutMs,
            CancellationToken ct,
            IPAddress requiredSourceIp = null)
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);

            bool isBroadcast =
                destIp.Equals(IPAddress.Broadcast) ||
                destIp.Equals(new IPAddress(new byte[] { 255, 255, 255, 255 }));

            udp.EnableBroadcast = isBroadcast;
            udp.Client.Bind(new IPEndPoint(localIp, 0));

            var dest = new IPEndPoint(destIp, LantronixXNetConstants.UdpPort);

            var packet = new byte[4 + payload.Length];
            packet[0] = 0;
            packet[1] = headerFlag;
            packet[2] = 0;
            packet[3] = command;
            Buffer.BlockCopy(payload, 0, packet, 4, payload.Length);

            await udp.SendAsync(packet, packet.Length, dest);

            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            Task<UdpReceiveResult> rxTask = null;
            while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
            {
                rxTask ??= udp.ReceiveAsync(ct).AsTask();
                var delayTask = Task.Delay(100, ct);

                var done = await Task.WhenAny(rxTask, delayTask);
                if (done != rxTask)
                    continue;

                var rx = await rxTask;
                rxTask = null;

                // When a source is required, ignore replies from anything except the selected device.
                if (requiredSourceIp != null)
                {
                    if (!rx.RemoteEndPoint.Address.Equals(requiredSourceIp))
                        continue;
                }

                // Four bytes are enough here because only the opcode is read.
                if (rx.Buffer == null || rx.Buffer.Length < 4)
                    continue;

                byte rxOp = rx.Buffer[3];

                // Normal ACK pattern:
                // B0..BF, often command+1
                byte ackA = (byte)(command + 1);
                // ackB keeps the command's low nibble under a high nibble of B, the same as
                // GetExpectedAck: 0xFA gives 0xBA, while ackA gives 0xFB.
                byte ackB = (byte)(0xB0 | (command & 0x0F));

                // Exact override, e.g. config0 write FD -> FB
                byte ackOverride = LantronixXNetConstants.GetExpectedAckOverride(command);

                // For CmdApplyConfig0 (0xFD) the accepted opcodes are 0xFE, 0xBD and 0xFB. For
                // 0xFA the override equals ackB, so only 0xFB and 0xBA count.
                if (rxOp == ackA || rxOp == ackB || rxOp == ackOverride)
                    return true;

                // Not the expected ACK. Do not abort early, because packets may still arrive.
            }

            return false;
        }

        /// <summary>
        /// Sends header and payload to destIp and returns the payload of the first reply whose
        /// fourth byte equals expectedOp, taken from requiredSourceIp when that is not null. A bare
        /// 4-byte reply matches and gives an empty array, so null means only that no match came in
        /// time or the send failed as unreachable.
        /// </summary>
        public async Task<byte[]> ExchangeAsync(
            IPAddress localIp,
            IPAddress destIp,
            byte headerFlag,
            byte command,
            byte[] payload,
            byte expectedOp,
            int timeoutMs,
            CancellationToken ct,
            IPAddress requiredSourceIp)
        {
            if (localIp == null) throw new ArgumentNullException(nameof(localIp));
            if (destIp == null) throw new ArgumentNullException(nameof(destIp));
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            using var udp = new UdpClient(AddressFamily.InterNetwork);

            // On for every send, as in GetRecordPayloadCoreAsync.
            udp.EnableBroadcast = true;
            udp.Client.Bind(new IPEndPoint(localIp, 0));

            var dest = new IPEndPoint(destIp, LantronixXNetConstants.UdpPort);

            var packet = new byte[4 + payload.Length];
            packet[0] = 0x00;
            packet[1] = headerFlag;
            packet[2] = 0x00;
            packet[3] = command;

            if (payload.Length > 0)
                Buffer.BlockCopy(payload, 0, packet, 4, payload.Length);

            // An unreachable network or host gives the same null as a timeout; any other socket
            // error reaches the caller.
            try
            {
                await udp.SendAsync(packet, packet.Length, dest);
            }
            catch (SocketException ex) when (
                ex.SocketErrorCode == SocketError.NetworkUnreachable ||
                ex.SocketErrorCode == SocketError.HostUnreachable)
            {
                return null;
            }

            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            Task<UdpReceiveResult> rxTask = null;
            while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
            {
                rxTask ??= udp.ReceiveAsync(ct).AsTask();
                var delayTask = Task.Delay(100, ct);

                var done = await Task.WhenAny(rxTask, delayTask);
                if (done != rxTask)
                    continue;

                var rx = await rxTask;
                rxTask = null;

                if (requiredSourceIp != null)
                {
                    if (!rx.RemoteEndPoint.Address.Equals(requiredSourceIp))
                        continue;
                }

                if (rx.Buffer == null || rx.Buffer.Length < 4)
                    continue;

                if (rx.Buffer[3] != expectedOp)
                    continue;

                var rxPayload = new byte[rx.Buffer.Length - 4];
                if (rxPayload.Length > 0)
                    Buffer.BlockCopy(rx.Buffer, 4, rxPayload, 0, rxPayload.Length);

                return rxPayload;
            }

            return null;
        }
    }
}
