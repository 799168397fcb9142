/*
 * Joins the game to a Continue menu and to remembered server passwords through Harmony patches set
 * up in Awake. The menu patches attach, relabel and detach ContinueMenu, and world starts and
 * server joins are recorded as the session it resumes. A password join runs in order: RecordServer
 * sets the server key, StartAttempt reads any saved password, SubmitPassword may send it, and
 * SavePassword or ForgetPassword ends the attempt. All of this goes through static fields, so one
 * join is tracked at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RememberPassword
{
    /// <summary>
    /// The plug-in that BepInEx loads: it binds the config, picks the password store and joins
    /// ContinueMenu and the password attempts to the game through Harmony.
    /// </summary>
    [BepInPlugin(PluginGuid, "RememberPassword", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string PluginGuid = "com.example.rememberpassword";

        private static ManualLogSource log;
        private static ContinueMenu continueMenu;
        private static ConfigEntry<bool> remember;
        private static IPasswordStore store;
        /// <summary>
        /// A Linux join falls back to this when the keyring can't be reached.
        /// </summary>
        private static PasswordStore plainStore;
        // The server being joined, as its password key, and the store and attempt of its handshake.
        private static string server;
        /// <summary>
        /// The store the current attempt read from, so saving or forgetting goes back to that same
        /// store.
        /// </summary>
        private static IPasswordStore attemptStore;
        private static PasswordAttempt attempt;

        private void Awake()
        {
            log = Logger;
            ConfigEntry<string> lastSession = Config.Bind("General", "LastSession", "", "The last character with its world or server, resumed by Continue.");
            remember = Config.Bind("General", "RememberPasswords", true, "Save server passwords that the server accepts.");
            string folder = Path.Combine(Paths.ConfigPath, "RememberPassword");
            plainStore = new PasswordStore(folder, Logger.LogWarning);
            // Both file stores share the folder; on Windows store gets ProtectedData in
            // CurrentUser scope, which only the same Windows user can undo.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                store = new PasswordStore(folder, Logger.LogWarning,
                    (data, key) => ProtectedData.Protect(data, key, DataProtectionScope.CurrentUser),
                    (data, key) => ProtectedData.Unprotect(data, key, DataProtectionScope.CurrentUser));
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                store = new LinuxKeyring(Logger.LogWarning);
            else
                store = plainStore;
            continueMenu = new ContinueMenu(lastSession, Logger.LogWarning);

            Harmony harmony = new Harmony(PluginGuid);
            Patch(harmony, typeof(FejdStartup), "Start", nameof(AttachMenu));
            // Prefixes run before the game's method: the menu detaches before FejdStartup tears
            // down, and SubmitPassword can replace the password before ZNet uses it.
            Patch(harmony, typeof(FejdStartup), "OnDestroy", nameof(DetachMenu), true);
            Patch(harmony, typeof(Localization), "SetLanguage", nameof(UpdateLabel));
            Patch(harmony, typeof(FejdStartup), "OnWorldStart", nameof(RecordWorld));
            Patch(harmony, typeof(FejdStartup), "JoinServer", nameof(RecordServer));
            Patch(harmony, typeof(ZNet), "RPC_ClientHandshake", nameof(StartAttempt));
            Patch(harmony, typeof(ZNet), "OnPasswordEntered", nameof(SubmitPassword), true);
            Patch(harmony, typeof(ZNet), "RPC_PeerInfo", nameof(SavePassword));
            Patch(harmony, typeof(ZNet), "RPC_Error", nameof(ForgetPassword));
        }

        private static void Patch(Harmony harmony, Type type, string method, string patch, bool prefix = false)
        {
            HarmonyMethod hook = new HarmonyMethod(typeof(Plugin), patch);
            harmony.Patch(AccessTools.Method(type, method), prefix ? hook : null, prefix ? null : hook);
        }

        private static void AttachMenu(FejdStartup __instance)
        {
            continueMenu.Attach(__instance);
        }

        private static void DetachMenu()
        {
            continueMenu.Detach();
        }

        private static void UpdateLabel()
        {
            continueMenu.UpdateLabel();
        }

        /// <summary>
        /// Harmony fills three-underscore parameters from the patched instance's fields of those
        /// names, so they must match the game's fields.
        /// </summary>
        private static void RecordWorld(List<PlayerProfile> ___m_profiles, int ___m_profileIndex, World ___m_world)
        {
            continueMenu.Record(___m_profiles[___m_profileIndex], ___m_world, ServerJoinData.None);
        }

        private static void RecordServer(List<PlayerProfile> ___m_profiles, int ___m_profileIndex, ServerJoinData ___m_joinServer)
        {
            continueMenu.Record(___m_profiles[___m_profileIndex], null, ___m_joinServer);
            server = PasswordKey(___m_joinServer);
        }

        /// <summary>
        /// Example keys: "localhost:2456" for a dedicated host, the decimal Steam id for a Steam
        /// user, the PlayFab id as given; other join types give null.
        /// </summary>
        private static string PasswordKey(ServerJoinData join)
        {
            switch (join.m_type)
            {
            case ServerJoinDataType.Dedicated:
                return join.Dedicated.GetHost() + ":" + join.Dedicated.m_port.ToString(CultureInfo.InvariantCulture);
            case ServerJoinDataType.SteamUser:
                return ((ulong)join.SteamUser.m_joinUserID).ToString(CultureInfo.InvariantCulture);
            case ServerJoinDataType.PlayFabUser:
                return join.PlayFabUser.m_remotePlayerId;
            default:
                return null;
            }
        }

        private static void StartAttempt(bool needPassword)
        {
            // Cleared first so a join without a password keeps no earlier attempt.
            attempt = null;
            if (!needPassword)
                return;
            string saved;
            attemptStore = store;
            // TryRead false means the keyring couldn't be reached; true with a null password means
            // nothing was saved.
            if (!(store is LinuxKeyring keyring))
                saved = store.Read(server);
            else if (!keyring.TryRead(server, out saved))
            {
                // Without a keyring to ask, the plain files stand in for it for this join.
                attemptStore = plainStore;
                saved = plainStore.Read(server);
            }
            attempt = new PasswordAttempt(saved);
        }

        private static void SubmitPassword(ref string pwd)
        {
            // The attempt passes a typed entry through and may answer an empty one with the saved
            // password.
            if (attempt != null)
                pwd = attempt.Submit(pwd, remember.Value);
        }

        private static void SavePassword()
        {
            // The arrival of RPC_PeerInfo is taken as the server accepting the password.
            string password = attempt?.PasswordToSave;
            attempt = null;
            if (password == null)
                return;
            if (attemptStore.IsPlaintext)
                log.LogWarning("The server password is kept in a plain file, readable by anyone who can read your files.");
            attemptStore.Save(server, password);
        }

        private static void ForgetPassword()
        {
            // Non-null only when the saved password was sent and the error is a wrong password, so
            // the entry is forgotten and not sent again.
            string rejected = attempt?.RejectedPassword(ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.ErrorPassword);
            attempt = null;
            if (rejected != null)
                attemptStore.Forget(server);
        }
    }
}
