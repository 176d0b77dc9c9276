/*
 * Keeps per-user settings in one JSON file under local application data, loads them with repair of
 * missing or invalid values, and writes them back after changes. Most setters follow one pattern:
 * remember the old values, apply the new ones, call Save, and put the old values back when Save
 * returns false, so memory matches the file. Session tokens and saved passwords are stored as
 * Base64 of DPAPI-protected bytes for the current user. App and unattended passwords are kept only
 * as hashes from AppPasswordProtection. A lock object keeps the host pin map from changing while
 * it is being serialized.
 */
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace EndpointPilot;

internal sealed class AppSettings
{
    /// <summary>
    /// Generated relay codes draw only from these 32 characters, which leave out I, O, 0 and 1.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// AddRecentConnection trims RecentConnections to this many entries.
    /// </summary>
    private const int MaximumRecentConnections = 10;
    /// <summary>
    /// Per-user location inside an EndpointPilot folder; Save creates the folder if it is missing.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EndpointPilot",
        "settings.json");
    /// <summary>
    /// Guards HostIdentityPins: GetHostPin and SetHostPin take it, and Save holds it while
    /// serializing, so a pin write cannot change the map in the middle of serialization.
    /// </summary>
    private readonly object _hostPinLock = new();
    // True when Load found a file that it could not read: Save leaves that file as it is, so a
    // briefly locked or damaged file is not replaced by defaults.
    private bool _keepUnreadFile;

    public string RelayCode { get; set; } = string.Empty;
    public StreamingQualityPreset StreamingQuality { get; set; } = StreamingQualityPreset.Balanced;
    public bool MinimizeHostWindowWhenConnected { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public bool CollapsedUngroupedContacts { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public int WindowDpi { get; set; }
    public string SecureDesktopPromptedVersion { get; set; } = string.Empty;
    public string Language { get; set; } = Loc.Portuguese;
    public Dictionary<string, string> ContactGroups { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> CollapsedContactGroups { get; set; } = [];
    public bool AutoUpdateOnStartup { get; set; } = true;
    public bool DirectConnectionEnabled { get; set; } = true;
    public int DirectConnectionPort { get; set; } = 45893;
    /// <summary>
    /// Keyed by host code with case ignored; Load rebuilds it with the same comparer after
    /// deserialization.
    /// </summary>
    public Dictionary<string, string> HostIdentityPins { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool RememberLogin { get; set; }
    /// <summary>Account username from the last sign-in. Null when signed out.</summary>
    public string? AccountUsername { get; set; }
    /// <summary>Account session token, DPAPI-protected for the current user.</summary>
    public string? AccountTokenProtected { get; set; }

    public string?            RelayCertificatePin { get; set; }
    public string?            GetHostPin(string code)            { lock (_hostPinLock) return HostIdentityPins.TryGetValue(code, out var p) ? p : null; }
    /// <summary>
    /// Save runs after the lock is released and takes the same lock again to serialize. Its result
    /// is not checked, so the pin stays in memory even if the write fails.
    /// </summary>
    public void               SetHostPin(string code, string pin){ lock (_hostPinLock) HostIdentityPins[code] = pin; Save(); }

    /// <summary>Plaintext account session token (DPAPI-unprotected), or null if none/unreadable.</summary>
    public string? GetAccountToken()
    {
        // A null or empty value means no session is stored.
        if (string.IsNullOrEmpty(AccountTokenProtected)) return null;
        // Reverses SaveAccountSession: Base64 decode, DPAPI unprotect for the current Windows
        // user, then UTF-8 decode. Data protected under another account, or damaged Base64, yields
        // null instead of an exception.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(AccountTokenProtected), null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }
    /// <summary>Keep the account session (DPAPI-protected) and remember the username.</summary>
    public bool SaveAccountSession(string user, string token)
    {
        // The old values are kept so a failed Save leaves memory as it was and the caller sees
        // false.
        string? oldUser = AccountUsername;
        string? oldToken = AccountTokenProtected;
        AccountUsername = user;
        AccountTokenProtected = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        if (Save()) return true;
        AccountUsername = oldUser;
        AccountTokenProtected = oldToken;
        return false;
    }
    /// <summary>Sign out of the account (local-only logout).</summary>
    public bool ClearAccountSession()
    {
        string? oldUser = AccountUsername;
        string? oldToken = AccountTokenProtected;
        AccountUsername = null;
        AccountTokenProtected = null;
        if (Save()) return true;
        AccountUsername = oldUser;
        AccountTokenProtected = oldToken;
        return false;
    }

    public string? AppPasswordHash { get; set; }

    /// <summary>
    /// Derived from AppPasswordHash, so it is not written to the file.
    /// </summary>
    [JsonIgnore]
    public bool HasAppPassword => !string.IsNullOrEmpty(AppPasswordHash);
    /// <summary>Unattended access switch. OFF by default.</summary>
    public bool UnattendedAccessEnabled { get; set; }

    /// <summary>
    /// Saved login passwords, DPAPI-protected, keyed by the host code.
    /// </summary>
    public Dictionary<string, string> SavedUnattendedPasswords { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string? GetSavedUnattendedPassword(string code)
    {
        // An unknown host code (case ignored) returns null without calling DPAPI.
        if (!SavedUnattendedPasswords.TryGetValue(code, out var protectedPassword))
            return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedPassword), null,
                DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    public bool SaveUnattendedPassword(string code, string password)
    {
        // old stays null when no entry exists; the rollback below then removes the new entry
        // instead of restoring one.
        SavedUnattendedPasswords.TryGetValue(code, out var old);
        SavedUnattendedPasswords[code] = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        if (Save()) return true;
        if (old is null) SavedUnattendedPasswords.Remove(code);
        else             SavedUnattendedPasswords[code] = old;
        return false;
    }

    public void ForgetSavedUnattendedPassword(string code)
    {
        // Save runs only when an entry was actually removed, and its result is ignored.
        if (SavedUnattendedPasswords.Remove(code)) Save();
    }
    public string? UnattendedAccessPasswordHash { get; set; }

    /// <summary>
    /// While access is disabled every password is rejected, even one that matches a leftover hash.
    /// </summary>
    public bool VerifyUnattendedPassword(string? password) =>
        UnattendedAccessEnabled &&
        AppPasswordProtection.Verify(password, UnattendedAccessPasswordHash);

    public bool SetUnattendedAccess(bool enabled, string? newPassword)
    {
        bool oldEnabled = UnattendedAccessEnabled;
        string? oldHash = UnattendedAccessPasswordHash;
        UnattendedAccessEnabled = enabled;
        // Disabling clears the hash. Enabling with a null or empty password keeps the existing
        // hash, so the switch can be turned back on without setting a new password.
        if (!enabled)
            UnattendedAccessPasswordHash = null;
        else if (!string.IsNullOrEmpty(newPassword))
            UnattendedAccessPasswordHash = AppPasswordProtection.CreateHash(newPassword);
        if (Save()) return true;
        UnattendedAccessEnabled = oldEnabled;
        UnattendedAccessPasswordHash = oldHash;
        return false;
    }

    public List<RecentConnection> RecentConnections { get; set; } = [];
    public List<UserContact> Contacts { get; set; } = [];
    /// <summary>
    /// The list object is replaced rather than cleared, so the rollback can put the same old list
    /// back.
    /// </summary>
    public bool ClearLocalContacts() { var old = Contacts; Contacts = []; if (Save()) return true; Contacts = old; return false; }
    public bool VerifyAppPassword(string password) => AppPasswordProtection.Verify(password, AppPasswordHash);

    public bool SetAppPassword(string password)
    {
        string? oldHash = AppPasswordHash;
        AppPasswordHash = AppPasswordProtection.CreateHash(password);
        if (Save()) return true;
        AppPasswordHash = oldHash;
        return false;
    }

    public bool ClearAppPassword()
    {
        string? oldHash = AppPasswordHash;
        AppPasswordHash = null;
        if (Save()) return true;
        AppPasswordHash = oldHash;
        return false;
    }

    public void AddRecentConnection(RecentConnection connection)
    {
        // Incoming connections are never recorded.
        if (!connection.Outgoing) return;
        // Drops every incoming entry and any earlier entry for the same code (case ignored), so
        // each code appears once, at the front.
        RecentConnections.RemoveAll(existing => !existing.Outgoing || string.Equals(existing.Code, connection.Code, StringComparison.OrdinalIgnoreCase));
        RecentConnections.Insert(0, connection);
        // Example: with 10 entries and a new code, Insert makes 11 and RemoveRange(10, 1) drops
        // the last, oldest item.
        if (RecentConnections.Count > MaximumRecentConnections)
            RecentConnections.RemoveRange(MaximumRecentConnections, RecentConnections.Count - MaximumRecentConnections);
        Save();
    }
    public void ClearRecentConnections() { RecentConnections.Clear(); Save(); }

    /// <summary>
    /// A missing file, or an I/O, access or JSON error, falls back to defaults instead of throwing;
    /// after such an error the file is kept and never saved over.
    /// </summary>
    public static AppSettings Load()
    {
        AppSettings? settings = null;
        bool unread = false;
        try
        {
            // A missing file leaves settings null and unread false, so defaults are used and
            // saving is allowed.
            if (File.Exists(FilePath))
                settings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { unread = true; }

        // Only a newly created object carries the unread flag. A JSON literal null in the file
        // also lands here, with the flag false.
        settings ??= new AppSettings { _keepUnreadFile = unread };
        // Null lists or maps from the file are replaced. The dictionaries are always rebuilt with
        // case-insensitive keys, because deserialization does not keep the initializer's comparer.
        settings.Contacts ??= [];
        settings.ContactGroups = settings.ContactGroups is null
            ? new(StringComparer.OrdinalIgnoreCase)
            : new(settings.ContactGroups, StringComparer.OrdinalIgnoreCase);
        settings.CollapsedContactGroups ??= [];
        settings.HostIdentityPins = settings.HostIdentityPins is null
            ? new(StringComparer.OrdinalIgnoreCase)
            : new(settings.HostIdentityPins, StringComparer.OrdinalIgnoreCase);
        settings.SavedUnattendedPasswords = settings.SavedUnattendedPasswords is null
            ? new(StringComparer.OrdinalIgnoreCase)
            : new(settings.SavedUnattendedPasswords, StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        // A code is kept only if it has at least 8 characters, all ASCII letters or digits. For
        // example "AB12", or a code containing a dash, is replaced by a fresh 10-character code.
        if (string.IsNullOrEmpty(settings.RelayCode) || settings.RelayCode.Length < 8 || !settings.RelayCode.All(char.IsAsciiLetterOrDigit))
        {
            settings.RelayCode = RandomNumberGenerator.GetString(CodeAlphabet, 10);
            changed = true;
        }
        // Catches a number in the file that matches no preset, such as 99.
        if (!Enum.IsDefined(settings.StreamingQuality))
        {
            settings.StreamingQuality = StreamingQualityPreset.Balanced;
            changed = true;
        }
        if (!DirectConnection.IsValidPort(settings.DirectConnectionPort))
        {
            settings.DirectConnectionPort = 45893;
            changed = true;
        }
        // Repairs are written back at once. After an unread file Save refuses, so a generated code
        // lasts only for this run.
        if (changed) settings.Save();
        return settings;
    }

    /// <summary>Persist settings. Returns <c>false</c> when the write fails, or when Load could not
    /// read the file, so callers can roll back the in-memory change.</summary>
    public bool Save()
    {
        // Leaves the unreadable file intact; every setter that rolls back then returns false for
        // the rest of the session.
        if (_keepUnreadFile) return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string json;
            lock (_hostPinLock)
                json = System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
            File.WriteAllText(FilePath, json);
            // Called only after the file write has succeeded.
            LoginScreenConfig.Publish(this);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}

internal sealed class RecentConnection
{
    public string  Name     { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike UserContact.Code; AddRecentConnection compares it with case ignored.
    /// </summary>
    public string? Code     { get; set; }
    public bool    Outgoing { get; set; }
    public DateTime TimeUtc { get; set; }
}

internal sealed class UserContact
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Two spaces sit on each side of the bar: Name "Office" with Code "ABCD2345" gives "Office  |
    /// ABCD2345".
    /// </summary>
    public override string ToString() => $"{Name}  |  {Code}";
}
