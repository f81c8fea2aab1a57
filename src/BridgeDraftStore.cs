using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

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
}
