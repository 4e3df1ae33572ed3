/*
 * Tests for the chat client's start files. They check how IniSettingsService.LoadOrCreate merges
 * launch options with ChatClient.ini and which missing keys its errors name. They check where
 * ChatClientDesignService.TryLoad looks for Design.json and which copy it picks. They also check
 * that ClientFileLogger writes a daily log. Every test except the logger one works in its own
 * fresh temporary directory.
 */
using System;
using System.IO;
using PriveRel.ChatClient.Models;
using PriveRel.ChatClient.Services;
using Xunit;

namespace PriveRel.ChatClient.Tests
{
    /// <summary>
    /// The start job's files: ChatClient.ini with the launcher's options, Design.json and the log.
    /// </summary>
    public class SettingsAndFilesTests
    {
        /// <summary>
        /// The 32-hex-digit GUID makes each directory unique, so no test sees another test's files.
        /// </summary>
        private static string CreateTempDirectory()
        {
            string directory = Path.Combine(Path.GetTempPath(), "chatclient-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        [Fact]
        public void LaunchOptionsOverrideTheIniAndBlankOptionsKeepIt()
        {
            string directory = CreateTempDirectory();
            // The ini is copied from the test output folder. The expected port, room and title
            // below must match that copy.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChatClient.ini"), Path.Combine(directory, "ChatClient.ini"));

            // A port of 0 and a whitespace room id count as not supplied, so the ini values stand.
            // A false AutoConnectGeneral is still taken as given.
            ClientSettings settings = IniSettingsService.LoadOrCreate(directory, new ClientLaunchOptions
            {
                ServerHost = "chat.local",
                ServerPort = 0,
                DefaultRoomId = " ",
                AutoConnectGeneral = false
            });

            Assert.Equal("chat.local", settings.ServerHost);
            Assert.Equal(5080, settings.ServerPort);
            Assert.Equal("general", settings.DefaultRoomId);
            Assert.Equal("PriveRel Chat", settings.WindowTitle);
            Assert.False(settings.AutoConnectGeneral);
            // The URL is built from the merged values: host chat.local plus ini port 5080.
            Assert.Equal("http://chat.local:5080", settings.BaseHttpUrl);
        }

        [Fact]
        public void MissingValuesAreAllNamedInBothWordings()
        {
            string directory = CreateTempDirectory();
            // There is no ini and only the host is given. The message lists the four other keys in
            // this fixed order.
            var absent = Assert.Throws<InvalidOperationException>(() => IniSettingsService.LoadOrCreate(directory, new ClientLaunchOptions { ServerHost = "127.0.0.1" }));
            Assert.Equal("No se encontro ChatClient.ini ni se recibieron parametros suficientes desde PriveRel. Faltan: ServerPort, DefaultRoomId, WindowTitle, AutoConnectGeneral.", absent.Message);

            // "cero" is not a number and "si" is not a boolean. Both are expected to count as
            // missing, alongside the keys absent from the file.
            File.WriteAllText(Path.Combine(directory, "ChatClient.ini"), "[Server]\nServerHost=127.0.0.1\nServerPort=cero\n[Client]\nAutoConnectGeneral=si\n");
            var incomplete = Assert.Throws<InvalidOperationException>(() => IniSettingsService.LoadOrCreate(directory));
            Assert.Equal("El archivo ChatClient.ini existe pero esta incompleto. Faltan: ServerPort, DefaultRoomId, WindowTitle, AutoConnectGeneral.", incomplete.Message);
        }

        [Fact]
        public void DesignBesideTheExeWinsOverTheLauncherDataFolder()
        {
            string root = CreateTempDirectory();
            string baseDirectory = Path.Combine(root, "Chat");
            // The launcher folder is Data/Launcher under the parent of the exe folder.
            Directory.CreateDirectory(Path.Combine(root, "Data", "Launcher"));
            Directory.CreateDirectory(baseDirectory);
            Assert.Null(ChatClientDesignService.TryLoad(baseDirectory));

            string launcherDesign = Path.Combine(root, "Data", "Launcher", "Design.json");
            File.WriteAllText(launcherDesign, "{\"chat_client\":{\"palette\":{\"hot_color\":\"#112233\"},\"lists\":{\"scrollbar_width\":9}}}");
            ChatClientDesignSettings fromLauncher = ChatClientDesignService.TryLoad(baseDirectory);
            Assert.Equal("#112233", fromLauncher.palette.hot_color);
            Assert.Equal(9, fromLauncher.lists.scrollbar_width);

            // The file beside the exe wins even though it only sets the window section.
            File.WriteAllText(Path.Combine(baseDirectory, "Design.json"), "{\"chat_client\":{\"window\":{\"title_font_size\":18}}}");
            Assert.Equal(18, ChatClientDesignService.TryLoad(baseDirectory).window.title_font_size);

            // A blank file beside the exe still counts as the chosen path. It yields null rather
            // than falling back to the launcher copy.
            File.WriteAllText(Path.Combine(baseDirectory, "Design.json"), " ");
            Assert.Null(ChatClientDesignService.TryLoad(baseDirectory));
            Assert.Equal(Path.Combine(baseDirectory, "Design.json"), ChatClientDesignService.LastResolvedDesignPath);
        }

        [Fact]
        public void LoggerWritesTheDaysFileUnderLogs()
        {
            // The GUID marks this entry among others in the shared daily log.
            string marker = "entrada " + Guid.NewGuid().ToString("N");
            ClientFileLogger.LogError(marker, new InvalidOperationException("detalle"));

            // The log lives under Logs in the base directory, in a file named with today's local
            // date.
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "chatclient-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            string text = File.ReadAllText(logPath);
            Assert.Contains("[ERROR] " + marker, text);
            Assert.Contains("InvalidOperationException: detalle", text);
        }
    }
}
