/*
 * Streams microphone audio to a voice server over UDP and plays back the audio the server sends.
 * StartAsync stops any earlier session, resolves the host, opens the socket, starts playback and 8
 * kHz 16-bit mono capture, then launches a background receive loop. StopAsync undoes all of it and
 * clears the room and token. Each captured buffer is wrapped by BuildVoicePacket and sent from the
 * capture handler. ReceiveLoopAsync passes each datagram to HandleIncomingAudio, which feeds its
 * PCM into the playback buffer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using NAudio.Wave;

namespace PriveRel.ChatClient.Services
{
    internal sealed class VoiceAudioClient : IDisposable
    {
        /// <summary>
        /// Packets in both directions begin with the same 5-byte ASCII prefix; incoming datagrams
        /// without it are ignored.
        /// </summary>
        private const string SendMagic = "MMVC1";
        private const string ReceiveMagic = "MMVC1";

        private UdpClient _udpClient;
        private IPEndPoint _serverEndPoint;
        private WaveInEvent _waveIn;
        private WaveOutEvent _waveOut;
        private BufferedWaveProvider _playbackBuffer;
        private CancellationTokenSource _receiveCancellationTokenSource;
        private string _roomId;
        private string _sessionToken;
        private bool _isMuted;

        public bool IsRunning
        {
            get { return _udpClient != null; }
        }

        /// <summary>
        /// Muting only suppresses sending; capture keeps running and incoming audio still plays.
        /// </summary>
        public bool IsMuted
        {
            get { return _isMuted; }
            set { _isMuted = value; }
        }

        public float PlaybackVolume
        {
            // While stopped, the getter reports 1.0 and the setter is ignored, so a volume set
            // then does not carry into the next session. While running, values are clamped, e.g.
            // 1.5 becomes 1.0 and -0.2 becomes 0.0.
            get { return _waveOut == null ? 1.0f : _waveOut.Volume; }
            set
            {
                if (_waveOut != null)
                {
                    _waveOut.Volume = Math.Max(0.0f, Math.Min(1.0f, value));
                }
            }
        }

        public async Task StartAsync(string udpHost, int udpPort, string roomId, string sessionToken)
        {
            await StopAsync().ConfigureAwait(false);

            _roomId = roomId;
            _sessionToken = sessionToken;

            // Only the first address DNS returns is used; a null host is looked up as an empty
            // string.
            IPAddress resolvedAddress = Dns.GetHostAddresses(udpHost ?? string.Empty).FirstOrDefault();
            if (resolvedAddress == null)
            {
                throw new InvalidOperationException("No se pudo resolver el host UDP del servidor de voz.");
            }

            _serverEndPoint = new IPEndPoint(resolvedAddress, udpPort);
            _udpClient = new UdpClient();
            _udpClient.Client.ReceiveBufferSize = 131072;
            _udpClient.Client.SendBufferSize = 131072;

            // 800 ms at 8000 samples per second, 2 bytes each, mono holds 12,800 bytes. When
            // packets arrive faster than playback drains them, the excess is discarded rather than
            // throwing.
            _playbackBuffer = new BufferedWaveProvider(new WaveFormat(8000, 16, 1))
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromMilliseconds(800)
            };

            _waveOut = new WaveOutEvent();
            _waveOut.DesiredLatency = 80;
            _waveOut.Init(_playbackBuffer);
            _waveOut.Play();

            _waveIn = new WaveInEvent();
            _waveIn.WaveFormat = new WaveFormat(8000, 16, 1);
            // Each 20 ms capture buffer holds 160 samples (320 bytes), which become one UDP
            // packet.
            _waveIn.BufferMilliseconds = 20;
            _waveIn.NumberOfBuffers = 3;
            _waveIn.DataAvailable += OnWaveInDataAvailable;
            _waveIn.StartRecording();

            _receiveCancellationTokenSource = new CancellationTokenSource();
            var token = _receiveCancellationTokenSource.Token;
            // The loop ends when this token is cancelled, or when StopAsync closes the socket and
            // the pending ReceiveAsync fails. UdpClient.ReceiveAsync takes no token here.
            _ = Task.Run(() => ReceiveLoopAsync(token));
        }

        /// <summary>
        /// Teardown runs synchronously and returns a completed task. The capture handler is
        /// detached first so later capture callbacks do not send. Errors while stopping the devices
        /// or the socket are ignored, so every resource is still disposed and nulled.
        /// </summary>
        public Task StopAsync()
        {
            try
            {
                if (_receiveCancellationTokenSource != null)
                {
                    _receiveCancellationTokenSource.Cancel();
                }
            }
            catch
            {
            }

            if (_waveIn != null)
            {
                try
                {
                    _waveIn.DataAvailable -= OnWaveInDataAvailable;
                    _waveIn.StopRecording();
                }
                catch
                {
                }

                _waveIn.Dispose();
                _waveIn = null;
            }

            if (_waveOut != null)
            {
                try
                {
                    _waveOut.Stop();
                }
                catch
                {
                }

                _waveOut.Dispose();
                _waveOut = null;
            }

            _playbackBuffer = null;

            if (_udpClient != null)
            {
                try
                {
                    _udpClient.Close();
                }
                catch
                {
                }

                _udpClient.Dispose();
                _udpClient = null;
            }

            if (_receiveCancellationTokenSource != null)
            {
                _receiveCancellationTokenSource.Dispose();
                _receiveCancellationTokenSource = null;
            }

            _serverEndPoint = null;
            _roomId = null;
            _sessionToken = null;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            StopAsync().GetAwaiter().GetResult();
        }

        private async void OnWaveInDataAvailable(object sender, WaveInEventArgs e)
        {
            // A packet is built only with a live socket and endpoint, non-empty audio, and both
            // room id and token set. Send failures are ignored and the packet is not retried.
            if (_udpClient == null || _serverEndPoint == null || e.BytesRecorded <= 0 || string.IsNullOrWhiteSpace(_roomId) || string.IsNullOrWhiteSpace(_sessionToken))
            {
                return;
            }

            if (_isMuted)
            {
                return;
            }

            byte[] packet = BuildVoicePacket(_roomId, _sessionToken, e.Buffer, e.BytesRecorded);
            try
            {
                await _udpClient.SendAsync(packet, packet.Length, _serverEndPoint).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && _udpClient != null)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _udpClient.ReceiveAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException)
                {
                    // A socket error skips to the next receive unless cancellation has been
                    // requested.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    continue;
                }
                catch
                {
                    continue;
                }

                try
                {
                    HandleIncomingAudio(result.Buffer);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Incoming layout: 5-byte prefix, one sender-length byte, that many sender bytes
        /// (skipped), a 2-byte PCM length in machine byte order, then the PCM. A datagram shorter
        /// than 8 bytes (5 + 1 + 2) is dropped, and so is one whose declared lengths run past its
        /// end or whose PCM length is zero. Bytes after the declared PCM are ignored.
        /// </summary>
        private void HandleIncomingAudio(byte[] buffer)
        {
            if (_playbackBuffer == null || buffer == null || buffer.Length < ReceiveMagic.Length + 1 + 2)
            {
                return;
            }

            int offset = 0;
            string magic = Encoding.ASCII.GetString(buffer, offset, ReceiveMagic.Length);
            if (!string.Equals(magic, ReceiveMagic, StringComparison.Ordinal))
            {
                return;
            }

            offset += ReceiveMagic.Length;
            byte senderLength = buffer[offset];
            offset += 1;
            if (buffer.Length < offset + senderLength + 2)
            {
                return;
            }

            offset += senderLength;
            ushort pcmLength = BitConverter.ToUInt16(buffer, offset);
            offset += 2;
            if (pcmLength <= 0 || buffer.Length < offset + pcmLength)
            {
                return;
            }

            _playbackBuffer.AddSamples(buffer, offset, pcmLength);
        }

        /// <summary>
        /// Outgoing layout: 5-byte prefix, a room-byte count, the UTF-8 room id capped at 255
        /// bytes, the token padded with spaces or cut to exactly 32 ASCII bytes, a 2-byte PCM
        /// length in machine byte order, then the PCM. For room "lobby" and a 320-byte capture
        /// buffer, the packet is 5 + 1 + 5 + 32 + 2 + 320 = 365 bytes.
        /// </summary>
        private static byte[] BuildVoicePacket(string roomId, string sessionToken, byte[] audioBuffer, int bytesRecorded)
        {
            byte[] roomBytes = Encoding.UTF8.GetBytes(roomId ?? string.Empty);
            if (roomBytes.Length > byte.MaxValue)
            {
                Array.Resize(ref roomBytes, byte.MaxValue);
            }

            byte[] tokenBytes = Encoding.ASCII.GetBytes((sessionToken ?? string.Empty).PadRight(32).Substring(0, 32));
            byte[] packet = new byte[SendMagic.Length + 1 + roomBytes.Length + tokenBytes.Length + 2 + bytesRecorded];
            int offset = 0;

            Encoding.ASCII.GetBytes(SendMagic, 0, SendMagic.Length, packet, offset);
            offset += SendMagic.Length;
            packet[offset++] = (byte)roomBytes.Length;
            Buffer.BlockCopy(roomBytes, 0, packet, offset, roomBytes.Length);
            offset += roomBytes.Length;
            Buffer.BlockCopy(tokenBytes, 0, packet, offset, tokenBytes.Length);
            offset += tokenBytes.Length;
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)bytesRecorded), 0, packet, offset, 2);
            offset += 2;
            Buffer.BlockCopy(audioBuffer, 0, packet, offset, bytesRecorded);

            return packet;
        }
    }
}
