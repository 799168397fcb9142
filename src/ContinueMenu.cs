/*
 * Adds a Continue button below the start menu's "Start game" button that resumes the last
 * character and world or server in one click. Record encodes the profile plus a local world or a
 * Steam, crossplay or dedicated server target into a config string. TryResolve decodes that
 * string, finds the matching profile and world or builds server join data, and Refresh and Resume
 * use its result to enable the button or drive the menu. Attach clones the start button and must
 * run first, since Refresh, Record's button update and SetAvailable only act while both menu and
 * button exist. SetAvailable splices the clone into the menu's button array and rewires Unity UI
 * navigation around it, and Detach undoes that and destroys the clone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace RememberPassword
{
    internal sealed class ContinueMenu
    {
        /// <summary>
        /// Harmony resolves these private menu fields by name once; each call then reads or assigns
        /// the field on the instance passed in.
        /// </summary>
        private static readonly AccessTools.FieldRef<FejdStartup, Button[]> MenuButtons = AccessTools.FieldRefAccess<FejdStartup, Button[]>("m_menuButtons");
        private static readonly AccessTools.FieldRef<FejdStartup, Button> SelectedButton = AccessTools.FieldRefAccess<FejdStartup, Button>("m_menuSelectedButton");
        private static readonly AccessTools.FieldRef<FejdStartup, List<PlayerProfile>> Profiles = AccessTools.FieldRefAccess<FejdStartup, List<PlayerProfile>>("m_profiles");
        private static readonly AccessTools.FieldRef<FejdStartup, int> ProfileIndex = AccessTools.FieldRefAccess<FejdStartup, int>("m_profileIndex");
        private static readonly AccessTools.FieldRef<FejdStartup, ServerJoinData> QueuedServer = AccessTools.FieldRefAccess<FejdStartup, ServerJoinData>("m_queuedJoinServer");
        private static readonly AccessTools.FieldRef<FejdStartup, World> SelectedWorld = AccessTools.FieldRefAccess<FejdStartup, World>("m_world");

        /// <summary>
        /// Holds the encoded ResumeSelection; a value that fails to decode makes TryResolve fail,
        /// so the button stays disabled.
        /// </summary>
        private readonly ConfigEntry<string> lastSession;
        private readonly Action<string> warn;
        private FejdStartup menu;
        private Button start;
        private Button button;
        private Selectable next;
        /// <summary>
        /// Navigation of the start button and of the control below it, captured at Attach so
        /// SetAvailable always works from the originals rather than from its own earlier edits.
        /// </summary>
        private Navigation startNavigation;
        private Navigation nextNavigation;
        private TMP_Text label;

        internal ContinueMenu(ConfigEntry<string> lastSession, Action<string> warn)
        {
            this.lastSession = lastSession;
            this.warn = warn;
        }

        internal void Attach(FejdStartup startup)
        {
            // Attaching again to the same menu while the clone still exists does nothing; Unity's
            // bool conversion turns false once the button is destroyed, so a rebuilt menu gets a
            // fresh clone.
            if (menu == startup && button)
                return;

            // Any earlier clone is removed first, so two Continue buttons never coexist.
            Detach();
            Button[] menuButtons = MenuButtons(startup);
            // The start button is found by its object name; with a null array or no match nothing
            // is attached and menu stays null.
            start = menuButtons == null ? null : Array.Find(menuButtons, candidate => candidate && candidate.name == "Start game");
            if (!start)
                return;

            menu = startup;
            startNavigation = start.navigation;
            // The control below the start button is the neighbour the clone will sit above.
            next = startNavigation.selectOnDown;
            if (next)
                nextNavigation = next.navigation;
            button = UnityEngine.Object.Instantiate(start, start.transform.parent, false);
            button.name = "RememberPassword Continue";
            button.transform.SetSiblingIndex(start.transform.GetSiblingIndex() + 1);
            // Replacing the event drops the listeners copied from the start button, so a click
            // runs only Resume.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Resume);
            // The search includes inactive children, so the caption is found even if the text
            // object is currently hidden.
            label = button.GetComponentInChildren<TMP_Text>(true);
            UpdateLabel();
            // The button starts enabled only if the saved session still resolves.
            Refresh();
        }

        internal void Detach()
        {
            if (menu && button)
            {
                // Removing the clone from the menu array and restoring navigation before
                // destruction leaves the menu with no reference to the dead button.
                SetAvailable(false);
                // Destroy takes effect later in the frame, so the object is hidden at once.
                button.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(button.gameObject);
            }

            menu = null;
            start = null;
            button = null;
            next = null;
            label = null;
        }

        internal void UpdateLabel()
        {
            // Only French gets a translated caption; every other language shows the English text.
            if (label)
                label.text = Localization.instance.GetSelectedLanguage() == "French" ? "CONTINUER" : "CONTINUE";
        }

        internal void Refresh()
        {
            // Only whether resolution succeeds matters here; the resolved values are discarded.
            if (menu && button)
                SetAvailable(TryResolve(out _, out _, out _, out _));
        }

        /// <summary>
        /// A local world wins over server data when both are given; a world with uid 0, an invalid
        /// server, an unknown server type or a blank target leaves the previously saved value
        /// untouched.
        /// </summary>
        internal void Record(PlayerProfile profile, World world, ServerJoinData server)
        {
            if (profile == null || string.IsNullOrEmpty(profile.GetFilename()))
                return;

            string filename = profile.GetFilename();
            long playerId = profile.GetPlayerID();
            ResumeSelection selection = null;
            if (world != null)
            {
                if (world.m_uid == 0)
                    return;
                selection = new ResumeSelection(filename, playerId, ResumeKind.World, world.m_name, world.m_uid, 0, "");
            }
            else if (server.IsValid)
            {
                switch (server.m_type)
                {
                case ServerJoinDataType.SteamUser:
                    ulong serverId = (ulong)server.SteamUser.m_joinUserID;
                    string target = serverId.ToString(CultureInfo.InvariantCulture);
                    selection = new ResumeSelection(filename, playerId, ResumeKind.Steam, target, 0, 0, "");
                    break;
                case ServerJoinDataType.PlayFabUser:
                    // The owner is kept as text so TryResolve can parse it back into a platform
                    // user id.
                    selection = new ResumeSelection(filename, playerId, ResumeKind.Crossplay, server.PlayFabUser.m_remotePlayerId, 0, 0, server.m_owner.ToString() ?? "");
                    break;
                case ServerJoinDataType.Dedicated:
                    // Host and port are stored separately; the port field is 0 for every other
                    // kind.
                    selection = new ResumeSelection(filename, playerId, ResumeKind.Dedicated, server.Dedicated.GetHost(), 0, server.Dedicated.m_port, "");
                    break;
                }
            }

            // selection is still null when no branch built one, and the null-conditional folds
            // that into the same early return.
            if (string.IsNullOrWhiteSpace(selection?.Target))
                return;
            try
            {
                // An IO or access error while saving the config value is reported through warn
                // rather than thrown.
                lastSession.Value = selection.Encode();
                // The selection just saved is known to be usable, so the button is enabled without
                // resolving it again.
                if (menu && button)
                    SetAvailable(true);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                warn("Couldn't save the last character and session for Continue.");
            }
        }

        /// <summary>
        /// Enabling inserts the clone right after the start button and links start down to it and
        /// it up to start; disabling removes it and restores the original links. Example: [A,
        /// Start, B] becomes [A, Start, Continue, B].
        /// </summary>
        private void SetAvailable(bool available)
        {
            button.interactable = available;
            // The clone is removed first so repeated calls never add it twice.
            List<Button> buttons = new List<Button>(MenuButtons(menu));
            buttons.Remove(button);
            if (available)
                buttons.Insert(buttons.IndexOf(start) + 1, button);
            MenuButtons(menu) = buttons.ToArray();
            Navigation fromStart = startNavigation;
            if (available)
                fromStart.selectOnDown = button;
            start.navigation = fromStart;
            // The clone's links start as copies of the start button's original ones, so its down
            // link reaches start's old down target; only its up link is pointed at start.
            Navigation fromButton = startNavigation;
            fromButton.selectOnUp = start;
            button.navigation = fromButton;
            // The lower neighbour is changed only when its up link originally pointed at start, so
            // any other navigation it had is left alone.
            if (next && nextNavigation.selectOnUp == start)
            {
                Navigation fromNext = nextNavigation;
                if (available)
                    fromNext.selectOnUp = button;
                next.navigation = fromNext;
            }
            // A disabled clone must not remain the menu's remembered selection, so selection moves
            // back to the start button.
            if (!available && SelectedButton(menu) == button)
                SelectedButton(menu) = start;
        }

        /// <summary>
        /// Replays the player's clicks: open character selection, select the saved profile with any
        /// server queued, start the character and, for a local world, pick it and start it.
        /// </summary>
        private void Resume()
        {
            // Clicks are ignored unless the main menu list is visible.
            if (!menu || !menu.m_menuList.activeInHierarchy)
                return;
            if (!TryResolve(out List<PlayerProfile> profiles, out int index, out World world, out ServerJoinData server))
            {
                SetAvailable(false);
                return;
            }

            menu.OnStartGame();
            // The resolved profile list, index and queued server are written between the two menu
            // calls, so OnCharacterStart runs with them.
            Profiles(menu) = profiles;
            ProfileIndex(menu) = index;
            QueuedServer(menu) = server;
            menu.OnCharacterStart();
            // For a server session the queued join data is all that is needed, so the world steps
            // are skipped.
            if (world == null)
                return;
            SelectedWorld(menu) = world;
            // Both toggles are cleared without firing their events, so the world starts with both
            // options off.
            menu.m_openServerToggle.SetIsOnWithoutNotify(false);
            menu.m_publicServerToggle.SetIsOnWithoutNotify(false);
            menu.OnWorldStart();
        }

        /// <summary>
        /// Returns false when the saved value doesn't decode, no profile matches its filename and
        /// player id, the saved world is gone, or the server data built is not valid; outs begin as
        /// null, -1, null and None.
        /// </summary>
        private bool TryResolve(out List<PlayerProfile> profiles, out int index, out World world, out ServerJoinData server)
        {
            profiles = null;
            index = -1;
            world = null;
            server = ServerJoinData.None;
            ResumeSelection selection = ResumeSelection.Decode(lastSession.Value);
            if (selection == null)
                return false;

            profiles = SaveSystem.GetAllPlayerProfiles();
            index = profiles.FindIndex(profile => selection.MatchesProfile(profile.GetFilename(), profile.GetPlayerID()));
            if (index < 0)
                return false;

            switch (selection.Kind)
            {
            case ResumeKind.World:
                world = SaveSystem.GetWorldList().Find(candidate => selection.MatchesWorld(candidate.m_name, candidate.m_uid));
                return world != null;
            case ResumeKind.Steam:
                // An id that fails to parse leaves server as None, so the method returns false.
                if (selection.TryGetSteamId(out ulong steamId))
                    server = new ServerJoinData(new ServerJoinDataSteamUser(steamId));
                break;
            case ResumeKind.Crossplay:
                // An unparsable owner falls back to None instead of failing the resume.
                if (!PlatformUserID.TryParse(selection.Owner, out PlatformUserID owner))
                    owner = PlatformUserID.None;
                server = new ServerJoinData(new ServerJoinDataPlayFabUser(selection.Target), owner);
                break;
            case ResumeKind.Dedicated:
                server = new ServerJoinData(new ServerJoinDataDedicated(selection.Target, selection.Port));
                break;
            }
            return server.IsValid;
        }
    }
}
