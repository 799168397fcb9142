/*
 * Unit tests for the parts that need no game: ResumeSelection's line format, PasswordAttempt's
 * rules, the plain file store and the Linux keyring. The assembly attribute here turns off
 * parallel runs for every test class in the assembly.
 */
using System;
using System.IO;
using RememberPassword;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RulesTests
{
    [Fact]
    public void ResumeSelectionKeepsEveryCharacterOfItsFields()
    {
        // Every field holds a bar, backslash or line break, and the id is negative, to check that
        // escaping round-trips.
        ResumeSelection decoded = ResumeSelection.Decode(new ResumeSelection("a|b\\c", -5, ResumeKind.Crossplay, "x\\|\n\r|", 9, 2456, "Steam_1|").Encode());

        Assert.True(decoded.MatchesProfile("a|b\\c", -5));
        Assert.Equal((ResumeKind.Crossplay, "x\\|\n\r|", (ushort)2456, "Steam_1|"), (decoded.Kind, decoded.Target, decoded.Port, decoded.Owner));
        Assert.True(ResumeSelection.Decode(new ResumeSelection("p", 1, ResumeKind.World, "w|", 9, 0, "").Encode()).MatchesWorld("w|", 9));
    }

    /// <summary>
    /// Cases: null, empty, six fields, eight fields, a non-numeric id, an unknown kind name, the
    /// undefined number 7, port 70000 and a trailing lone backslash.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("p|1|World|w|9|0")]
    [InlineData("p|1|World|w|9|0||")]
    [InlineData("p|x|World|w|9|0|")]
    [InlineData("p|1|Island|w|9|0|")]
    [InlineData("p|1|7|w|9|0|")]
    [InlineData("p|1|World|w|9|70000|")]
    [InlineData("p|1|World|w|9|0|\\")]
    public void MalformedSelectionDecodesToNull(string text)
    {
        Assert.Null(ResumeSelection.Decode(text));
    }

    [Fact]
    public void SteamIdMustBeDigits()
    {
        Assert.True(new ResumeSelection("p", 1, ResumeKind.Steam, "76561198000000001", 0, 0, "").TryGetSteamId(out ulong id));
        Assert.Equal(76561198000000001UL, id);
        Assert.False(new ResumeSelection("p", 1, ResumeKind.Steam, "-1", 0, 0, "").TryGetSteamId(out _));
    }

    [Fact]
    public void SavedPasswordIsSentOnceAndOnlyForAnEmptyEntry()
    {
        // Sequence: a typed entry passes and its rejection is not blamed on the saved password; an
        // empty entry gets the saved one; a non-password error forgets nothing, while a password
        // error names it; afterwards empty entries stay empty and nothing is to be saved.
        PasswordAttempt attempt = new PasswordAttempt("saved");

        Assert.Equal("typed", attempt.Submit("typed", true));
        Assert.Null(attempt.RejectedPassword(true));
        Assert.Equal("saved", attempt.Submit("", true));
        Assert.Null(attempt.RejectedPassword(false));
        Assert.Equal("saved", attempt.RejectedPassword(true));
        Assert.Equal("", attempt.Submit("", true));
        Assert.Null(attempt.PasswordToSave);
    }

    [Fact]
    public void PlainStoreKeepsPrivateFiles()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The warning callback throws, so any warning fails the test.
        PasswordStore store = new PasswordStore(folder, message => throw new Xunit.Sdk.XunitException(message));

        store.Save("host:1", "first");
        store.Save("host:1", "second");

        Assert.Equal("second", store.Read("host:1"));
        // Folder 700 and file 600; File.GetUnixFileMode throws on Windows, so this test needs
        // Unix.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(folder));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Assert.Single(Directory.GetFiles(folder))));
        Assert.True(store.Forget("host:1"));
        Assert.Null(store.Read("host:1"));
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void KeyringSavesReadsAndForgets()
    {
        LinuxKeyring keyring = new LinuxKeyring(message => throw new Xunit.Sdk.XunitException(message));
        string server = Guid.NewGuid().ToString();

        keyring.Save(server, "pässword");

        Assert.True(keyring.TryRead(server, out string password));
        Assert.Equal("pässword", password);
        Assert.True(keyring.Forget(server));
        // After Forget the keyring still answers, but with no password.
        Assert.True(keyring.TryRead(server, out password));
        Assert.Null(password);
    }

    [Fact]
    public void KeyringIsMissingWithoutSessionBus()
    {
        Game.WithKeyring(false, () => Assert.False(new LinuxKeyring(_ => { }).TryRead("any", out _)));
    }
}
