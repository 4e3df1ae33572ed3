using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BrileVan.PriveRel.Services;
using Xunit;

namespace BrileVan.PriveRel.Tests;

/// <summary>
/// The start job: PriveRel.ini and the language file in the launcher's build output.
/// </summary>
public class StartupTests
{
    private static readonly string BaseDirectory = Path.GetFullPath(typeof(StartupTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(item => item.Key == "LauncherOutput").Value!);

    [Fact]
    public void ShippedSettingsLoadWithPathsResolvedAgainstTheBaseDirectory()
    {
        Assert.True(IniSettingsService.TryLoad(Array.Empty<string>(), BaseDirectory, out var settings, out var error), error);

        Assert.Equal("es", settings!.LanguageCode);
        Assert.Equal(3, settings.MaxInstances);
        Assert.Equal(Path.Combine(BaseDirectory, "main.exe"), settings.MainExecutablePath);
        Assert.Equal(Path.Combine(BaseDirectory, "PriveRelChatClient.exe"), settings.ChatClientExecutablePath);
        Assert.Equal("127.0.0.1", settings.ChatServerHost);
        Assert.Equal(5080, settings.ChatServerPort);
    }

    [Fact]
    public void SettingsErrorsNameTheFileAndWhatIsWrong()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        string missingPath = Path.Combine(directory, "PriveRel.ini");
        Assert.False(IniSettingsService.TryLoad(new[] { missingPath }, directory, out var settings, out var error));
        Assert.Null(settings);
        Assert.Contains(missingPath, error);

        string shipped = File.ReadAllText(Path.Combine(BaseDirectory, "PriveRel.ini"));
        File.WriteAllText(missingPath, shipped.Replace("MaxInstances=3", "MaxInstances=tres").Replace("ChatWindowTitle=PriveRel Chat", "ChatWindowTitle="));
        Assert.False(IniSettingsService.TryLoad(Array.Empty<string>(), directory, out settings, out error));
        Assert.Contains(missingPath, error);
        Assert.Contains("Faltan: ChatWindowTitle.", error);
        Assert.Contains("positivos: MaxInstances.", error);
    }

    [Fact]
    public void LanguageFileGivesTextsAndFormatsThem()
    {
        Assert.True(LanguageService.TryInitialize(BaseDirectory, "es", out var error), error);

        Assert.Equal("Agregar Main", LanguageService.Current.Get("priverel_txt_7"));
        Assert.Equal("2 de 3 clientes abiertos", LanguageService.Current.Format("priverel_txt_6", 2, 3));
        Assert.Equal("priverel_txt_999", LanguageService.Current.Get("priverel_txt_999"));

        Assert.False(LanguageService.TryInitialize(BaseDirectory, "xx", out error));
        Assert.Contains("xx.ini", error);
    }
}
