using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using PriveRel.ChatClient.Services;
using Xunit;

namespace PriveRel.ChatClient.Tests
{
    /// <summary>
    /// Starts stubs/ChatServer on a free loopback port (UDP voice on a free port too) and stops it
    /// after the collection's tests.
    /// </summary>
    public sealed class ChatServerFixture : IDisposable
    {
        private readonly Process _process;

        public ChatServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseHttpUrl = "http://127.0.0.1:" + port;

            string serverPath = Path.GetFullPath(typeof(ChatServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(item => item.Key == "ChatServerPath").Value);
            _process = Process.Start(new ProcessStartInfo("dotnet", "\"" + serverPath + "\" --urls " + BaseHttpUrl + " --VoiceUdpPort 0") { UseShellExecute = false });

            using (var api = new ChatApiClient(BaseHttpUrl))
            {
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        api.GetRoomsAsync().GetAwaiter().GetResult();
                        return;
                    }
                    catch (Exception) when (attempt < 150 && !_process.HasExited)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
        }

        public string BaseHttpUrl { get; }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }

            _process.WaitForExit(5000);
        }
    }

    [CollectionDefinition(Name)]
    public sealed class ChatServerCollection : ICollectionFixture<ChatServerFixture>
    {
        public const string Name = "chat server";
    }
}
