/*
 * Runs the portal plug-in inside a console-driven world. The constructor registers plug-in infos
 * with the BepInEx Chainloader and attaches every concrete plug-in class as a component. It then
 * builds the world singletons and picks a first player. Execute splits one typed line into a verb
 * and arguments and hands them to a private helper that calls the game API a player action would
 * use; on success it advances one frame, and Wait advances many. Helpers share the name-keyed
 * portal and player tables, and _travelling carries a started trip from Teleport to Frame, which
 * reports the arrival. Panel commands find widgets by their order under the config panel's root,
 * so FieldNames must follow that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace PortalTweaks.Example
{
    /// <summary>
    /// The host's part, done the way the loader and the game do it: Jotunn and its GUI are there, the
    /// plug-in is created like the chainloader creates it, then a small world starts (network, the two
    /// portal prefabs, item database, tag prompt, game, a local player) and runs frames. Each typed
    /// command plays one thing the game would do, prints what came back, and is followed by a frame.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Seconds per simulated frame; Wait divides by it, so 1 second of waiting is 50 frames.
        /// </summary>
        public const float FrameTime = 0.02f;

        /// <summary>
        /// Order of the input fields under the panel root. SetField picks the nth InputField by
        /// Array.IndexOf here, and PrintPanel labels fields by counting in the same order, hidden
        /// ones included.
        /// </summary>
        private static readonly string[] FieldNames = { "tag", "password", "outpass" };
        /// <summary>
        /// Only portals created through Place are tracked, under the name typed with the place
        /// command; Portal() looks them up here.
        /// </summary>
        private readonly Dictionary<string, TeleportWorld> _portals = new Dictionary<string, TeleportWorld>();
        /// <summary>
        /// Players are created on first use by SwitchPlayer and never removed, so Frame keeps
        /// watching every one of them.
        /// </summary>
        private readonly Dictionary<string, Player> _players = new Dictionary<string, Player>();
        /// <summary>
        /// Players whose trip was started by Teleport and whose arrival hasn't been printed yet;
        /// Frame removes each one once it stops teleporting.
        /// </summary>
        private readonly HashSet<Player> _travelling = new HashSet<Player>();
        /// <summary>
        /// Every GUID this host wrote into Chainloader.PluginInfos, so Dispose removes these and
        /// nothing else.
        /// </summary>
        private readonly List<string> _loadedGuids = new List<string>();
        /// <summary>
        /// Holds the plug-in components; Dispose destroys it before the rest of the world.
        /// </summary>
        private readonly GameObject _loader;

        public Host()
        {
            // Jotunn loads first and makes its front canvas.
            AddPluginInfo(Jotunn.Main.ModGuid, new PluginInfo { Metadata = new BepInPlugin(Jotunn.Main.ModGuid, "Jotunn", "2.0.0") });
            GUIManager.CustomGUIFront = new GameObject("CustomGUIFront");

            // The chainloader: every plug-in class in the plug-in's assembly becomes a component.
            _loader = new GameObject("BepInEx_Manager");
            // Only non-abstract classes assignable to BaseUnityPlugin become components, one each,
            // all on the same loader object.
            foreach (Type type in typeof(PortalTweaksPlugin).Assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var plugin = (BaseUnityPlugin)_loader.AddComponent(type);
                // The info is read from the component after it is added and stored under its own
                // GUID, so lookups in Chainloader.PluginInfos find the plug-in as well as Jotunn.
                AddPluginInfo(plugin.Info.Metadata.GUID, plugin.Info);
            }
            // The Set command reads and writes settings through this component's Config.
            Plugin = _loader.GetComponent<PortalTweaksPlugin>();

            // The world.
            new GameObject("ZNet").AddComponent<ZNet>();
            // The manager isn't stored in a field; Place later reaches ZDO data through
            // ZDOMan.instance.
            new ZDOMan(1L);
            ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            // The wood prefab gets m_allowAllItems false and the stone one true;
            // ModConfig.IsStonePortal tells the kinds apart by that flag, so it decides which wood
            // or stone settings a placed portal uses. The colour is what PrintRunes shows once a
            // target is found.
            scene.m_prefabs.Add(MakePortalPrefab("portal_wood", false, new Color(1f, 0.5f, 0.1f)));
            scene.m_prefabs.Add(MakePortalPrefab("portal_stone", true, new Color(0.3f, 0.6f, 1f)));
            var gameData = new GameObject("ObjectDB (game data)");
            gameData.SetActive(false);
            // The item database is made on an inactive object and then copied into the active one
            // under _GameMain with CopyOtherDB.
            ObjectDB source = gameData.AddComponent<ObjectDB>();
            new GameObject("_GameMain").AddComponent<ObjectDB>().CopyOtherDB(source);
            new GameObject("TextInput").AddComponent<TextInput>();
            new GameObject("Game").AddComponent<Game>();
            // Sets Player.m_localPlayer before the first frame. No local player exists yet, so
            // Player1 keeps its default position rather than copying anyone's.
            SwitchPlayer("Player1");
            // One frame runs before any command is read.
            Frame();
        }

        public PortalTweaksPlugin Plugin { get; }
        public Player LocalPlayer => Player.m_localPlayer;

        /// <summary>
        /// An unknown name throws ArgumentException, which Execute prints as an error instead of
        /// ending the session.
        /// </summary>
        public TeleportWorld Portal(string name) => _portals.TryGetValue(name, out TeleportWorld portal) ? portal : throw new ArgumentException($"No portal named {name}");

        /// <summary>Runs one command and then one frame; false once the command was quit.</summary>
        public bool Execute(string line)
        {
            // RemoveEmptyEntries lets runs of spaces separate words, so "place  a   wood 0 0"
            // still gives five words. A blank line returns before any frame runs.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            // The words after the verb are rejoined with single spaces, so "tag my   tag" sets "my
            // tag". Tag, password and prompt text can contain spaces but can't keep repeated ones.
            string rest = string.Join(" ", words.Skip(1));
            try
            {
                // Only the verb is lower-cased; names, kinds and values keep their case.
                switch (words[0].ToLowerInvariant())
                {
                    case "quit": return false;
                    case "place": Place(Arg(words, 1), Arg(words, 2), Number(Arg(words, 3)), Number(Arg(words, 4))); break;
                    case "item": AddItem(Arg(words, 1), Number(Arg(words, 2)), words.Skip(3)); break;
                    case "clear": LocalPlayer.GetInventory().RemoveAll(); Console.WriteLine("Inventory emptied."); break;
                    case "player": SwitchPlayer(Arg(words, 1)); break;
                    case "goto": LocalPlayer.transform.position = new Vector3(Number(Arg(words, 1)), 0f, Number(Arg(words, 2))); PrintPosition(LocalPlayer); break;
                    case "interact": Interact(Portal(Arg(words, 1))); break;
                    case "panel": PrintPanel(); break;
                    case "tag": case "password": case "outpass": SetField(words[0].ToLowerInvariant(), rest); break;
                    // The number is parsed as a float and truncated toward zero, so "choose 1.7"
                    // picks option 1.
                    case "choose": Choose((int)Number(Arg(words, 1))); break;
                    // Save and cancel are the first and second Button under the panel root,
                    // counted by child order.
                    case "save": Click(0); break;
                    case "cancel": Click(1); break;
                    case "escape": Input.PressKey(KeyCode.Escape); Console.WriteLine("Escape pressed."); break;
                    case "text": AnswerPrompt(rest); break;
                    case "connect": Connect(); break;
                    case "hover": Console.WriteLine(Plain(Portal(Arg(words, 1)).GetHoverText())); break;
                    case "teleport": Teleport(Portal(Arg(words, 1))); break;
                    case "wait": Wait(Number(Arg(words, 1))); break;
                    case "status": PrintStatus(); break;
                    case "runes": PrintRunes(Arg(words, 1)); break;
                    case "set": Set(words.Skip(1).ToArray()); break;
                    case "sync": SynchronizationManager.ReceiveServerConfiguration(false); Console.WriteLine("The server sent its configuration."); break;
                    // An unknown verb returns without running a frame, just like an error.
                    default: Console.WriteLine($"Error: unknown command '{words[0]}'"); return true;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                Console.WriteLine($"Error: {e.Message}");
                return true;
            }
            // Every successful command, wait included, ends with one more frame.
            Frame();
            return true;
        }

        public void Frame()
        {
            EngineLoop.RunFrame(FrameTime);
            foreach (Player player in _players.Values)
            {
                // Remove is only reached while the player is not teleporting, and it returns true
                // only for players in _travelling. Each trip is announced once, and trips not
                // started by Teleport are never announced.
                if (!player.IsTeleporting() && _travelling.Remove(player))
                {
                    Console.Write($"{player.GetPlayerName()} arrived: ");
                    PrintPosition(player);
                }
            }
        }

        public void Wait(float seconds)
        {
            // Seconds are rounded to whole frames: 1 second is 50 frames. Anything shorter than
            // half a frame runs no frames, and a negative value gives a negative count, so the
            // loop doesn't run.
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int i = 0; i < frames; i++)
            {
                Frame();
            }
            Console.WriteLine($"Waited {seconds.ToString(CultureInfo.InvariantCulture)}s.");
        }

        /// <summary>Unloads the plug-in (its OnDestroy takes its patches off), then the world.</summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(_loader);
            // After the loader goes, every GameObject carrying a Behaviour is destroyed: world
            // singletons, players and placed portals.
            foreach (Behaviour behaviour in UnityEngine.Object.FindObjectsOfType<Behaviour>())
            {
                UnityEngine.Object.Destroy(behaviour.gameObject);
            }
            // Only the GUIDs this host added are removed, so other entries in
            // Chainloader.PluginInfos stay.
            _loadedGuids.ForEach(guid => Chainloader.PluginInfos.Remove(guid));
            GUIManager.CustomGUIFront = null;
            // Clearing the static means a later Host starts with no local player, so its first
            // SwitchPlayer doesn't copy a stale position.
            Player.m_localPlayer = null;
        }

        private void AddPluginInfo(string guid, PluginInfo info)
        {
            // The indexer overwrites any entry already under this GUID; a GUID recorded twice is
            // removed once, and the second Remove finds nothing.
            Chainloader.PluginInfos[guid] = info;
            _loadedGuids.Add(guid);
        }

        private static GameObject MakePortalPrefab(string name, bool allowAllItems, Color targetFoundColor)
        {
            var prefab = new GameObject(name);
            // The template is inactive before its components are added; placed copies are the ones
            // that run.
            prefab.SetActive(false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>().m_icon = new Sprite { name = name + "_icon" };
            TeleportWorld portal = prefab.AddComponent<TeleportWorld>();
            portal.m_allowAllItems = allowAllItems;
            // Unconnected portals glow this dark grey; PrintRunes reads the colour the portal's
            // material ends up with.
            portal.m_colorUnconnected = new Color(0.1f, 0.1f, 0.1f);
            portal.m_colorTargetfound = targetFoundColor;
            return prefab;
        }

        private void SwitchPlayer(string name)
        {
            if (!_players.TryGetValue(name, out Player player))
            {
                player = new GameObject(name).AddComponent<Player>();
                player.SetPlayerName(name);
                // A new player appears where the current local player stands, so a party starts
                // together. Switching back to an existing player keeps that player's own position.
                if (Player.m_localPlayer != null)
                {
                    player.transform.position = Player.m_localPlayer.transform.position;
                }
                _players[name] = player;
            }
            Player.m_localPlayer = player;
            Console.WriteLine($"Playing as {name}.");
        }

        private void Place(string name, string kind, float x, float z)
        {
            // Names are checked before any placement, so a duplicate name changes nothing in the
            // world.
            if (_portals.ContainsKey(name))
            {
                throw new ArgumentException($"a portal named {name} already exists");
            }
            // The kind is matched case-sensitively against "wood" and "stone"; no other spelling
            // is turned into a prefab name.
            GameObject prefab = ZNetScene.instance.GetPrefab(kind == "wood" ? "portal_wood" : kind == "stone" ? "portal_stone" : "");
            if (prefab == null)
            {
                throw new ArgumentException($"unknown portal kind '{kind}' (wood or stone)");
            }
            Piece piece = prefab.GetComponent<Piece>();
            LocalPlayer.SetPlacement(piece, new Vector3(x, 0f, z));
            LocalPlayer.UpdatePlacementGhost(false);
            Console.WriteLine($"Ghost at {x} {z}: {LocalPlayer.GetPlacementStatus().ToString().ToLowerInvariant()}.");
            List<ZDO> portals = ZDOMan.instance.GetPortalList();
            int before = portals.Count;
            // A placement counts only if TryPlacePiece returns true and the portal list reports
            // more entries than before. A blocked ghost or an unchanged count prints the failure
            // and records no name.
            if (!LocalPlayer.TryPlacePiece(piece) || portals.Count == before)
            {
                Console.WriteLine($"{name} was not placed.");
                return;
            }
            // The new portal is taken to be the last entry of the portal list; its ZDO is turned
            // back into the live instance to get the TeleportWorld.
            _portals[name] = ZNetScene.instance.FindInstance(portals[portals.Count - 1]).GetComponent<TeleportWorld>();
            Console.WriteLine($"Placed {kind} portal {name} at {x} {z}.");
        }

        private void AddItem(string name, float weight, IEnumerable<string> flags)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_weight = weight;
            // Flags apply in the order typed, and later type flags overwrite earlier ones:
            // "equipable food" ends as a Consumable that still uses durability 100/100. An unknown
            // flag throws before the item reaches the inventory.
            foreach (string flag in flags)
            {
                switch (flag)
                {
                    case "equipable":
                        item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                        item.m_shared.m_useDurability = true;
                        item.m_shared.m_maxDurability = 100f;
                        item.m_durability = 100f;
                        break;
                    case "equipped": item.m_equipped = true; break;
                    case "food": item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable; item.m_shared.m_food = 20f; break;
                    case "ammo": item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo; break;
                    // Non-teleportable items are the ones the ore cost settings in ModConfig
                    // describe.
                    case "noteleport": item.m_shared.m_teleportable = false; break;
                    default: throw new ArgumentException($"unknown item flag '{flag}'");
                }
            }
            LocalPlayer.GetInventory().AddItem(item);
            Console.WriteLine($"Added {name}; carrying {LocalPlayer.GetInventory().GetTotalWeight():F0}.");
        }

        private void Interact(TeleportWorld portal)
        {
            portal.Interact(LocalPlayer);
            // Reports whichever UI the interaction left open, checking the plug-in's panel before
            // the game's tag prompt; if neither opened, nothing is printed.
            if (PanelRoot()?.activeSelf == true)
            {
                Console.WriteLine("The portal configuration panel opened.");
            }
            else if (TextInput.instance.IsVisible())
            {
                Console.WriteLine($"The tag prompt opened (tag \"{portal.GetText()}\").");
            }
        }

        private void AnswerPrompt(string text)
        {
            if (!TextInput.instance.IsVisible())
            {
                throw new ArgumentException("no tag prompt is open");
            }
            // OnEnter submits the text as if Enter were pressed in the prompt.
            TextInput.instance.OnEnter(text);
            Console.WriteLine($"Tag set to \"{text}\".");
        }

        private void Connect()
        {
            Game.instance.ConnectPortals();
            foreach (var pair in _portals)
            {
                // Reads the portal connection stored on each tracked portal's ZDO after the game's
                // linking pass.
                ZDOID target = pair.Value.GetComponent<ZNetView>().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                // The target is found by comparing ZDO uids. With no match, FirstOrDefault yields
                // a default pair whose Key is null, which prints as "(none)".
                string targetName = _portals.FirstOrDefault(p => p.Value.GetComponent<ZNetView>().GetZDO().m_uid == target).Key;
                Console.WriteLine($"{pair.Key} -> {targetName ?? "(none)"}");
            }
        }

        private void Teleport(TeleportWorld portal)
        {
            bool wasTeleporting = LocalPlayer.IsTeleporting();
            portal.Teleport(LocalPlayer);
            // A trip counts only if the player wasn't teleporting before the call and is
            // afterwards, so calling during a trip prints "No trip." and doesn't add the player
            // again.
            bool started = !wasTeleporting && LocalPlayer.IsTeleporting();
            if (started)
            {
                _travelling.Add(LocalPlayer);
            }
            Console.WriteLine(started ? "The trip started." : "No trip.");
        }

        private void PrintPosition(Player player)
        {
            Vector3 pos = player.transform.position;
            Console.WriteLine($"{player.GetPlayerName()} is at {pos.x:F0} {pos.z:F0}.");
        }

        private void PrintStatus()
        {
            Player player = LocalPlayer;
            PrintPosition(player);
            Console.WriteLine($"Weight: {player.GetInventory().GetTotalWeight():F0} / {player.GetMaxCarryWeight():F0}");
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                string durability = item.m_shared.m_useDurability ? $", durability {item.m_durability:F0}/{item.GetMaxDurability():F0}" : "";
                Console.WriteLine($"Item {item.m_shared.m_name}: {item.GetWeight():F0}{durability}");
            }
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            {
                Console.WriteLine($"Effect {effect.m_name}: {effect.GetRemaningTime():F0}s left, icon \"{effect.GetIconText()}\"");
                Console.WriteLine(Plain(effect.GetTooltipString()));
                if (effect is SE_Stats stats)
                {
                    // The speed format prints a sign on non-zero values and a bare 0 otherwise:
                    // -0.2 prints "-0.20".
                    Console.WriteLine($"Carry {stats.m_addMaxCarryWeight:F0}, speed {stats.m_speedModifier:+0.00;-0.00;0}, regen health x{stats.m_healthRegenMultiplier:F2} stamina x{stats.m_staminaRegenMultiplier:F2} eitr x{stats.m_eitrRegenMultiplier:F2}");
                }
            }
        }

        private void PrintRunes(string name)
        {
            TeleportWorld portal = Portal(name);
            // The rune colour is the emission colour on the portal model's material, and the
            // target effect is reported by whether its object is active.
            Color color = portal.m_model.material.GetColor("_EmissionColor");
            Console.WriteLine($"Runes of {name}: {color}; target effect {(portal.m_target_found.activeSelf ? "shown" : "hidden")}.");
        }

        private void Set(string[] args)
        {
            if (args.Length < 3)
            {
                throw new ArgumentException("usage: set SECTION KEY VALUE");
            }
            // Everything except the last two words is the section, so section names with spaces
            // work: "set 4 - Weight MaxWeightWood 250" gives section "4 - Weight", key
            // "MaxWeightWood" and value "250".
            string section = string.Join(" ", args.Take(args.Length - 2));
            BepInEx.Configuration.ConfigEntryBase entry = Plugin.Config[section, args[args.Length - 2]]
                ?? throw new ArgumentException($"no setting [{section}] {args[args.Length - 2]}");
            try
            {
                entry.SetSerializedValue(args[args.Length - 1]);
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new FormatException($"'{args[args.Length - 1]}' is not a {entry.SettingType.Name}");
            }
            Console.WriteLine($"[{section}] {entry.Key} = {entry.GetSerializedValue()}");
        }

        /// <summary>
        /// The panel's first child is the root of its widgets. The result is null when there is no
        /// panel instance or it has no children, because a null childCount compares as false.
        /// </summary>
        private static GameObject PanelRoot() => UI.PortalConfigPanel.Instance?.transform.childCount > 0 ? UI.PortalConfigPanel.Instance.transform.GetChild(0).gameObject : null;

        private static List<T> Widgets<T>() where T : Component
        {
            var widgets = new List<T>();
            GameObject root = PanelRoot();
            // Only direct children of the root are scanned, in sibling order, inactive ones
            // included, so an index means the nth widget of that type whether shown or not.
            for (int i = 0; root != null && i < root.transform.childCount; i++)
            {
                T widget = root.transform.GetChild(i).GetComponent<T>();
                if (widget != null)
                {
                    widgets.Add(widget);
                }
            }
            return widgets;
        }

        private static T OpenWidget<T>(int index, string what) where T : Component
        {
            if (PanelRoot()?.activeSelf != true)
            {
                throw new ArgumentException("the panel is closed");
            }
            List<T> widgets = Widgets<T>();
            // A widget that exists but is hidden is rejected the same way as a missing one, so
            // commands act only on what the panel currently shows.
            if (index >= widgets.Count || !widgets[index].gameObject.activeSelf)
            {
                throw new ArgumentException($"the panel shows no {what}");
            }
            return widgets[index];
        }

        private static void SetField(string name, string text)
        {
            // Array.IndexOf maps tag, password and outpass to InputField 0, 1 and 2; setting text
            // stands in for typing into the field.
            OpenWidget<InputField>(Array.IndexOf(FieldNames, name), name + " field").text = text;
            Console.WriteLine($"{name} = \"{text}\"");
        }

        private static void Choose(int option)
        {
            Dropdown dropdown = OpenWidget<Dropdown>(0, "destination list");
            if (option < 0 || option >= dropdown.options.Count)
            {
                throw new ArgumentException($"no option {option}");
            }
            // Setting value as a player would raises the dropdown's onValueChanged whenever the
            // choice differs from the current one.
            dropdown.value = option;
            Console.WriteLine($"Chose {Plain(dropdown.options[option].text)}.");
        }

        private static void Click(int index)
        {
            Button button = OpenWidget<Button>(index, "button");
            // The label is read before the interactable check so both messages name the button.
            string label = button.GetComponentInChildren<Text>().text;
            if (!button.interactable)
            {
                Console.WriteLine($"{label} is disabled.");
                return;
            }
            Console.WriteLine($"Clicked {label}.");
            button.onClick.Invoke();
        }

        private static void PrintPanel()
        {
            GameObject root = PanelRoot();
            if (root?.activeSelf != true)
            {
                Console.WriteLine("The panel is closed.");
                return;
            }
            Vector2 size = root.GetComponent<RectTransform>().sizeDelta;
            Console.WriteLine($"Panel {size.x:F0} x {size.y:F0}:");
            int field = 0;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                GameObject widget = root.transform.GetChild(i).gameObject;
                float x = widget.GetComponent<RectTransform>().anchoredPosition.x;
                // The field counter advances for every InputField, hidden or shown, so names stay
                // aligned with FieldNames; hidden fields are counted but not printed.
                if (widget.GetComponent<InputField>() is InputField input)
                {
                    string name = FieldNames[field++];
                    if (widget.activeSelf)
                    {
                        // An empty field shows its placeholder in parentheses after the empty
                        // quotes.
                        Console.WriteLine($"  [{name} at x {x:F0}] \"{input.text}\"{(input.text.Length == 0 ? $" ({input.placeholder.text})" : "")}");
                    }
                }
                else if (!widget.activeSelf)
                {
                    continue;
                }
                else if (widget.GetComponent<Dropdown>() is Dropdown dropdown)
                {
                    for (int option = 0; option < dropdown.options.Count; option++)
                    {
                        Console.WriteLine($"  {(option == dropdown.value ? ">" : " ")} {option}: {Plain(dropdown.options[option].text)}");
                    }
                }
                else if (widget.GetComponent<Button>() is Button button)
                {
                    Console.WriteLine($"  <{button.GetComponentInChildren<Text>().text}> {(button.interactable ? "enabled" : "disabled")}");
                }
                else if (widget.GetComponent<Text>() is Text text && text.text.Length > 0)
                {
                    Console.WriteLine($"  {Plain(text.text)}");
                }
            }
        }

        /// <summary>
        /// Removes every angle-bracket tag: "&lt;color=red&gt;Hi&lt;/color&gt;" becomes "Hi".
        /// </summary>
        private static string Plain(string richText) => Regex.Replace(richText, "<[^>]+>", "");

        private static string Arg(string[] words, int index) => index < words.Length ? words[index] : throw new ArgumentException($"'{words[0]}' needs more arguments");

        /// <summary>
        /// Parsing uses the invariant culture with NumberStyles.Float, so "1.5" and "-2e3" are
        /// accepted but "1,5" is rejected.
        /// </summary>
        private static float Number(string text) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : throw new FormatException($"bad number '{text}'");
    }
}
