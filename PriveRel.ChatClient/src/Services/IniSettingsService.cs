/*
 * Builds ClientSettings from ChatClient.ini in the base directory, lets non-empty launch options
 * override individual values, then checks that all five settings are present. The INI text is
 * parsed into a section-to-key-to-value map that is case-insensitive at both levels. The Read
 * helpers turn each entry into a string, a positive int or a bool, returning null when the entry
 * is absent or unusable. No file is written: when ChatClient.ini is missing, every value must come
 * from the launch options or LoadOrCreate throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PriveRel.ChatClient.Models;

namespace PriveRel.ChatClient.Services
{
    internal static class IniSettingsService
    {
        public static ClientSettings LoadOrCreate(string baseDirectory, ClientLaunchOptions launchOptions = null)
        {
            string configPath = Path.Combine(baseDirectory, "ChatClient.ini");
            Dictionary<string, Dictionary<string, string>> values = File.Exists(configPath)
                ? ParseIni(configPath)
                : new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            // ConfigPath is null when no INI file exists.
            ClientSettings settings = new ClientSettings
            {
                ConfigPath = File.Exists(configPath) ? configPath : null,
                ServerHost = ReadString(values, "Server", "ServerHost"),
                ServerPort = ReadInt(values, "Server", "ServerPort"),
                DefaultRoomId = ReadString(values, "Server", "DefaultRoomId"),
                WindowTitle = ReadString(values, "Client", "WindowTitle"),
                AutoConnectGeneral = ReadBool(values, "Client", "AutoConnectGeneral")
            };

            // Override rules: a blank host, room or title, or a missing or non-positive port,
            // leaves the INI value in place. AutoConnectGeneral overrides whenever it has a value,
            // including false.
            if (launchOptions != null)
            {
                if (!string.IsNullOrWhiteSpace(launchOptions.ServerHost))
                {
                    settings.ServerHost = launchOptions.ServerHost;
                }

                if (launchOptions.ServerPort.HasValue && launchOptions.ServerPort.Value > 0)
                {
                    settings.ServerPort = launchOptions.ServerPort.Value;
                }

                if (!string.IsNullOrWhiteSpace(launchOptions.DefaultRoomId))
                {
                    settings.DefaultRoomId = launchOptions.DefaultRoomId;
                }

                if (!string.IsNullOrWhiteSpace(launchOptions.WindowTitle))
                {
                    settings.WindowTitle = launchOptions.WindowTitle;
                }

                if (launchOptions.AutoConnectGeneral.HasValue)
                {
                    settings.AutoConnectGeneral = launchOptions.AutoConnectGeneral.Value;
                }
            }

            // Validation runs after the overrides, so a value missing from the INI but supplied at
            // launch counts as present.
            ValidateSettings(settings, configPath);
            return settings;
        }

        private static Dictionary<string, Dictionary<string, string>> ParseIni(string configPath)
        {
            return ParseLines(File.ReadAllLines(configPath));
        }

        private static Dictionary<string, Dictionary<string, string>> ParseLines(IEnumerable<string> lines)
        {
            Dictionary<string, Dictionary<string, string>> values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Keys that appear before any [section] header are stored under the empty section
            // name.
            string currentSection = string.Empty;

            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                // Only whole-line comments are recognized; a ';' or '#' after a value stays part
                // of that value.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A header like "[ Server ]" becomes section "Server". Repeating a header
                    // reuses the existing dictionary, so its keys merge.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    if (!values.ContainsKey(currentSection))
                    {
                        values[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }

                    continue;
                }

                int separatorIndex = line.IndexOf('=');
                // Lines without '=', or starting with '=' (an empty key), are skipped.
                if (separatorIndex <= 0)
                {
                    continue;
                }

                if (!values.ContainsKey(currentSection))
                {
                    values[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                // Only the first '=' splits the line, so "Title=A=B" gives key "Title" and value
                // "A=B". A repeated key overwrites the earlier value.
                string key = line.Substring(0, separatorIndex).Trim();
                string value = line.Substring(separatorIndex + 1).Trim();
                values[currentSection][key] = value;
            }

            return values;
        }

        private static string ReadString(Dictionary<string, Dictionary<string, string>> values, string section, string key)
        {
            Dictionary<string, string> sectionValues;
            string value;
            // Whitespace-only values count as absent.
            if (values.TryGetValue(section, out sectionValues) && sectionValues.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return null;
        }

        private static bool? ReadBool(Dictionary<string, Dictionary<string, string>> values, string section, string key)
        {
            Dictionary<string, string> sectionValues;
            string value;
            bool parsed;
            // bool.TryParse accepts only "true" or "false" in any letter case, so "1" or "yes"
            // reads as absent.
            if (values.TryGetValue(section, out sectionValues) && sectionValues.TryGetValue(key, out value) && bool.TryParse(value, out parsed))
            {
                return parsed;
            }

            return null;
        }

        private static int? ReadInt(Dictionary<string, Dictionary<string, string>> values, string section, string key)
        {
            Dictionary<string, string> sectionValues;
            string value;
            int parsed;
            // Zero and negative numbers are rejected along with unparsable text, so "ServerPort=0"
            // is reported as missing.
            if (values.TryGetValue(section, out sectionValues) && sectionValues.TryGetValue(key, out value) && int.TryParse(value, out parsed) && parsed > 0)
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Collects every missing setting before throwing, so one InvalidOperationException names
        /// all of them, e.g. "Faltan: ServerPort, WindowTitle.". The leading sentence depends on
        /// whether the INI file exists.
        /// </summary>
        private static void ValidateSettings(ClientSettings settings, string configPath)
        {
            List<string> missing = new List<string>();

            if (string.IsNullOrWhiteSpace(settings.ServerHost))
            {
                missing.Add("ServerHost");
            }

            if (settings.ServerPort == null || settings.ServerPort.Value <= 0)
            {
                missing.Add("ServerPort");
            }

            if (string.IsNullOrWhiteSpace(settings.DefaultRoomId))
            {
                missing.Add("DefaultRoomId");
            }

            if (string.IsNullOrWhiteSpace(settings.WindowTitle))
            {
                missing.Add("WindowTitle");
            }

            if (settings.AutoConnectGeneral == null)
            {
                missing.Add("AutoConnectGeneral");
            }

            if (missing.Count > 0)
            {
                string source = File.Exists(configPath) ? "El archivo ChatClient.ini existe pero esta incompleto." : "No se encontro ChatClient.ini ni se recibieron parametros suficientes desde PriveRel.";
                throw new InvalidOperationException(source + " Faltan: " + string.Join(", ", missing) + ".");
            }
        }
    }
}
