using System.Text;
using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// JSON store for the application settings <c>impostazioni.json</c>: a key → value
/// dictionary, read leniently, with the keys of the application-level settings (theme, language, ...).
///
/// All access is serialized with a <see langword="lock"/>; a missing or unreadable file behaves
/// as an empty dictionary.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>Activation key for the license (raw string).</summary>
    public const string LicenseKeyName = "licenseKey";

    /// <summary>Data of the verified activation (local cache).</summary>
    public const string LicenseActivation = "licenseActivation";

    /// <summary>Current salary reminder state.</summary>
    public const string SalaryReminderKey = "salaryReminder";

    /// <summary>Day of the dashboard's expected payment banner that the user dismissed.</summary>
    public const string SalaryReminderDismissedDay = "salaryReminderDismissedDay";

    /// <summary>Configured budget and expenditure alerts.</summary>
    public const string AlertSettingsKey = "alertSettings";

    /// <summary>Local notifications for expenditure alerts.</summary>
    public const string AlertNotifications = "alertNotifications";

    /// <summary>The expenditure alert thresholds already notified.</summary>
    public const string NotifiedAlerts = "notifiedAlerts";

    /// <summary>Last settings tab opened.</summary>
    public const string SettingsTab = "settingsTab";

    /// <summary>Whether the tray icon is shown.</summary>
    public const string ShowsTrayIcon = "showsMenuBarExtra";

    /// <summary>Identifier of the selected profile.</summary>
    public const string CurrentProfile = "currentProfile";

    /// <summary>Access keys declared as profile extensions.</summary>
    public const string ProfileAddonKeys = "profileAddonKeys";

    /// <summary>The chosen theme.</summary>
    public const string Theme = "theme";

    /// <summary>The chosen interface language.</summary>
    public const string Language = "language";

    /// <summary>Absolute path of the folder chosen for backups; if absent, system default.</summary>
    public const string BackupFolder = "backupFolder";

    /// <summary>Timestamp of the last backup check.</summary>
    public const string LastBackupCheck = "lastBackupCheck";

    /// <summary>Main window state, restored at the next opening.</summary>
    public const string WindowPlacement = "windowPlacement";

    /// <summary>Choice of category chart type in the dashboard.</summary>
    public const string CategoryChartStyle = "categoryChartStyle";

    /// <summary>
    /// Single lock guarding both the lazy load and every read and write of values.
    /// </summary>
    private readonly object gate = new();

    // true: no file is read or written.
    private readonly bool memoryOnly;
    /// <summary>
    /// Null until first access; after that never null again, since Values always assigns an object.
    /// </summary>
    private JsonObject? values;
    /// <summary>
    /// Lazily created without synchronization; concurrent first calls may each build an instance,
    /// and UseInMemory replaces it for every later caller.
    /// </summary>
    private static SettingsStore? shared;

    /// <summary>Store on file.</summary>
    public SettingsStore(string filePath) => FilePath = filePath;

    /// <summary>Store kept <em>only</em> in memory: no file reads or writes.
    /// <see cref="InMemory"/> is the public entry point.</summary>
    private SettingsStore()
    {
        // The empty path is never used for I/O because memoryOnly short-circuits every read and
        // write.
        FilePath = string.Empty;
        memoryOnly = true;
    }

    /// <summary>File on which it rests.</summary>
    public string FilePath { get; }

    /// <summary><c>impostazioni.json</c> in the ledger folder of <see cref="LedgerStore"/>.</summary>
    public static string DefaultFilePath => Path.Combine(
        LedgerStore.DefaultRoot,
        "impostazioni.json");

    /// <summary>The store shared by the process.</summary>
    public static SettingsStore Shared => shared ??= new SettingsStore(DefaultFilePath);

    /// <summary>Store kept only in memory, for the tests.</summary>
    public static SettingsStore InMemory() => new();

    /// <summary>Replaces the shared instance with an in-memory one.</summary>
    public static void UseInMemory() => shared = new SettingsStore();

    /// <summary>
    /// The current JSON object: in memory → created empty; file present → parsed (anything
    /// that isn't an object is treated as empty); missing/unreadable file → empty object.
    /// The file is read lazily, only the first time.
    /// </summary>
    private JsonObject Values
    {
        get
        {
            // Only a file-backed store reads the disk, and only while nothing has been loaded yet.
            if (values is null && !memoryOnly)
            {
                try
                {
                    // A file that parses to an array or scalar yields null here and is then
                    // treated as an empty object.
                    values = File.Exists(FilePath)
                        ? JsonNode.Parse(File.ReadAllBytes(FilePath)) as JsonObject
                        : null;
                }
                catch (Exception error) when (error is IOException or
                                                  System.Text.Json.JsonException or
                                                  UnauthorizedAccessException)
                {
                    // An unreadable or corrupt file is treated as empty; the next successful write
                    // then replaces it with only the keys set since.
                    values = null;
                }
            }

            // Caching the empty object means a failed read is not retried on later accesses.
            return values ??= new JsonObject();
        }
    }

    /// <summary>Text value of the key; absent key or type mismatch → <see langword="null"/>.</summary>
    public string? GetString(string key)
    {
        lock (gate)
        {
            return J.GetStr(Values, key);
        }
    }

    /// <summary>Boolean value of the key; absent key or type mismatch → <see langword="null"/>.</summary>
    public bool? GetBool(string key)
    {
        lock (gate)
        {
            return J.GetBool(Values, key);
        }
    }

    /// <summary>Integer value of the key; absent key or type mismatch → <see langword="null"/>.</summary>
    public int? GetInt(string key)
    {
        lock (gate)
        {
            return J.GetInt(Values, key);
        }
    }

    /// <summary>List of text of the key.</summary>
    public List<string> GetStrings(string key)
    {
        lock (gate)
        {
            return J.GetStrings(Values, key);
        }
    }

    /// <summary>Copy of the nested JSON object for the key; absent key or different type → <see langword="null"/>.</summary>
    public JsonObject? GetObject(string key)
    {
        lock (gate)
        {
            // Returns a deep copy so callers can't change the stored object outside the lock; a
            // non-object value yields null.
            return Values[key] is { } node ? node.DeepClone() as JsonObject : null;
        }
    }

    /// <summary>Set a string value; <see langword="null"/> removes the key.</summary>
    public void Set(string key, string? value) =>
        Store(key, value is null ? null : JsonValue.Create(value));

    /// <summary>Set a Boolean value.</summary>
    public void Set(string key, bool value) => Store(key, JsonValue.Create(value));

    /// <summary>Set an integer value.</summary>
    public void Set(string key, int value) => Store(key, JsonValue.Create(value));

    /// <summary>Set a list of text values.</summary>
    public void Set(string key, IEnumerable<string> value) =>
        Store(key, J.Arr(value, J.Str));

    /// <summary>Set a nested JSON object value. <see langword="null"/> removes the key.</summary>
    public void Set(string key, JsonObject? value) => Store(key, value?.DeepClone());

    /// <summary>Remove a specific key.</summary>
    public void Remove(string key) => Store(key, null);

    /// <summary>
    /// Changes one key and writes the whole file.
    ///
    /// I/O failures are ignored: the in-memory state stays ahead of the disk until the next
    /// successful write.
    /// </summary>
    private void Store(string key, JsonNode? value)
    {
        // Modifying and writing under the same lock keeps concurrent writes from interleaving and
        // the file matching some in-memory state.
        lock (gate)
        {
            // Null means removal, so a key can't be stored with a JSON null value.
            if (value is null)
            {
                Values.Remove(key);
            }
            else
            {
                Values[key] = value;
            }

            if (memoryOnly)
            {
                return;
            }

            try
            {
                // The whole dictionary is rewritten on every change, so write cost grows with the
                // settings size, not the change.
                FileUtil.WriteAtomic(FilePath, Encoding.UTF8.GetBytes(Values.ToJsonString(J.Pretty)));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // I/O failure: it's not fatal
            }
        }
    }
}
