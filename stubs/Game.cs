// Stand-in for the game (Valheim's assembly): the main menu with character and world selection,
// the saves that the host fills, and joining a server through ZNet. It prints what the game
// would show instead of loading scenes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs the menu-to-join path in memory: Start builds three menu buttons linked up and down, with
/// the first wired to OnStartGame, which hides the list and copies the SaveSystem profiles that
/// SelectCharacter and SelectWorld then search by filename or name. OnCharacterStart passes a
/// queued server to ZNet.Connect, which only records it until LoadGameScene creates the ZNet
/// instance. ServerPasswords is keyed by ServerJoinData.ToString, so keys must match that text
/// exactly: a missing key fails the join, an empty password skips the dialog, and any other needs
/// SubmitPassword with equal, non-empty text to connect, else ErrorPassword.
/// </summary>
public class FejdStartup : MonoBehaviour
{
    public GameObject m_menuList;
    public Toggle m_openServerToggle;
    public Toggle m_publicServerToggle;
    private Button[] m_menuButtons;
    private Button m_menuSelectedButton;
    private List<PlayerProfile> m_profiles;
    private int m_profileIndex;
    private World m_world;
    private ServerJoinData m_joinServer;
    private ServerJoinData m_queuedJoinServer;

    /// <summary>
    /// Builds the main menu list with navigation up and down between its buttons.
    /// </summary>
    private void Start()
    {
        m_menuList = new GameObject("Menu list");
        m_menuList.transform.parent = transform;
        m_openServerToggle = gameObject.AddComponent<Toggle>();
        m_publicServerToggle = gameObject.AddComponent<Toggle>();
        m_menuButtons = Array.ConvertAll(new[] { "Start game", "Settings", "Exit" }, AddButton);
        for (int index = 0; index < m_menuButtons.Length; index++)
        {
            m_menuButtons[index].navigation = new Navigation
            {
                selectOnUp = index > 0 ? m_menuButtons[index - 1] : null,
                selectOnDown = index < m_menuButtons.Length - 1 ? m_menuButtons[index + 1] : null
            };
        }
        m_menuButtons[0].onClick.AddListener(OnStartGame);
        m_menuSelectedButton = m_menuButtons[0];
    }

    private void OnDestroy()
    {
    }

    private Button AddButton(string label)
    {
        GameObject item = new GameObject(label);
        item.transform.parent = m_menuList.transform;
        GameObject text = new GameObject("Text");
        text.transform.parent = item.transform;
        text.AddComponent<TMP_Text>().text = label;
        return item.AddComponent<Button>();
    }

    /// <summary>
    /// Leaves the main menu for the character selection.
    /// </summary>
    public void OnStartGame()
    {
        m_menuList.SetActive(false);
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = m_profiles.Count > 0 ? 0 : -1;
    }

    public bool SelectCharacter(string filename)
    {
        m_profileIndex = m_profiles.FindIndex(profile => profile.GetFilename() == filename);
        return m_profileIndex >= 0;
    }

    public bool SelectWorld(string name)
    {
        m_world = SaveSystem.GetWorldList().Find(world => world.m_name == name);
        return m_world != null;
    }

    /// <summary>
    /// What the join dialog does: the server is joined once a character is picked.
    /// </summary>
    public void QueueJoin(ServerJoinData server)
    {
        m_queuedJoinServer = server;
    }

    /// <summary>
    /// Joins the queued server when there is one; otherwise the world selection follows.
    /// </summary>
    public void OnCharacterStart()
    {
        if (m_profileIndex < 0 || m_profileIndex >= m_profiles.Count || !m_queuedJoinServer.IsValid)
            return;
        m_joinServer = m_queuedJoinServer;
        m_queuedJoinServer = ServerJoinData.None;
        JoinServer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWorldStart()
    {
        if (m_world == null)
            return;
        Console.WriteLine($"Starting world {m_world.m_name} as {m_profiles[m_profileIndex].GetFilename()} " +
                          $"(open server {(m_openServerToggle.isOn ? "on" : "off")}, public {(m_publicServerToggle.isOn ? "on" : "off")})");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void JoinServer()
    {
        Console.WriteLine($"Joining {m_joinServer} as {m_profiles[m_profileIndex].GetFilename()}");
        ZNet.Connect(m_joinServer);
    }
}

public class PlayerProfile
{
    private readonly string filename;
    private readonly long playerId;

    public PlayerProfile(string filename, long playerId)
    {
        this.filename = filename;
        this.playerId = playerId;
    }

    public string GetFilename()
    {
        return filename;
    }

    public long GetPlayerID()
    {
        return playerId;
    }
}

public class World
{
    public string m_name;
    public long m_uid;
}

/// <summary>
/// The saves on disk, as lists that the host fills.
/// </summary>
public static class SaveSystem
{
    public static readonly List<PlayerProfile> Profiles = new List<PlayerProfile>();
    public static readonly List<World> Worlds = new List<World>();

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        return new List<PlayerProfile>(Profiles);
    }

    public static List<World> GetWorldList()
    {
        return new List<World>(Worlds);
    }
}

public class Localization
{
    private string language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage()
    {
        return language;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLanguage(string name)
    {
        language = name;
    }
}

public enum ServerJoinDataType
{
    None,
    SteamUser,
    PlayFabUser,
    Dedicated
}

public readonly struct ServerJoinData
{
    public static readonly ServerJoinData None = default;

    public readonly ServerJoinDataType m_type;
    public readonly PlatformUserID m_owner;
    public readonly ServerJoinDataSteamUser SteamUser;
    public readonly ServerJoinDataPlayFabUser PlayFabUser;
    public readonly ServerJoinDataDedicated Dedicated;

    public ServerJoinData(ServerJoinDataSteamUser server) : this()
    {
        m_type = ServerJoinDataType.SteamUser;
        SteamUser = server;
    }

    public ServerJoinData(ServerJoinDataPlayFabUser server, PlatformUserID owner) : this()
    {
        m_type = ServerJoinDataType.PlayFabUser;
        PlayFabUser = server;
        m_owner = owner;
    }

    public ServerJoinData(ServerJoinDataDedicated server) : this()
    {
        m_type = ServerJoinDataType.Dedicated;
        Dedicated = server;
    }

    public bool IsValid => m_type == ServerJoinDataType.SteamUser ? SteamUser.m_joinUserID != 0
        : m_type == ServerJoinDataType.PlayFabUser ? !string.IsNullOrEmpty(PlayFabUser.m_remotePlayerId)
        : m_type == ServerJoinDataType.Dedicated && !string.IsNullOrEmpty(Dedicated.GetHost());

    /// <summary>
    /// "host:port", "steam:ID" or "playfab:ID", as the host names servers.
    /// </summary>
    public override string ToString()
    {
        return m_type == ServerJoinDataType.SteamUser ? "steam:" + SteamUser.m_joinUserID.ToString(CultureInfo.InvariantCulture)
            : m_type == ServerJoinDataType.PlayFabUser ? "playfab:" + PlayFabUser.m_remotePlayerId
            : m_type == ServerJoinDataType.Dedicated ? Dedicated.GetHost() + ":" + Dedicated.m_port.ToString(CultureInfo.InvariantCulture)
            : "no server";
    }
}

public sealed class ServerJoinDataSteamUser
{
    public readonly ulong m_joinUserID;

    public ServerJoinDataSteamUser(ulong joinUserID)
    {
        m_joinUserID = joinUserID;
    }
}

public sealed class ServerJoinDataPlayFabUser
{
    public readonly string m_remotePlayerId;

    public ServerJoinDataPlayFabUser(string remotePlayerId)
    {
        m_remotePlayerId = remotePlayerId;
    }
}

public sealed class ServerJoinDataDedicated
{
    private readonly string host;
    public readonly ushort m_port;

    public ServerJoinDataDedicated(string host, ushort port)
    {
        this.host = host;
        m_port = port;
    }

    public string GetHost()
    {
        return host;
    }
}

/// <summary>
/// The client's side of a join, with its password dialog. The server on the other side is a table
/// of server passwords, by the server's name, "" for a server with none.
/// </summary>
public sealed class ZNet
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorConnectFailed,
        ErrorPassword
    }

    public static readonly Dictionary<string, string> ServerPasswords = new Dictionary<string, string>();

    private static ServerJoinData joining;
    private static ConnectionStatus status;
    private readonly ZRpc rpc = new ZRpc();
    private string serverPassword;

    public static ZNet instance { get; private set; }
    public bool PasswordDialogOpen { get; private set; }

    public static ConnectionStatus GetConnectionStatus()
    {
        return status;
    }

    internal static void Connect(ServerJoinData server)
    {
        joining = server;
        status = ConnectionStatus.Connecting;
    }

    /// <summary>
    /// The frame after a join loads the game scene, whose ZNet connects to the server; the host
    /// calls this after each step.
    /// </summary>
    public static void LoadGameScene()
    {
        if (!joining.IsValid)
            return;
        instance = new ZNet();
        string server = joining.ToString();
        joining = ServerJoinData.None;
        if (!ServerPasswords.TryGetValue(server, out instance.serverPassword))
            instance.RPC_Error(instance.rpc, (int)ConnectionStatus.ErrorConnectFailed);
        else
            instance.RPC_ClientHandshake(instance.rpc, instance.serverPassword != "", "salt");
    }

    /// <summary>
    /// What the password dialog's input field does on submit.
    /// </summary>
    public void SubmitPassword(string text)
    {
        if (PasswordDialogOpen)
            OnPasswordEntered(text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string serverPasswordSalt)
    {
        PasswordDialogOpen = needPassword;
        if (needPassword)
            Console.WriteLine("The server asks for a password.");
        else
            SendPeerInfo("");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPasswordEntered(string pwd)
    {
        if (string.IsNullOrEmpty(pwd))
        {
            Console.WriteLine("Nothing was entered; the password dialog stays open.");
            return;
        }
        PasswordDialogOpen = false;
        SendPeerInfo(pwd);
    }

    /// <summary>
    /// The server checks the password and answers with its peer info or with an error.
    /// </summary>
    private void SendPeerInfo(string password)
    {
        if (password == serverPassword)
            RPC_PeerInfo(rpc, new ZPackage());
        else
            RPC_Error(rpc, (int)ConnectionStatus.ErrorPassword);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        status = ConnectionStatus.Connected;
        Console.WriteLine("Connected.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Error(ZRpc rpc, int error)
    {
        status = (ConnectionStatus)error;
        Console.WriteLine($"Couldn't join: {status}.");
    }
}

public sealed class ZRpc
{
}

public sealed class ZPackage
{
}
