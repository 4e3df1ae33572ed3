/*
 * Starts the WPF application by loading launch settings from the command-line arguments and the
 * app's base directory, creating a named mutex, loading the chosen language, and then showing the
 * main window. If any step fails, an error box is shown and the app shuts down before the later
 * steps run.
 */
using System;
using System.Windows;
using System.Threading;
using BrileVan.PriveRel.Models;
using BrileVan.PriveRel.Services;

namespace BrileVan.PriveRel;

public partial class App : Application
{
    private Mutex? _appMutex;

    public PriveRelSettings LaunchSettings { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (!IniSettingsService.TryLoad(e.Args, AppDomain.CurrentDomain.BaseDirectory, out var settings, out string? settingsError))
        {
            MessageBox.Show(settingsError!, "BrileVan PriveRel", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        LaunchSettings = settings!;

        try
        {
            // Passing false means this process does not take ownership. The named mutex is opened
            // if it already exists.
            _appMutex = new Mutex(false, settings!.MutexName);
            GC.KeepAlive(_appMutex);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No fue posible crear el mutex del PriveRel.\n\n" + ex.Message, "BrileVan PriveRel", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // Depends on the settings loaded above for its directory and language code.
        if (!LanguageService.TryInitialize(settings.BaseDirectory, settings.LanguageCode, out var languageError))
        {
            MessageBox.Show(languageError!, "BrileVan PriveRel", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        var mainWindow = new MainWindow(settings);
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Any disposal error is swallowed so that base.OnExit still runs.
            _appMutex?.Dispose();
        }
        catch
        {
        }

        base.OnExit(e);
    }
}
