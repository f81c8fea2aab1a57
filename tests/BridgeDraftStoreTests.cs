/*
 * Runs BridgeDraftStore against a private temp folder. It checks that drafts round-trip with no
 * plaintext on disk, that bad input and a 65th key are refused with invalid_payload, and that
 * altered or oversized files fail with invalid_draft.
 */
using System;
using System.IO;
using Xunit;

namespace ControlDesk.Client.Tests;

public class BridgeDraftStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own empty folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Fails unless the action throws BridgeCommandException, and returns that exception's Code for
    /// comparison.
    /// </summary>
    static string Code(Action action) => Assert.Throws<BridgeCommandException>(action).Code;

    [Fact]
    public void SavedDraftsLoadBackAndAreEncryptedOnDisk()
    {
        BridgeDraftStore.Save(folder, "first", "plain secret text");
        BridgeDraftStore.Save(folder, "second.draft", "other");

        Assert.Equal("plain secret text", BridgeDraftStore.Load(folder, "first"));
        Assert.Equal("other", BridgeDraftStore.Load(folder, "second.draft"));
        Assert.All(Directory.GetFiles(folder, "*.json"),
            file => Assert.DoesNotContain("plain secret", File.ReadAllText(file)));
    }

    [Fact]
    public void BadKeyMissingOrOversizedValueAndANewKeyPastTheLimitAreRefused()
    {
        Assert.Equal("invalid_payload", Code(() => BridgeDraftStore.Save(folder, "bad key", "x")));
        Assert.Equal("invalid_payload", Code(() => BridgeDraftStore.Load(folder, new string('k', 65))));
        Assert.Equal("invalid_payload", Code(() => BridgeDraftStore.Save(folder, "k", null)));
        Assert.Equal("invalid_payload", Code(() => BridgeDraftStore.Save(folder, "k", new string('x', 64 * 1024 + 1))));
        // Keys k0 to k63 fill the store, so a 65th new key is refused. Overwriting k0 still
        // succeeds, so the limit counts distinct keys.
        for (var i = 0; i < 64; i++) BridgeDraftStore.Save(folder, $"k{i}", "x");

        Assert.Equal("invalid_payload", Code(() => BridgeDraftStore.Save(folder, "k64", "x")));
        BridgeDraftStore.Save(folder, "k0", "again");
        Assert.Equal("again", BridgeDraftStore.Load(folder, "k0"));
        Assert.Null(BridgeDraftStore.Load(folder, "never"));
    }

    [Fact]
    public void TamperedWrongVersionAndOversizedDraftsFailToVerify()
    {
        BridgeDraftStore.Save(folder, "k", "value");
        var file = Directory.GetFiles(folder, "*.json")[0];
        // Each case below rewrites the file from this original, so only one change is in effect at
        // a time.
        var saved = File.ReadAllText(file);

        File.WriteAllText(file, saved.Replace("\"encryptedValue\":\"C", "\"encryptedValue\":\"D"));
        Assert.Equal("invalid_draft", Code(() => BridgeDraftStore.Load(folder, "k")));
        File.WriteAllText(file, saved.Replace("\"version\":1", "\"version\":2"));
        Assert.Equal("invalid_draft", Code(() => BridgeDraftStore.Load(folder, "k")));
        // Trailing spaces keep the JSON valid, so only the extra 128 KiB of size makes the load
        // fail.
        File.WriteAllText(file, saved + new string(' ', 128 * 1024));
        Assert.Equal("invalid_draft", Code(() => BridgeDraftStore.Load(folder, "k")));
    }
}
