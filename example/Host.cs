// The host's part, for trying the plug-in without the game: it loads the plug-in as BepInEx's
// chainloader does, then reads commands from standard input, one a line, and drives the
// stand-in game with them.
using System;
using System.Collections.Generic;
using RememberPassword;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public static FejdStartup Menu { get; private set; }

    public static void Main()
    {
        LoadPlugin();
        string line;
        while ((line = Console.ReadLine()) != null)
            Run(line);
    }

    /// <summary>
    /// The chainloader adds each plug-in to its manager object, which runs the plug-in's Awake.
    /// </summary>
    public static Plugin LoadPlugin()
    {
        return (Plugin)new GameObject("BepInEx_Manager").AddComponent(typeof(Plugin));
    }

    public static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            Execute(words, line);
        }
        catch (Exception error) when (error is FormatException || error is OverflowException || error is IndexOutOfRangeException)
        {
            Console.WriteLine($"Can't read \"{line}\".");
        }
        // The join that a command started connects on the next frame.
        ZNet.LoadGameScene();
    }

    private static void Execute(string[] words, string line)
    {
        switch (words.Length == 0 ? "" : words[0])
        {
        case "character":
            SaveSystem.Profiles.Add(new PlayerProfile(words[1], long.Parse(words[2])));
            break;
        case "world":
            SaveSystem.Worlds.Add(new World { m_name = words[1], m_uid = long.Parse(words[2]) });
            break;
        case "server":
            ZNet.ServerPasswords[ParseTarget(words[1]).ToString()] = words.Length > 2 ? words[2] : "";
            break;
        case "menu":
            if (Menu)
                UnityEngine.Object.Destroy(Menu.gameObject);
            Menu = new GameObject("Menu").AddComponent<FejdStartup>();
            foreach (Button button in MenuButtons())
                Console.WriteLine($"{button.GetComponentInChildren<TMP_Text>(true).text} ({(button.interactable ? "enabled" : "disabled")})");
            break;
        case "play":
            if (!StartGame(words[1]))
                break;
            if (Menu.SelectWorld(words[2]))
                Menu.OnWorldStart();
            else
                Console.WriteLine("No such world.");
            break;
        case "join":
            ServerJoinData server = ParseTarget(words[2]);
            if (StartGame(words[1]))
            {
                Menu.QueueJoin(server);
                Menu.OnCharacterStart();
            }
            break;
        case "password":
            ZNet.instance?.SubmitPassword(line.Length > 9 ? line.Substring(9) : "");
            break;
        case "continue":
            foreach (Button button in MenuButtons())
                if (button.name.EndsWith("Continue", StringComparison.Ordinal))
                    button.Click();
            break;
        case "language":
            Localization.instance.SetLanguage(words[1]);
            break;
        default:
            Console.WriteLine("Commands: character NAME ID, world NAME UID, server TARGET [PASSWORD], menu, play CHARACTER WORLD, join CHARACTER TARGET, password [TEXT], continue, language NAME.");
            break;
        }
    }

    /// <summary>
    /// The main menu's buttons as they stand on screen, top to bottom.
    /// </summary>
    public static List<Button> MenuButtons()
    {
        List<Button> buttons = new List<Button>();
        if (Menu)
            foreach (Transform item in Menu.m_menuList.transform)
                buttons.Add(item.GetComponentInChildren<Button>(true));
        return buttons;
    }

    /// <summary>
    /// Clicks Start game and picks the character, as a player does.
    /// </summary>
    private static bool StartGame(string character)
    {
        if (!Menu || !Menu.m_menuList.activeInHierarchy)
        {
            Console.WriteLine("Open the main menu first.");
            return false;
        }
        Menu.OnStartGame();
        if (Menu.SelectCharacter(character))
            return true;
        Console.WriteLine("No such character.");
        return false;
    }

    /// <summary>
    /// "host:port", "steam:ID" or "playfab:ID" (a crossplay server, with no owner).
    /// </summary>
    private static ServerJoinData ParseTarget(string target)
    {
        if (target.StartsWith("steam:", StringComparison.Ordinal))
            return new ServerJoinData(new ServerJoinDataSteamUser(ulong.Parse(target.Substring(6))));
        if (target.StartsWith("playfab:", StringComparison.Ordinal))
            return new ServerJoinData(new ServerJoinDataPlayFabUser(target.Substring(8)), PlatformUserID.None);
        int colon = target.LastIndexOf(':');
        if (colon < 0)
            throw new FormatException();
        return new ServerJoinData(new ServerJoinDataDedicated(target.Substring(0, colon), ushort.Parse(target.Substring(colon + 1))));
    }
}
