/*
 * Builds the update configuration from a settings file in the data directory if one exists,
 * otherwise from the packaged settings and public-key streams. Parse checks the JSON shape
 * strictly, with no duplicate names and typed values, then validates the source and key only when
 * a source URL is configured. It also returns an optional HTTPS manual download address.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralberel.Update;

public static class ReleaseUpdateSettingsLoader
{
    public static ReleaseUpdateConfiguration Load(
        string dataDirectory,
        Stream packagedSettings,
        Stream packagedPublicKey)
    {
        var external = Path.Combine(dataDirectory, "update-settings.json");
        if (File.Exists(external)) {
            // The external file is used alone, with no packaged key, so its key must come from its
            // own publicKeyPem property.
            return Parse(File.ReadAllText(external), null);
        }

        // leaveOpen keeps the caller's streams open after the readers are disposed, so the caller
        // still owns them.
        using var settingsReader = new StreamReader(packagedSettings, Encoding.UTF8, true, 1024, leaveOpen: true);
        using var keyReader = new StreamReader(packagedPublicKey, Encoding.UTF8, true, 1024, leaveOpen: true);
        return Parse(settingsReader.ReadToEnd(), keyReader.ReadToEnd());
    }

    public static ReleaseUpdateConfiguration Parse(string json, string? packagedPublicKey = null)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        string ReadString(string name) {
            if (!root.TryGetProperty(name, out var value)) { return ""; }
            if (value.ValueKind != JsonValueKind.String) { throw new InvalidDataException($"更新設定 {name} 必須是字串。"); }
            return value.GetString() ?? "";
        }
        bool ReadBool(string name) {
            if (!root.TryGetProperty(name, out var value)) { return false; }
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) { throw new InvalidDataException($"更新設定 {name} 必須是布林值。"); }
            return value.GetBoolean();
        }
        if (root.ValueKind != JsonValueKind.Object) { throw new InvalidDataException("更新設定必須是 JSON 物件。"); }
        // Duplicate names are rejected so that each property read below has exactly one value.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in root.EnumerateObject()) {
            if (!names.Add(member.Name)) { throw new InvalidDataException($"更新設定 {member.Name} 重複。"); }
        }
        // A missing timeout defaults to 600 seconds; a value that is not a number, or does not fit
        // in an Int32, is rejected.
        var timeoutSeconds = 600;
        if (root.TryGetProperty("timeoutSeconds", out var timeoutValue)) {
            if (timeoutValue.ValueKind != JsonValueKind.Number || !timeoutValue.TryGetInt32(out timeoutSeconds)) {
                throw new InvalidDataException("更新設定 timeoutSeconds 必須是整數。");
            }
        }

        var sourceUrl = ReadString("sourceUrl");
        // A packaged key, when given, overrides any publicKeyPem in the JSON.
        var publicKeyPem = packagedPublicKey ?? ReadString("publicKeyPem");
        var settings = new UpdateSettings(
            sourceUrl,
            publicKeyPem,
            ReadBool("localUnsignedTest"),
            TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 5, 3600)));
        // A blank source URL skips every source and key check, which leaves updates disabled.
        if (!string.IsNullOrWhiteSpace(sourceUrl)) {
            UpdateCoordinator.ValidateSettings(settings);
            if (!settings.LocalUnsignedTest) {
                if (!publicKeyPem.TrimStart().StartsWith("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal)) {
                    throw new InvalidDataException("正式更新需要 RSA 公鑰 PEM。");
                }
                // The key is imported only so that a malformed PEM throws here. The RSA instance
                // is then discarded.
                using var rsa = RSA.Create();
                rsa.ImportFromPem(publicKeyPem);
            }
        }
        var manualDownloadUrl = ReadString("manualDownloadUrl");
        // A blank manual download URL yields null rather than an error.
        if (string.IsNullOrWhiteSpace(manualDownloadUrl)) { return new(settings, null); }
        if (!Uri.TryCreate(
            manualDownloadUrl,
            UriKind.Absolute,
            out var manualDownloadUri) ||
            manualDownloadUri.Scheme != Uri.UriSchemeHttps ||
            manualDownloadUri.UserInfo.Length > 0) {
            throw new InvalidDataException("手動下載網址必須是 HTTPS URL。");
        }

        return new(settings, manualDownloadUri.AbsoluteUri);
    }
}
