// Stand-in for the real chat server's UDP voice: takes the chat client's voice packets and relays
// their PCM to the room's other voice participants.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ChatServer;

public sealed class VoiceRelay(ChatState state, int port) : IDisposable
{
    private const string Tag = "MMVC1";
    private const int TokenLength = 32;

    private readonly UdpClient _udpClient = new(new IPEndPoint(IPAddress.Any, port));

    public int Port => ((IPEndPoint)_udpClient.Client.LocalEndPoint!).Port;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await _udpClient.ReceiveAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            var relayed = Relay(received.Buffer, received.RemoteEndPoint);
            foreach (var target in relayed?.Targets ?? [])
            {
                await _udpClient.SendAsync(relayed!.Value.Packet, target, cancellationToken);
            }
        }
    }

    /// <summary>
    /// In: tag, room length, room, 32-byte token, 2-byte PCM length, PCM. Out: tag, sender length,
    /// sender, 2-byte PCM length, PCM. A packet that is malformed or not a participant's is dropped.
    /// </summary>
    private (byte[] Packet, List<IPEndPoint> Targets)? Relay(byte[] packet, IPEndPoint source)
    {
        if (packet.Length < Tag.Length + 1 || Encoding.ASCII.GetString(packet, 0, Tag.Length) != Tag)
        {
            return null;
        }

        int roomLength = packet[Tag.Length];
        int tokenOffset = Tag.Length + 1 + roomLength;
        int pcmOffset = tokenOffset + TokenLength + 2;
        if (packet.Length < pcmOffset)
        {
            return null;
        }

        int pcmLength = BitConverter.ToUInt16(packet, pcmOffset - 2);
        if (pcmLength == 0 || packet.Length < pcmOffset + pcmLength)
        {
            return null;
        }

        var roomId = Encoding.UTF8.GetString(packet, Tag.Length + 1, roomLength);
        var token = Encoding.ASCII.GetString(packet, tokenOffset, TokenLength).TrimEnd();
        if (state.RouteVoice(roomId, token, source) is not { } route)
        {
            return null;
        }

        var sender = Encoding.UTF8.GetBytes(route.Sender);
        using var output = new MemoryStream();
        output.Write(Encoding.ASCII.GetBytes(Tag));
        output.WriteByte((byte)sender.Length);
        output.Write(sender);
        output.Write(packet, pcmOffset - 2, 2 + pcmLength);
        return (output.ToArray(), route.Targets);
    }

    public void Dispose() => _udpClient.Dispose();
}
