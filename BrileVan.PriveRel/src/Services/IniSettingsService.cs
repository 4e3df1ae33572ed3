using System;
using System.Collections.Generic;
using System.IO;
using BrileVan.PriveRel.Models;

namespace BrileVan.PriveRel.Services;

/// <summary>
/// Reads PriveRel.ini beside the executable, or the INI path given as the first argument. It runs
/// before the language file is loaded, so its messages are fixed Spanish text.
/// </summary>
public static class IniSettingsService
{
    public static bool TryLoad(string[] args, string baseDirectory, out PriveRelSettings? settings, out string? error)
    {
        settings = null;
        string configPath = args.Length > 0 && !string.IsNullOrWhiteSpace(args[0])
            ? Path.GetFullPath(args[0])
            : Path.Combine(baseDirectory, "PriveRel.ini");
        if (!File.Exists(configPath))
        {
            error = "No se encontro el archivo de configuracion " + configPath + ".";
            return false;
        }

        var values = ParseLines(File.ReadAllLines(configPath));
        var missing = new List<string>();
        var invalid = new List<string>();

        string ReadString(string section, string key)
        {
            // Blank values count as absent, so they are reported as missing.
            if (values.TryGetValue(section, out var sectionValues) && sectionValues.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            missing.Add(key);
            return string.Empty;
        }

        int ReadPositiveInt(string section, string key)
        {
            string value = ReadString(section, key);
            if (int.TryParse(value, out int parsed) && parsed > 0)
            {
                return parsed;
            }

            // A value that is present but not a positive whole number is reported as invalid.
            if (value.Length > 0)
            {
                invalid.Add(key);
            }

            return 0;
        }

        string mainExecutableName = ReadString("PriveRel", "MainExecutableName");
        string chatClientExecutableName = ReadString("Chat", "ChatClientExecutableName");
        var loaded = new PriveRelSettings
        {
            MutexName = ReadString("PriveRel", "MutexName"),
            LanguageCode = ReadString("PriveRel", "LanguageCode"),
            BaseDirectory = baseDirectory,
            MaxInstances = ReadPositiveInt("PriveRel", "MaxInstances"),
            MainExecutableName = mainExecutableName,
            MainExecutablePath = Path.GetFullPath(Path.Combine(baseDirectory, mainExecutableName)),
            ChatClientExecutableName = chatClientExecutableName,
            ChatClientExecutablePath = Path.GetFullPath(Path.Combine(baseDirectory, chatClientExecutableName)),
            ChatServerHost = ReadString("Chat", "ChatServerHost"),
            ChatServerPort = ReadPositiveInt("Chat", "ChatServerPort"),
            ChatWindowTitle = ReadString("Chat", "ChatWindowTitle")
        };

        if (missing.Count > 0 || invalid.Count > 0)
        {
            // Every missing and invalid name is listed at once, as in "Faltan: MutexName.".
            error = "El archivo " + configPath + " esta incompleto o tiene valores invalidos." +
                (missing.Count > 0 ? " Faltan: " + string.Join(", ", missing) + "." : string.Empty) +
                (invalid.Count > 0 ? " Deben ser numeros enteros positivos: " + string.Join(", ", invalid) + "." : string.Empty);
            return false;
        }

        settings = loaded;
        error = null;
        return true;
    }

    /// <summary>
    /// Whole-line comments start with ';' or '#'. Section and key names ignore case, the split is
    /// at the first '=', and keys before any section land in the "" section.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, string>> ParseLines(IEnumerable<string> lines)
    {
        var values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        string currentSection = string.Empty;

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line.Substring(1, line.Length - 2).Trim();
                continue;
            }

            int separatorIndex = line.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            if (!values.TryGetValue(currentSection, out var sectionValues))
            {
                sectionValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                values[currentSection] = sectionValues;
            }

            sectionValues[line.Substring(0, separatorIndex).Trim()] = line.Substring(separatorIndex + 1).Trim();
        }

        return values;
    }
}
