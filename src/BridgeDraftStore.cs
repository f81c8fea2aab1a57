using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace ControlDesk.Client;

/// <summary>
/// Size limits, error shapes and serializer settings for locally saved encrypted drafts.
/// </summary>
internal static class BridgeDraftStore
{
    const int MaximumValueBytes = 64 * 1024, MaximumFileBytes = 128 * 1024, MaximumFiles = 64;
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters.
    /// </summary>
    static string Hash(string text) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    static BridgeCommandException Invalid() => new("invalid_payload",
        "Use a draft key of 1 to 64 ASCII letters, digits, dots, underscores or hyphens and a value for save.");
    static BridgeCommandException Corrupt() => new(
        "invalid_draft", "The saved local draft could not be verified.");
    /// <summary>
    /// Web defaults give camelCase names; MaxDepth 32 bounds nesting when a draft is read back.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { MaxDepth = 32 };

    /// <summary>
    /// Version is stored with each draft so its format can be checked on load.
    /// </summary>
    sealed record EncryptedDraft(int Version, string EncryptedValue);

    /// <summary>
    /// The Drafts folder of this program under the user's local application data, which is
    /// created when it does not exist yet.
    /// </summary>
    internal static string DefaultFolder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ControlDesk", "Drafts");

    static string DraftPath(string folder, string key) =>
        key.Length is >= 1 and <= 64 && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-')
            ? Path.Combine(folder, Hash(key) + ".json")
            : throw Invalid();

    static IDataProtector Protector(string folder) => DataProtectionProvider
        .Create(new DirectoryInfo(Path.Combine(folder, "keys")))
        .CreateProtector(nameof(BridgeDraftStore));

    /// <summary>
    /// Encrypts the value into the draft of the key; a new key past MaximumFiles drafts is refused.
    /// </summary>
    internal static void Save(string folder, string key, string? value)
    {
        var path = DraftPath(folder, key);
        if (value == null || Encoding.UTF8.GetByteCount(value) > MaximumValueBytes) throw Invalid();
        Directory.CreateDirectory(folder);
        if (!File.Exists(path) && Directory.GetFiles(folder, "*.json").Length >= MaximumFiles)
            throw Invalid();
        File.WriteAllText(path, JsonSerializer.Serialize(
            new EncryptedDraft(1, Protector(folder).Protect(value)), JsonOptions));
    }

    /// <summary>
    /// The saved value of the key, or null when no draft was saved under it.
    /// </summary>
    internal static string? Load(string folder, string key)
    {
        var file = new FileInfo(DraftPath(folder, key));
        if (!file.Exists) return null;
        if (file.Length > MaximumFileBytes) throw Corrupt();
        try
        {
            var draft = JsonSerializer.Deserialize<EncryptedDraft>(File.ReadAllText(file.FullName), JsonOptions);
            if (draft is not { Version: 1, EncryptedValue: not null }) throw Corrupt();
            return Protector(folder).Unprotect(draft.EncryptedValue);
        }
        catch (Exception e) when (e is JsonException or CryptographicException or FormatException)
        {
            throw Corrupt();
        }
    }
}
