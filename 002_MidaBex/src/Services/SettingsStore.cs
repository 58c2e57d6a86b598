/*
 * Loads and saves desktop settings as indented JSON in settings.json under the user's
 * application-data folder. Load returns fresh settings with an ensured instance identity when the
 * file is missing or anything throws. It also moves plaintext Twitch tokens into
 * TwitchCredentialStore and re-saves when an identity had to be created. Save strips tokens,
 * sanitizes media settings and ensures an identity before each write.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using MidaBex.Models;

namespace MidaBex.Services;

public sealed class SettingsStore
{
    private readonly string _dir;
    private readonly string _file;
    private static readonly JsonSerializerOptions JsonRead = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    private static readonly JsonSerializerOptions JsonWrite = new()
    {
        WriteIndented = true,
    };

    public SettingsStore()
    {
        _dir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "MidaBexCSharp");
        _file = Path.Combine(_dir, "settings.json");
    }

    public static DesktopSettings Parse(string json)
    {
        DesktopSettings settings;
        try
        {
            // A JSON "null" literal yields defaults, and so does malformed JSON. In both cases
            // ApplyPersistedVolumes still receives the raw text.
            settings = JsonSerializer.Deserialize<DesktopSettings>(json, JsonRead) ?? new DesktopSettings();
        }
        catch (JsonException)
        {
            settings = new DesktopSettings();
        }

        DesktopSettings.ApplyPersistedVolumes(settings, json);
        DesktopSettings.SanitizeMediaSettings(settings);
        return settings;
    }

    public DesktopSettings Load()
    {
        try
        {
            if (!File.Exists(_file))
            {
                var fresh = new DesktopSettings();
                DesktopInstanceIdentity.Ensure(fresh);
                return fresh;
            }

            // A read failure here falls through to the outer catch, which returns fresh settings.
            var settings = Parse(File.ReadAllText(_file));
            // Runs before the identity check so the token strip and save happen first. A failed
            // save keeps the loaded settings; the tokens are already in the secure store.
            try { MigratePlaintextTokensIfNeeded(ref settings); } catch { }
            if (DesktopInstanceIdentity.Ensure(settings))
            {
                // The save runs only when Ensure reports a change; a failed write is ignored and
                // the in-memory settings are still returned.
                try { Save(settings); } catch { }
            }

            return settings;
        }
        catch
        {
            var fresh = new DesktopSettings();
            DesktopInstanceIdentity.Ensure(fresh);
            return fresh;
        }
    }

    private void MigratePlaintextTokensIfNeeded(ref DesktopSettings settings)
    {
        // Nothing to migrate when both token fields are blank.
        if (string.IsNullOrWhiteSpace(settings.TwitchAccessToken) &&
            string.IsNullOrWhiteSpace(settings.TwitchRefreshToken))
        {
            return;
        }

        var store = new TwitchCredentialStore(_dir);
        // The secure store already holds a complete set, so only the plaintext copy is removed.
        if (store.TryRead(out var stored) && stored.HasAllSecrets)
        {
            TwitchCredentialStore.StripTokensFromSettings(settings);
            Save(settings);
            return;
        }

        // Expiry comes from the settings' stored TwitchTokenExpiresAtUnixMs, with the OAuth and
        // refresh expiry inputs passed as zero.
        var migrated = TwitchCredentialStore.TryImportFromPlainSettings(
            settings,
            expiresAtFromOAuthUnixMs: 0,
            expiresInFromRefresh: 0,
            tokenExpiresFallback: settings.TwitchTokenExpiresAtUnixMs);
        // When the import yields nothing, the tokens stay in the settings untouched.
        if (migrated == null)
        {
            return;
        }

        try
        {
            store.Write(migrated, isFullOAuthCompletion: false);
        }
        catch
        {
            return; // leave legacy fields so tokens are not lost if OS store fails
        }

        TwitchCredentialStore.StripTokensFromSettings(settings);
        Save(settings);
    }

    public DesktopSettings Save(DesktopSettings settings)
    {
        // Tokens are stripped on every save, so settings written through this method carry no
        // Twitch tokens.
        TwitchCredentialStore.StripTokensFromSettings(settings);
        DesktopSettings.SanitizeMediaSettings(settings);
        DesktopInstanceIdentity.Ensure(settings);
        Directory.CreateDirectory(_dir);
        var json = JsonSerializer.Serialize(settings, JsonWrite);
        File.WriteAllText(_file, json);
        return settings;
    }

    public string AppDataDir => _dir;
}
