using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyneRen.Core.Hotkey;
using SyneRen.Core.Injection;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.UI;

/// <summary>
/// Hotkey remapping, the user's per-app injection entries and sign-out. The hotkey goes to
/// config.json and the user entries to compat-user.json, both in the SyneRen application-data
/// folder, where the app reads them at start. PropertyChanged is posted to the creating context
/// when raised from another thread.
/// </summary>
public sealed class SettingsViewModel : INotifyPropertyChanged
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IAuthService _auth;
    private readonly CompatTable _table;
    private readonly HotkeyConfig _config;
    private readonly string _folder;
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private bool _isCapturing;
    private string _newProcessName = "";
    private string _newStrategy = "Clipboard";

    public SettingsViewModel(IAuthService auth, CompatTable table, HotkeyConfig config)
        : this(auth, table, config, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyneRen"))
    {
    }

    internal SettingsViewModel(IAuthService auth, CompatTable table, HotkeyConfig config, string folder)
    {
        _auth = auth;
        _table = table;
        _config = config;
        _folder = folder;

        // App resolves this view model at start, so the saved entries are in the table before the
        // first dictation. A damaged file is left alone rather than stopping the app.
        if (File.Exists(UserEntriesPath))
        {
            try { _table.LoadUserLayer(File.ReadAllText(UserEntriesPath)); }
            catch (JsonException) { }
        }
        ShowUserEntries();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? SignedOut;

    /// <summary>The strategy names CompatTable entries and the injection engine know.</summary>
    public IReadOnlyList<string> Strategies { get; } = new[] { "SendInput", "WmChar", "EditMsg", "Clipboard", "None" };

    public ObservableCollection<CompatEntryView> UserEntries { get; } = new();

    public bool IsCapturing
    {
        get => _isCapturing;
        private set { _isCapturing = value; OnPropertyChanged(); }
    }

    public string NewProcessName
    {
        get => _newProcessName;
        set { _newProcessName = value; OnPropertyChanged(); }
    }

    public string NewStrategy
    {
        get => _newStrategy;
        set { _newStrategy = value; OnPropertyChanged(); }
    }

    private string ConfigPath => Path.Combine(_folder, "config.json");
    private string UserEntriesPath => Path.Combine(_folder, "compat-user.json");

    public void StartCapture() => IsCapturing = true;

    public void CancelCapture() => IsCapturing = false;

    /// <summary>
    /// Ends the capture. Fewer than two keys are ignored, the rule LoadHotkeyConfig applies when
    /// reading config.json back.
    /// </summary>
    public void CommitNewHotkey(HashSet<int> keys)
    {
        IsCapturing = false;
        if (keys.Count < 2) return;
        _config.ComboKeys = keys;
        Directory.CreateDirectory(_folder);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new { hotkey_vk_codes = keys }));
    }

    /// <summary>Adds (or replaces) the user entry for NewProcessName; a blank name adds nothing.</summary>
    public void AddEntry()
    {
        if (string.IsNullOrWhiteSpace(NewProcessName)) return;
        _table.AddUserEntry(new CompatEntry
        {
            Match = new CompatMatch { ProcessName = NewProcessName.Trim() },
            Strategy = NewStrategy,
        });
        SaveUserEntries();
        NewProcessName = "";
    }

    public void RemoveEntry(CompatEntryView view)
    {
        _table.RemoveUserEntry(view.ProcessName);
        SaveUserEntries();
    }

    public async Task SignOutAsync()
    {
        // No ConfigureAwait(false): SignedOut handlers close the settings window.
        await _auth.SignOutAsync();
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Writes the user layer in the shape CompatTable.LoadUserLayer reads.</summary>
    private void SaveUserEntries()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(UserEntriesPath,
            JsonSerializer.Serialize(new { version = 1, entries = _table.User }, JsonOpts));
        ShowUserEntries();
    }

    /// <summary>Rebuilt from the table, since adding an entry can replace another and reorder.</summary>
    private void ShowUserEntries()
    {
        UserEntries.Clear();
        foreach (var entry in _table.User) UserEntries.Add(new CompatEntryView(entry));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        var args = new PropertyChangedEventArgs(name);
        if (_context is null || SynchronizationContext.Current == _context) PropertyChanged?.Invoke(this, args);
        else _context.Post(_ => PropertyChanged?.Invoke(this, args), null);
    }
}
