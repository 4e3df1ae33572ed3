using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BrileVan.PriveRel.Services;

/// <summary>
/// Texts of Language\{code}.ini beside the executable, as key=value lines. A key the file lacks
/// is returned as the key itself.
/// </summary>
public sealed class LanguageService
{
    private readonly Dictionary<string, string> _texts;

    private LanguageService(Dictionary<string, string> texts)
    {
        _texts = texts;
    }

    public static LanguageService Current { get; private set; } = null!;

    public static bool TryInitialize(string baseDirectory, string languageCode, out string? error)
    {
        string languagePath = Path.Combine(baseDirectory, "Language", languageCode + ".ini");
        if (!File.Exists(languagePath))
        {
            error = "No se encontro el archivo de idioma " + languagePath + ".";
            return false;
        }

        var sections = IniSettingsService.ParseLines(File.ReadAllLines(languagePath));
        if (!sections.TryGetValue(string.Empty, out var texts) || texts.Count == 0)
        {
            error = "El archivo de idioma " + languagePath + " esta vacio.";
            return false;
        }

        Current = new LanguageService(texts);
        error = null;
        return true;
    }

    public string Get(string key)
    {
        return _texts.TryGetValue(key, out var text) ? text : key;
    }

    public string Format(string key, params object[] args)
    {
        return string.Format(CultureInfo.CurrentCulture, Get(key), args);
    }
}
