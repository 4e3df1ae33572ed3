using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BrileVan.PriveRel.Services;

namespace BrileVan.PriveRel.Models;

/// <summary>
/// One started client in the launcher's list. Index, CharacterName and CharacterLevel are bound
/// in MainWindow.xaml, so they raise PropertyChanged.
/// </summary>
public sealed class MainSession : INotifyPropertyChanged
{
    private int _index;
    private string? _characterName;
    private int _characterLevel;

    public MainSession(Process process, IntPtr windowHandle, int index)
    {
        Process = process;
        WindowHandle = windowHandle;
        _index = index;
        // IsUndockFeatureEnabled is a constant false, so every session is docked from the start.
        IsDocked = true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Process Process { get; }

    public IntPtr WindowHandle { get; set; }

    public IntPtr InputHandle { get; set; }

    public bool IsDocked { get; set; }

    public bool IsActive { get; set; }

    public bool IsClosing { get; set; }

    public int PreferredWidth { get; set; }

    public int PreferredHeight { get; set; }

    public bool HasAppliedRenderSizing { get; set; }

    public int Index
    {
        get => _index;
        set
        {
            _index = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Until the name is read from the client's memory, the language file's placeholder is shown.
    /// </summary>
    public string CharacterName
    {
        get => _characterName ?? LanguageService.Current.Get("priverel_txt_15");
        set
        {
            _characterName = value;
            OnPropertyChanged();
        }
    }

    public int CharacterLevel
    {
        get => _characterLevel;
        set
        {
            _characterLevel = value;
            OnPropertyChanged();
        }
    }

    public void RefreshLocalizedProperties()
    {
        OnPropertyChanged(nameof(CharacterName));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
