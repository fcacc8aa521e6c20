// The host: does what BepInEx and Valheim do for the mod and no more. It loads Jotunn and the plug-ins of OdinsBelt.dll,
// starts a world as its server with the local player, runs frames, takes the player's actions and prints what the screen shows.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    using Console = System.Console;

    /// <summary>
    /// Runs the whole mod in one process. The constructor builds the world and spawns the local
    /// player. Run turns each text action into calls on the game's UI, input and network objects,
    /// and ends with Settle so that the printed state includes the action's belt transfers. Show
    /// prints the state that the tests search for text. Dispose destroys every object
    /// Resources.FindObjectsOfTypeAll returns, so the next Host starts from an empty scene.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Seconds of game time per frame. Frames and Settle both step the player loop by this
        /// amount.
        /// </summary>
        const float Frame = .1f;
        /// <summary>
        /// Holds Jotunn's main component and every plug-in component. Dispose destroys it first.
        /// </summary>
        readonly GameObject manager;
        readonly InventoryGui gui;
        /// <summary>
        /// The workbench placed beside the spawn point. Craft compares recipes against its
        /// CraftingStation.
        /// </summary>
        readonly Transform workbench;

        public Host()
        {
            manager = new GameObject("BepInEx_Manager");
            // Jotunn's component is added before any plug-in component is added to the same
            // object.
            manager.AddComponent<Jotunn.Main>();
            // Adds only types that derive from BaseUnityPlugin and carry a BepInPlugin attribute.
            // Any other type in the assembly is skipped.
            foreach (var type in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "OdinsBelt.dll")).GetTypes())
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);
            // ZNet, ZNetScene, ObjectDB and Game share one object, which exists before the GUI,
            // the player and the workbench are created.
            var world = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(Game));
            gui = new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui)).GetComponent<InventoryGui>();
            // The GUI is parented under the game object with worldPositionStays false, so it keeps
            // its local layout.
            gui.transform.SetParent(world.transform, false);
            Game.instance.SpawnPlayer(new Vector3(0, 30, 0));
            // Places a live copy of the workbench prefab two units along x from the player's spawn
            // point.
            workbench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), new Vector3(2, 30, 0), Quaternion.identity).transform;
            // Lets any transfer that the plug-ins start while loading finish before the first
            // action is read.
            Settle();
        }

        static Player Player => Player.m_localPlayer;
        static Inventory Items => Player.GetInventory();
        static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);
        /// <summary>
        /// Reads InventoryGui's private m_dragItem field by reflection. A non-null value means a
        /// click on a grid cell left an item held on the cursor.
        /// </summary>
        object Held() => typeof(InventoryGui).GetField("m_dragItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gui);

        /// <summary>
        /// The .001 margin keeps float rounding of the running sum from adding an extra frame, so
        /// wait 0.3 runs three frames of 0.1.
        /// </summary>
        static void Frames(float seconds) { for (float t = 0; t < seconds - .001f; t += Frame) PlayerLoop.RunFrame(Frame); }
        // Runs frames until the belt has no transfer in flight and a few frames more, at most a few seconds.
        static void Settle()
        {
            // Runs at most 60 frames and stops after 5 frames in a row with nothing pending. For
            // example, a transfer that is pending in frames 0 to 2 ends the loop after frame 7.
            for (int frame = 0, quiet = 0; frame < 60 && quiet < 5; frame++)
            {
                PlayerLoop.RunFrame(Frame);
                // A pending marker in the local player's custom data means that a belt transfer
                // still awaits its reply. Such a frame resets the quiet count and sleeps in real
                // time: 5 ms in the first 10 frames, then 50 ms.
                if (Player && Player.m_customData.ContainsKey("selbedor.odinsbelt.pending")) { quiet = 0; System.Threading.Thread.Sleep(frame < 10 ? 5 : 50); }
                else quiet++;
            }
        }

        /// <summary>
        /// Returns false only for logout, which ends Program's input loop. A blank line is skipped
        /// without settling.
        /// </summary>
        public bool Run(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            try { if (!Act(words)) return false; }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException) { Console.WriteLine($"Cannot read the action '{line}'."); }
            // Settles even after a failed read, because Act may have clicked something before it
            // threw.
            Settle();
            return true;
        }

        bool Act(string[] words)
        {
            switch (words[0])
            {
                case "give":
                    if (Prefab(words[1]) is not { } given) break;
                    // The clone gets the requested stack size, or 1 by default. For example, give
                    // Resin 5 adds five Resin in one AddItem call.
                    var gift = given.m_itemData.Clone(); int count = gift.m_stack = words.Length > 2 ? int.Parse(words[2]) : 1;
                    Console.WriteLine(Items.AddItem(gift) ? $"Got {count} {Name(gift)}." : "The inventory is full.");
                    break;
                case "craft": Craft(words[1]); break;
                case "rclick":
                    // Calls the grid's right-click callback directly, with the item and its grid
                    // position. The tests use this action to put the belt on and take it off.
                    if (Find(words[1]) is { } clicked) gui.m_playerGrid.m_onRightClick(Grid(), clicked, clicked.m_gridPos);
                    break;
                case "open":
                    if (Find("OdinsBelt") is not { } belt) break;
                    // Hovers the belt's inventory cell and then presses E, so the key press is
                    // read while that cell is hovered.
                    Point(Grid().GetElement(belt.m_gridPos.x, belt.m_gridPos.y).gameObject);
                    Input.Press(KeyCode.E);
                    break;
                // Closes the belt window by clicking the button whose label is ×.
                case "close": if (Window() is { } window) Click(window.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == "×")); break;
                case "esc": Input.Press(KeyCode.Escape); break;
                case "hide": gui.Hide(); break;
                case "store":
                    // store ITEM SLOT. The action goes ahead only if the item is in the inventory
                    // and the belt slot exists.
                    if (Find(words[1]) is not { } stored || Cell(words[2]) is not { } slot) break;
                    // Puts down anything already held by clicking its own cell, so the next click
                    // picks up the item to store.
                    if (Held() != null) Click(Cell(Grid(), Held() as ItemDrop.ItemData));
                    Click(Cell(Grid(), stored));
                    // Clicks the belt slot while the item is held.
                    Click(slot.GetComponent<Button>());
                    // If an item is still held, because the slot refused it or swapped another
                    // item out, that item goes to the stored item's old cell.
                    if (Held() != null) Click(Cell(Grid(), stored));
                    break;
                case "take":
                    if (Cell(words[1]) is not { } source) break;
                    Click(source.GetComponent<Button>());
                    // take SLOT X Y picks up from the belt slot and then clicks the inventory cell
                    // at X,Y. A missing element gives null, which Click ignores.
                    Click(Grid().GetElement(int.Parse(words[2]), int.Parse(words[3]))?.m_button);
                    break;
                case "drag":
                    if (Cell(words[1]) is not { } from) break;
                    // drag SLOT inv X Y drops onto an inventory cell. drag SLOT OTHER drops onto
                    // another belt slot.
                    var to = words[2] == "inv" ? Grid().GetElement(int.Parse(words[3]), int.Parse(words[4]))?.gameObject : Cell(words[2]);
                    if (!to) { Console.WriteLine("There is no such place to drag to."); break; }
                    var handler = from.GetComponentInChildren<UIDragHandler>();
                    // Replays the UI's drag events by hand, in order: begin drag on the source,
                    // released-on on the target, then every end-drag handler of the source with a
                    // raycast that points at the target.
                    handler.m_onBeginDrag?.Invoke(handler);
                    var target = to.GetComponentInChildren<UIDragHandler>();
                    target.m_onReleasedOn?.Invoke(target);
                    var pointer = new PointerEventData(EventSystem.current) { pointerCurrentRaycast = new RaycastResult { gameObject = to } };
                    foreach (var end in handler.GetComponents<IEndDragHandler>()) end.OnEndDrag(pointer);
                    break;
                case "toggle":
                    // Clicks the ON/OFF button that stands just before the slot.
                    if (Cell(words[1]) is { } cell) Click(Toggle(cell.transform));
                    break;
                case "hover": if (Cell(words[1]) is { } hovered) Point(hovered); break;
                case "door": Door(words[1]); break;
                case "die": Player.SetHealth(0); break;
                case "respawn": Game.instance.RequestRespawn(); break;
                // Prints the final state after shutdown. Returning false stops Program's loop.
                case "logout": Game.instance.Shutdown(); Show(); return false;
                // Parsed with the invariant culture, so 0.5 reads the same under any locale.
                case "wait": Frames(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "show": Show(); break;
                default: Console.WriteLine($"Unknown action: {words[0]}"); break;
            }
            return true;
        }

        static ItemDrop Prefab(string name)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (!prefab) Console.WriteLine($"Unknown prefab: {name}");
            return prefab ? prefab.GetComponent<ItemDrop>() : null;
        }
        /// <summary>
        /// Searches the inventory only after Prefab has confirmed the name. A misspelled name
        /// therefore prints Unknown prefab rather than There is no.
        /// </summary>
        static ItemDrop.ItemData Find(string prefab)
        {
            if (!Prefab(prefab)) return null;
            var item = Items.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
            if (item == null) Console.WriteLine($"There is no {prefab} in the inventory.");
            return item;
        }
        InventoryGrid Grid()
        {
            // Shows the GUI if it is hidden and then rebuilds the player grid from the inventory,
            // so GetElement finds elements at the items' current positions.
            if (!InventoryGui.IsVisible()) gui.Show(null);
            gui.m_playerGrid.UpdateInventory(Items);
            return gui.m_playerGrid;
        }
        static Button Cell(InventoryGrid grid, ItemDrop.ItemData item) => grid.GetElement(item.m_gridPos.x, item.m_gridPos.y).m_button;
        /// <summary>
        /// Gives null when Jotunn's front canvas or the window under it does not exist.
        /// </summary>
        static GameObject Window() => GUIManager.CustomGUIFront ? GUIManager.CustomGUIFront.transform.Find("UtilityBeltWindow")?.gameObject : null;
        static GameObject Cell(string slot)
        {
            // A slot name such as 11 is looked up as the child BeltCell11, and only while the
            // window is active.
            var cell = Window() is { } window && window.activeSelf ? window.transform.Find("BeltCell" + slot) : null;
            // Both failures return null, each with its own message.
            if (!cell) Console.WriteLine(Window() is { activeSelf: true } ? $"There is no belt slot {slot}." : "The belt window is closed.");
            return cell ? cell.gameObject : null;
        }
        // The ON/OFF button stands just before its utility slot.
        static Button Toggle(Transform cell) => cell.GetSiblingIndex() > 0 && cell.parent.GetChild(cell.GetSiblingIndex() - 1) is { name: "Button" } button ? button.GetComponent<Button>() : null;
        static void Click(Button button)
        {
            if (!button) return;
            // A button that is not interactable prints a message instead of invoking its handlers.
            if (button.interactable) button.onClick.Invoke();
            else Console.WriteLine("That button is not clickable now.");
        }
        /// <summary>
        /// Sends pointer-enter to every handler under the target, as hovering would.
        /// </summary>
        static void Point(GameObject target) { foreach (var enter in target.GetComponentsInChildren<IPointerEnterHandler>()) enter.OnPointerEnter(new PointerEventData(EventSystem.current)); }

        /// <summary>
        /// Crafts without the crafting UI. It checks the recipe, the station, the materials and the
        /// room in the inventory, and only then removes the materials and adds the result.
        /// </summary>
        void Craft(string name)
        {
            var recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == name);
            var station = workbench.GetComponent<CraftingStation>();
            if (!recipe) { Console.WriteLine($"There is no recipe for {name}."); return; }
            // Refuses a recipe that needs another station or a station level above 3. A recipe
            // with no station passes. The belt's recipe needs the workbench at level 3, so it
            // passes.
            if (recipe.m_craftingStation && (recipe.m_craftingStation.m_name != station.m_name || recipe.m_minStationLevel > 3)) { Console.WriteLine("The workbench cannot make that."); return; }
            // Counts each resource by its shared name. For example, holding 4 leather scraps
            // against a need of 10 lists "10 Leather scraps".
            var missing = recipe.m_resources.Where(r => Items.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount).Select(r => $"{r.m_amount} {Name(r.m_resItem.m_itemData)}").ToArray();
            if (missing.Length > 0) { Console.WriteLine("Missing materials: " + string.Join(", ", missing)); return; }
            // Room is checked before anything is removed, so a refused craft leaves the inventory
            // unchanged.
            if (!Items.CanAddItem(recipe.m_item.m_itemData, recipe.m_amount)) { Console.WriteLine("There is no room in the inventory."); return; }
            foreach (var r in recipe.m_resources) Items.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
            var made = recipe.m_item.m_itemData.Clone(); made.m_stack = recipe.m_amount;
            Items.AddItem(made);
            Console.WriteLine($"Crafted {Name(made)}.");
        }

        static void Door(string name)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (!prefab || !prefab.GetComponent<global::Door>()) { Console.WriteLine($"Unknown door: {name}"); return; }
            // Uses a door of that prefab that is already in the world, or places a new one a unit
            // ahead of the player. Interact's result then picks the message.
            var door = Object.FindObjectsByType<global::Door>(FindObjectsSortMode.None).FirstOrDefault(d => Utils.GetPrefabName(d.gameObject) == name)
                ?? Object.Instantiate(prefab, Player.transform.position + Vector3.forward, Quaternion.identity).GetComponent<global::Door>();
            Console.WriteLine(door.Interact(Player, false, false) ? $"The {name} opens." : $"The {name} is locked.");
        }

        /// <summary>
        /// Prints at most two decimals with the invariant culture: 0.8 gives "0.8" and 7 gives "7".
        /// </summary>
        static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        static void Show()
        {
            if (Window() is { activeSelf: true } window)
            {
                Console.WriteLine("Belt window:");
                // In reading order: top to bottom, left to right.
                foreach (var child in Enumerable.Range(0, window.transform.childCount).Select(i => (RectTransform)window.transform.GetChild(i)).OrderBy(c => -c.anchoredPosition.y).ThenBy(c => c.anchoredPosition.x))
                {
                    // Any label with text prints as it is.
                    if (child.GetComponent<Text>() is { } text && text.text != "") Console.WriteLine("  " + text.text);
                    // Only BeltCell children print as slots. The text after the 8-letter prefix is
                    // the slot, so BeltCell11 gives 11.
                    if (!child.name.StartsWith("BeltCell")) continue;
                    var icon = child.GetComponent<InventoryElement>().m_icon;
                    // Prints the icon's sprite name, or empty when the icon is disabled or has no
                    // sprite.
                    var line = $"  slot {child.name[8..]}: {(icon.enabled && icon.sprite ? icon.sprite.name : "empty")}";
                    // The toggle is shown only while its button is active. A button that is not
                    // interactable adds a note, for example "[OFF, not clickable]".
                    if (Toggle(child) is { } toggle && toggle.gameObject.activeSelf) line += $" [{toggle.GetComponentInChildren<Text>().text}{(toggle.interactable ? "" : ", not clickable")}]";
                    Console.WriteLine(line);
                }
            }
            else Console.WriteLine("Belt window: closed");
            if (!Player) { Console.WriteLine("No player."); return; }
            // Orders items by row, then column: y*100+x puts 2,0 before 0,1 as long as a row has
            // fewer than 100 columns.
            Console.WriteLine("Inventory:" + string.Concat(Items.GetAllItems().OrderBy(i => i.m_gridPos.y * 100 + i.m_gridPos.x)
                .Select(i => $"\n  {i.m_gridPos.x},{i.m_gridPos.y}: {Name(i)} x{i.m_stack}{(i.m_equipped ? " (equipped)" : "")}")));
            var effects = Player.GetSEMan().GetStatusEffects();
            Console.WriteLine("Status effects: " + (effects.Count == 0 ? "none" : string.Join(", ", effects.Select(e => e.name))));
            foreach (var character in Object.FindObjectsByType<Player>(FindObjectsSortMode.None))
            {
                // Searches inactive children as well, and lists each distinct child name of
                // UtilityBeltVisual once.
                var model = character.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "UtilityBeltVisual");
                Console.WriteLine($"Belt model on player {character.GetPlayerID()}: " + (model ? string.Join(", ", Enumerable.Range(0, model.childCount).Select(i => model.GetChild(i).name).Distinct()) : "none"));
            }
            foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                var meshes = light.GetComponentsInChildren<Renderer>(true);
                // meshes shown counts the enabled renderers under the light against all of them,
                // for example 1/1 or 0/1.
                Console.WriteLine($"Light '{light.name}': {(light.enabled ? "on" : "off")}, intensity {Number(light.intensity)}, range {Number(light.range)}, meshes shown {meshes.Count(r => r.enabled)}/{meshes.Length}");
            }
            foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                var at = drop.transform.position;
                Console.WriteLine($"In the world: {Name(drop.m_itemData)} x{drop.m_itemData.m_stack} at {Number(at.x)}, {Number(at.y)}, {Number(at.z)}");
            }
        }

        // A second player joins from another machine: a peer with its own id and host name, and its character in the world.
        public (ZNetPeer Peer, Player Character) Join(long uid, string hostName, long playerID)
        {
            // The guest's character spawns at 5,30,5, near the workbench and the local player.
            var character = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(5, 30, 5), Quaternion.identity).GetComponent<Player>();
            character.SetPlayerID(playerID, "Guest");
            // Makes the peer's uid the owner of the character's ZDO, and the peer carries the
            // character's ZDOID. Together they tie the peer to this character.
            character.GetComponent<ZNetView>().GetZDO().SetOwner(uid);
            var peer = new ZNetPeer(uid, new ZSocket2(hostName)) { m_characterID = character.GetZDOID() };
            ZNet.instance.m_peers.Add(peer);
            return (peer, character);
        }
        public void Leave(ZNetPeer peer, Player character)
        {
            // Removes the peer before destroying its character, then runs frames so the departure
            // is handled before the next action.
            ZNet.instance.m_peers.Remove(peer);
            Object.Destroy(character.gameObject);
            Settle();
        }

        public void Dispose()
        {
            // Destroys the manager first, then every remaining object, so a new Host starts
            // without leftovers.
            Object.DestroyImmediate(manager);
            foreach (var obj in Resources.FindObjectsOfTypeAll<Object>()) Object.DestroyImmediate(obj);
        }
    }
}
