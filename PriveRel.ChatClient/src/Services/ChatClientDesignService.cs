/*
 * Loads the chat client's visual design settings from a Design.json file and returns only its
 * chat_client section. It returns null when no file is found, the file is blank, or the JSON
 * deserializes to nothing. TryLoad resolves the path first and records it in
 * LastResolvedDesignPath, even when it is null, so callers can report where the settings were
 * looked for.
 */
using System.IO;
using System.Web.Script.Serialization;
using PriveRel.ChatClient.Models;

namespace PriveRel.ChatClient.Services
{
    public static class ChatClientDesignService
    {
        public static string LastResolvedDesignPath { get; private set; }

        public static ChatClientDesignSettings TryLoad(string baseDirectory)
        {
            string designPath = ResolveDesignPath(baseDirectory);
            LastResolvedDesignPath = designPath;
            if (string.IsNullOrWhiteSpace(designPath) || !File.Exists(designPath))
            {
                return null;
            }

            string json = File.ReadAllText(designPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Malformed JSON is not caught here, so the serializer's exception propagates to the
            // caller.
            DesignRoot root = serializer.Deserialize<DesignRoot>(json);
            return root == null ? null : root.chat_client;
        }

        private static string ResolveDesignPath(string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                return null;
            }

            string sameFolderPath = Path.Combine(baseDirectory, "Design.json");
            if (File.Exists(sameFolderPath))
            {
                return sameFolderPath;
            }

            // Search order: a Design.json beside baseDirectory wins. Otherwise each folder from
            // baseDirectory up to the root is checked for Data\Launcher\Design.json, and the
            // nearest match is returned.
            DirectoryInfo current = new DirectoryInfo(baseDirectory);
            while (current != null)
            {
                string launcherPath = Path.Combine(current.FullName, "Data", "Launcher", "Design.json");
                if (File.Exists(launcherPath))
                {
                    return launcherPath;
                }

                current = current.Parent;
            }

            return null;
        }

        private sealed class DesignRoot
        {
            public ChatClientDesignSettings chat_client { get; set; }
        }
    }
}
