/*
 * End-to-end tests that drive the game through Game.Run's text commands and check its printed
 * output, the menu buttons Host finds and what the password stores hold. The constructor runs
 * before each test, clearing the shared save and server lists and adding a character and a world.
 * The tests cover where Continue sits, its label, what it starts or joins, and saving, sending and
 * forgetting server passwords.
 */
using System;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using RememberPassword;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Game, plugin and stores are shared state, so these tests rely on the parallel runs that
/// RulesTests turns off.
/// </summary>
public class JobTests
{
    public JobTests()
    {
        SaveSystem.Profiles.Clear();
        SaveSystem.Worlds.Clear();
        ZNet.ServerPasswords.Clear();
        // A new player id, so that no session recorded by an earlier test resolves.
        Game.Run($"character Ada {Random.Shared.Next()}", "world Meadows 5");
    }

    [Fact]
    public void ContinueSitsBelowStartGameAndIsPassedByWhileDisabled()
    {
        Assert.Equal("Start game (enabled)\nCONTINUE (disabled)\nSettings (enabled)\nExit (enabled)\n", Game.Run("menu").Replace("\r", ""));
        Button[] buttons = Host.MenuButtons().ToArray();
        // While Continue is disabled, navigation passes from Start game straight to Settings and
        // the game's own button list leaves it out.
        Assert.Same(buttons[2], buttons[0].navigation.selectOnDown);
        Assert.Same(buttons[0], buttons[2].navigation.selectOnUp);
        Assert.DoesNotContain(buttons[1], Traverse.Create(Host.Menu).Field("m_menuButtons").GetValue<Button[]>());

        Game.Run("play Ada Meadows", "menu");
        buttons = Host.MenuButtons().ToArray();
        Assert.True(buttons[1].interactable);
        Assert.Same(buttons[1], buttons[0].navigation.selectOnDown);
        Assert.Same(buttons[2], buttons[1].navigation.selectOnDown);
        Assert.Same(buttons[1], buttons[2].navigation.selectOnUp);
        Assert.Equal(buttons[..3], Traverse.Create(Host.Menu).Field("m_menuButtons").GetValue<Button[]>()[..3]);
    }

    [Fact]
    public void ContinueIsFrenchInFrench()
    {
        try
        {
            Assert.Contains("CONTINUE (", Game.Run("menu"));
            Game.Run("language French");
            Assert.Equal("CONTINUER", Host.MenuButtons()[1].GetComponentInChildren<TMPro.TMP_Text>(true).text);
            Assert.Contains("CONTINUER (", Game.Run("menu"));
        }
        finally
        {
            Game.Run("language English");
        }
    }

    [Fact]
    public void ContinueStartsThePlayedWorldWithServerTogglesOff()
    {
        Game.Run("menu", "play Ada Meadows", "menu");
        Host.Menu.m_openServerToggle.isOn = Host.Menu.m_publicServerToggle.isOn = true;

        Assert.Contains("Starting world Meadows as Ada (open server off, public off)", Game.Run("continue"));
    }

    [Theory]
    [InlineData("localhost:2456")]
    [InlineData("steam:76561198000000001")]
    [InlineData("playfab:A1B2")]
    public void ContinueJoinsTheJoinedServer(string server)
    {
        Game.Run("menu", "play Ada Meadows", "menu", $"join Ada {server}", "menu");

        Assert.Contains($"Joining {server} as Ada", Game.Run("continue"));
    }

    [Fact]
    public void WorldWithoutUidLeavesTheLastSession()
    {
        // A world with uid 0 is played last, yet Continue still starts Meadows: such a world
        // replaces no recorded session.
        Game.Run("world Zero 0", "menu", "play Ada Meadows", "menu", "play Ada Zero", "menu");

        Assert.Contains("Starting world Meadows as Ada", Game.Run("continue"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ContinueStartsNothingOnceTheSaveIsGone(bool character)
    {
        Game.Run("menu", "play Ada Meadows", "menu");
        (character ? (System.Collections.IList)SaveSystem.Profiles : SaveSystem.Worlds).Clear();

        Assert.Equal("", Game.Run("continue"));
        Assert.False(Host.MenuButtons()[1].interactable);
    }

    [Fact]
    public void SecondRunResumesTheFirst()
    {
        // Each Example call runs this assembly as a new process in the same folder, so the second
        // run can resume only from what the first left there.
        string folder = Directory.CreateTempSubdirectory().FullName;
        Example(folder, "character Ada 1\nworld Meadows 5\nmenu\nplay Ada Meadows\n");

        Assert.Contains("Starting world Meadows as Ada", Example(folder, "character Ada 1\nworld Meadows 5\nmenu\ncontinue\n"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AcceptedPasswordIsSavedAndSentForAnEmptyEntry(bool keyring)
    {
        // A random id keeps passwords saved by earlier runs, on disk or in the keyring, from
        // answering this join.
        string id = Random.Shared.NextInt64(1, long.MaxValue).ToString();
        Game.WithKeyring(keyring, () =>
        {
            // The first join types the password; the second sends an empty entry, which should get
            // the saved one.
            Game.Run($"server steam:{id} secret", "menu", $"join Ada steam:{id}", "password secret", "menu", $"join Ada steam:{id}");

            Assert.EndsWith("Connected.", Game.Run("password").Trim());
            // Without a keyring the join falls back to a plain file, which then holds the
            // password.
            Assert.Equal(keyring ? null : "secret", new PasswordStore(Path.Combine(Game.ConfigFolder, "RememberPassword"), _ => { }).Read(id));
        });
    }

    [Fact]
    public void NothingIsSavedWithRememberOff()
    {
        // Binding the same section and key returns the plugin's own entry, so this switches
        // remembering off until the finally restores it.
        Game.Plugin.Config.Bind("General", "RememberPasswords", true, "").Value = false;
        try
        {
            Game.Run("server localhost:3000 secret", "menu", "join Ada localhost:3000", "password secret", "menu", "join Ada localhost:3000");

            Assert.Contains("the password dialog stays open", Game.Run("password"));
        }
        finally
        {
            Game.Plugin.Config.Bind("General", "RememberPasswords", true, "").Value = true;
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RejectedSavedPasswordIsSentOnceAndForgotten(bool keyring)
    {
        string server = $"localhost:{Random.Shared.Next(1, 65536)}";
        Game.WithKeyring(keyring, () =>
        {
            // The password is saved as secret and then the server changes it, so the saved one is
            // now wrong.
            Game.Run($"server {server} secret", "menu", $"join Ada {server}", "password secret", $"server {server} changed", "menu", $"join Ada {server}");

            // The stale saved password is refused and forgotten, so the next empty entry leaves
            // the dialog open and typing the new one connects.
            Assert.EndsWith("Couldn't join: ErrorPassword.", Game.Run("password").Trim());
            Assert.EndsWith("the password dialog stays open.", Game.Run("menu", $"join Ada {server}", "password").Trim());
            Assert.Contains("Connected.", Game.Run("password changed"));
        });
    }

    private static string Example(string folder, string input)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\"")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using Process example = Process.Start(start);
        // Closing input ends the commands, and output is read to the end before waiting so a full
        // pipe can't stall the child.
        example.StandardInput.Write(input);
        example.StandardInput.Close();
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        return output;
    }
}
