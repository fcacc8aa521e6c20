/*
 * Builds and runs the belt window, a wood panel beside the inventory with utility cells, ON/OFF
 * toggles and keyring cells, all cloned from the vanilla inventory cell. The panel is created
 * lazily by Show and reused until Clear destroys it. Refresh redraws every cell from BeltNetwork's
 * selected belt state. Clicks, drags and right-clicks never change that state directly: they call
 * BeltNetwork.Store or Request and wait for the next refresh. Harmony patches tie opening and
 * closing to inventory events and steal the E/Use press over a hovered belt.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UtilityBelt;

public static class BeltUI
{
    static GameObject panel;
    static Text hint;
    static Text status;
    static Text beltStatus;
    static float nextRefresh;
    /// <summary>
    /// One entry per cell, in build order, so Refresh can redraw icons and lock buttons without
    /// looking cells up again.
    /// </summary>
    static readonly List<(int Slot, Button Button, Image Icon)> Buttons = new();
    /// <summary>
    /// ON/OFF buttons keyed by utility slot; keyring slots have none.
    /// </summary>
    static readonly Dictionary<int, Button> Activation = new();

    public static bool Open => panel && panel.activeSelf;

    public static void Update()
    {
        var player = Player.m_localPlayer;
        // Closing here hides the window whenever there is no usable local player, even if the
        // inventory stays up.
        if (!player || player.IsDead() || player.IsTeleporting()) { Close(); return; }
        // Keys typed into chat, the console or a text prompt must not open or close the window; an
        // already open window still reacts while a text prompt shows.
        if ((Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || (!Open && TextInput.IsVisible())) return;
        if (Input.GetKeyDown(KeyCode.E) && InventoryGui.IsVisible()) TryOpenHoveredBelt();
        if (Open && Input.GetKeyDown(KeyCode.Escape)) Close();
        // Unscaled time keeps the 0.3 second redraw going even when the game's time scale is zero.
        if (Open && Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + .3f; Refresh(); }
    }

    public static void Show(ItemDrop.ItemData? item = null)
    {
        if (!GUIManager.CustomGUIFront || !Player.m_localPlayer) return;
        // With no item the current selection is reused; a given item must be accepted by Select,
        // otherwise nothing opens.
        if (item != null && !BeltNetwork.Select(item)) return;
        if (!panel) Build();
        panel.SetActive(true);
        BeltNetwork.SynchronizeSelected();
        PositionWindow();
        // The animator's "visible" flag is read through reflection, and the inventory is opened if
        // it is hidden, so the belt window never floats alone.
        if (InventoryGui.instance)
        {
            var animator = (Animator)AccessTools.Field(typeof(InventoryGui), "m_animator").GetValue(InventoryGui.instance);
            if (!animator.GetBool("visible")) InventoryGui.instance.Show(null, 0);
        }
        Refresh();
    }

    public static void Close()
    {
        // Any belt drag in progress is dropped before hiding, so no drag outlives the window.
        BeltDragAndDrop.Cancel(true);
        if (panel) panel.SetActive(false);
    }

    public static void Clear()
    {
        Close();
        // After this, panel is null and the next Show builds every cell again.
        if (panel) UnityEngine.Object.Destroy(panel);
        panel = null; Buttons.Clear(); Activation.Clear();
    }

    static Text Text(string value, float x, float y, float width, float height, int size = 18)
    {
        var text = GUIManager.Instance.CreateText(value, panel.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, y), GUIManager.Instance.AveriaSerifBold, size, new Color(1f, .84f, .51f), true, Color.black, width, height, false).GetComponent<Text>();
        // Labels ignore raycasts so they never block hover or drops on the cells beneath them.
        text.alignment = TextAnchor.MiddleCenter; text.raycastTarget = false; return text;
    }

    static Button Button(string label, float x, float y, float width, float height, Action click)
    {
        var button = GUIManager.Instance.CreateButton(label, panel.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, y), width, height).GetComponent<Button>();
        button.onClick.AddListener(() => click());
        return button;
    }

    /// <summary>
    /// Lays out a 420×520 panel centred 260 px right of the screen centre. Utility cells sit in
    /// rows of five, 74 px apart: x = (column − 2) × 74 spans −148 to 148, and rows step down 87 px
    /// from y = 105, so slot 7 lands at (−74, 18) with its toggle 41 px above. Keyring rows start
    /// at y = −80 and step 70 px.
    /// </summary>
    static void Build()
    {
        Buttons.Clear();
        panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(260f, -15f), 420, 520, false);
        panel.name = "UtilityBeltWindow";
        Text("ODIN’S BELT", 0, 210f, 340, 32, 24);
        Button("×", 180f, 210f, 28f, 28f, Close);
        beltStatus = Text("", 0, 185f, 360, 18, 14);
        var utility = Text("UTILITY", 0, 166f, 360, 18, 18);
        Activation.Clear();
        for (int i = 1; i <= BeltInventory.UtilityCount; i++)
        {
            int slot = i, column = (i - 1) % 5, row = (i - 1) / 5;
            float x = (column - 2) * 74, y = 105 - row * 87;
            // The lambda captures the per-iteration copy slot, not i, so each toggle sends its own
            // slot number with request code 6.
            Activation[slot] = Button("ON", x, y + 41f, 62f, 18f, () => BeltNetwork.Request(6, slot));
            Slot(slot, x, y, 64);
        }
        var keys = Text("KEYRING", 0, -30f, 360, 22, 18);
        for (int i = 0; i < BeltInventory.KeyCount; i++) Slot(BeltInventory.KeyStart + i, (i % 5 - 2) * 74, -80 - i / 5 * 70, 64);
        hint = Text("Drag items in or out. Hover an item for details.", 0, -207f, 370, 48, 13);
        hint.horizontalOverflow = HorizontalWrapMode.Wrap; hint.verticalOverflow = VerticalWrapMode.Truncate;
        status = Text("", 0, -237f, 370, 18, 12);
        // The section labels are moved to the end of the sibling list so they draw over the cells
        // created after them.
        utility.transform.SetAsLastSibling(); keys.transform.SetAsLastSibling();
        // Stays hidden until Show activates it.
        panel.SetActive(false);
    }

    /// <summary>
    /// Clones the vanilla inventory cell so belt cells look and drag like inventory cells, then
    /// strips its contents and rewires it to this class.
    /// </summary>
    static void Slot(int slot, float x, float y, float width)
    {
        var source = InventoryGui.instance.m_playerGrid.m_elementPrefab;
        var cell = UnityEngine.Object.Instantiate(source, panel.transform, false); cell.name = "BeltCell" + slot;
        var rect = cell.GetComponent<RectTransform>(); rect.anchorMin = rect.anchorMax = new(.5f, .5f); rect.pivot = new(.5f, .5f);
        rect.anchoredPosition = new(x, y); rect.sizeDelta = new(width, width);
        // Gives the cell a grid position of five columns, e.g. slot 7 gets (1, 1).
        var element = cell.GetComponent<InventoryElement>(); element.Initialize((slot - 1) % 5, (slot - 1) / 5);
        // Removes the vanilla click handler so a click only reaches ClickSlot.
        var button = element.m_button; button.onClick.RemoveAllListeners(); button.onClick.AddListener(() => ClickSlot(slot));
        var icon = element.m_icon; icon.sprite = null; icon.enabled = false; icon.raycastTarget = false;
        foreach (var text in cell.GetComponentsInChildren<TMP_Text>(true)) text.text = "";
        // Hides every vanilla overlay so only the belt icon shows.
        foreach (var extra in new[] { element.m_equiped, element.m_queued, element.m_noteleport, element.m_food, element.m_dropFocus })
            if (extra) extra.gameObject.SetActive(false);
        if (element.m_selected) element.m_selected.SetActive(false);
        if (element.m_durability) element.m_durability.gameObject.SetActive(false);
        if (element.m_tooltip) element.m_tooltip.enabled = false;
        var drag = cell.GetComponentInChildren<UIDragHandler>();
        // The hover component must sit on the drag handler's object to receive its pointer and
        // end-drag events.
        drag.gameObject.AddComponent<BeltSlotHover>().Slot = slot;
        drag.m_onBeginDrag += _ => BeginSlotDrag(slot);
        drag.m_onReleasedOn += _ => DropOnSlot(slot);
        Buttons.Add((slot, button, icon));
    }

    /// <summary>
    /// Returns the slot unchanged, so display and belt slot numbers are the same.
    /// </summary>
    static int Actual(int slot) => slot;

    public static void Refresh()
    {
        if (!panel || !Player.m_localPlayer) return;
        PositionWindow();
        // The state is null until the belt has synchronized, which leaves every cell empty and
        // disabled.
        var state = BeltNetwork.Selected(Player.m_localPlayer);
        if (beltStatus) beltStatus.text = state?.Equipped == true ? "Equipped" : "Right-click the belt in inventory to equip it.";
        foreach (var cell in Buttons)
        {
            var item = state?.Get(Actual(cell.Slot));
            cell.Icon.sprite = item?.GetIcon();
            cell.Icon.enabled = item != null;
            // The cell a belt drag started from is greyed so the held item reads as lifted.
            cell.Icon.color = BeltDragAndDrop.Holding && BeltDragAndDrop.Origin == Actual(cell.Slot) ? Color.gray : Color.white;
            cell.Button.interactable = state != null && BeltNetwork.Ready && !BeltNetwork.Busy;
        }
        foreach (var pair in Activation)
        {
            var item = state?.Get(pair.Key);
            // A toggle shows ON only when the slot holds an item that Plugin.ItemEnabled accepts
            // and the state marks the slot active.
            bool enabled = item != null && Plugin.ItemEnabled(item);
            // Empty slots hide their toggle altogether.
            pair.Value.gameObject.SetActive(item != null);
            pair.Value.GetComponentInChildren<Text>(true).text = enabled && state!.IsActive(pair.Key) ? "ON" : "OFF";
            pair.Value.GetComponentInChildren<Text>(true).color = (state?.IsActive(pair.Key) ?? false) && enabled ? new Color(1f, .82f, .32f) : new Color(.65f, .65f, .65f);
            pair.Value.interactable = enabled && state != null && state.Get(pair.Key) != null && BeltNetwork.Ready && !BeltNetwork.Busy;
        }
        // The synchronizing message takes priority, then the count of keys waiting for space, then
        // the network's last message.
        if (status) status.text = state == null || !BeltNetwork.Ready ? "Synchronizing belt with server..." : state.OverflowCount > 0 ? state.OverflowCount + " saved keys waiting for an empty key slot" : BeltNetwork.LastMessage;
    }

    /// <summary>
    /// Scales the panel to fit the parent with a 12 px margin, never below 0.4 or above 1, then
    /// clamps the (260, −15) offset so the panel stays on screen. With an 800×500 parent, the scale
    /// is 476/520 ≈ 0.915, so maxX ≈ (800 − 384)/2 − 12 ≈ 196 and x clamps from 260 to 196, while
    /// maxY is 0 and y becomes 0.
    /// </summary>
    static void PositionWindow()
    {
        if (!panel || panel.transform.parent is not RectTransform parent) return;
        var area = parent.rect; if (area.width <= 0 || area.height <= 0) return;
        const float width = 420f, height = 520f, margin = 12f;
        float scale = Mathf.Min(1f, (area.width - margin * 2f) / width, (area.height - margin * 2f) / height);
        scale = Mathf.Max(.4f, scale);
        panel.transform.localScale = Vector3.one * scale;
        float maxX = Mathf.Max(0f, (area.width - width * scale) / 2f - margin);
        float maxY = Mathf.Max(0f, (area.height - height * scale) / 2f - margin);
        panel.GetComponent<RectTransform>().anchoredPosition = new(Mathf.Clamp(260f, -maxX, maxX), Mathf.Clamp(-15f, -maxY, maxY));
    }

    public static void Hover(int slot)
    {
        var player = Player.m_localPlayer; if (!player || !hint) return; slot = Actual(slot);
        var item = BeltNetwork.Selected(player)?.Get(slot);
        // Slots from KeyStart up are keyring slots; the hint shows in the panel's bottom text
        // line.
        string label = slot >= BeltInventory.KeyStart ? "Keys work automatically while equipped." : "Drag items here. Use ON/OFF to activate.";
        hint.text = item == null ? "Empty slot — " + label : Localization.instance.Localize(item.m_shared.m_name) + " — " + label;
    }

    static void ClickSlot(int displaySlot) => ClickActualSlot(Actual(displaySlot));

    public static void BeginSlotDrag(int displaySlot) => BeltDragAndDrop.Begin(Actual(displaySlot));
    public static void EndSlotDrag(PointerEventData pointer) => BeltDragAndDrop.End(pointer);
    /// <summary>
    /// While a belt drag is held, dropping on another slot sends request code 7 with the origin and
    /// the destination as text, and dropping on the origin cancels the drag. Otherwise a drop
    /// counts as a click only while the vanilla inventory is dragging an item.
    /// </summary>
    public static void DropOnSlot(int displaySlot)
    {
        if (BeltDragAndDrop.Holding)
        {
            if (BeltDragAndDrop.Origin == Actual(displaySlot)) { BeltDragAndDrop.Cancel(true); return; }
            BeltNetwork.Request(7, BeltDragAndDrop.Origin, Actual(displaySlot).ToString());
            BeltDragAndDrop.Cancel(true);
            return;
        }
        var gui = InventoryGui.instance;
        if (gui && AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(gui) != null) ClickSlot(displaySlot);
    }

    static void ClickActualSlot(int slot)
    {
        var player = Player.m_localPlayer; if (!player) return;
        var state = BeltNetwork.Selected(player); if (state == null) return;
        // A click during a belt drag acts as the drop onto this slot.
        if (BeltDragAndDrop.Holding) { DropOnSlot(slot); return; }
        var gui = InventoryGui.instance;
        var dragged = gui ? AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(gui) as ItemDrop.ItemData : null;
        if (dragged != null)
        {
            // Only items from the player's own inventory can be stored, not items dragged from a
            // container.
            if (!player.GetInventory().ContainsItem(dragged)) { BeltNetwork.LastMessage = "Move the item into your own inventory first."; return; }
            if (BeltNetwork.Store(dragged, slot))
            {
                // Clears the vanilla drag through reflection so the stored item no longer follows
                // the cursor.
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem")?.Invoke(gui, new object?[] { null, null, 1 });
                return;
            }
            BeltNetwork.LastMessage = "That item cannot go in this slot.";
            return;
        }
        // Clicking a filled slot with nothing in hand picks that item up for a belt drag.
        if (state.Get(slot) != null) BeltDragAndDrop.Begin(slot);
    }

    static void AddKey()
    {
        var player = Player.m_localPlayer;
        var state = player ? BeltNetwork.Selected(player) : null;
        if (state == null) return;
        // FirstOrDefault gives 0 when every key slot is full; the KeyStart comparison below reads
        // that as no free slot, which relies on key slots numbered above 0.
        int empty = Enumerable.Range(BeltInventory.KeyStart, BeltInventory.KeyCount).FirstOrDefault(s => state.Get(s) == null);
        if (empty >= BeltInventory.KeyStart) ClickActualSlot(empty);
        else BeltNetwork.LastMessage = "The keyring is full.";
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    static class CloseOnUnequip
    {
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Closes only when the local player's belt itself was unequipped and is no longer
            // flagged equipped.
            if (ReferenceEquals(__instance, Player.m_localPlayer) && item != null &&
                BeltInventory.Prefab(item) == Items.Belt && !item.m_equipped) Close();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    static class RightClick
    {
        /// <summary>
        /// Returning false skips vanilla's right-click. The belt itself, items outside the player's
        /// inventory, and every item while the window is closed go to vanilla. Utility items and
        /// keys are taken even when no slot is free, so right-click then does nothing.
        /// </summary>
        static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            if (!player || item == null || grid.GetInventory() != player.GetInventory()) return true;
            string prefab = BeltInventory.Prefab(item);
            if (prefab == Items.Belt) return true;
            if (!Open) return true;
            if (BeltInventory.IsUtility(item))
            {
                var state = BeltNetwork.Selected(player);
                if (state != null)
                {
                    // The range starts at 1, so 0 can only mean that no utility slot is empty.
                    int dest = Enumerable.Range(1, BeltInventory.UtilityCount).FirstOrDefault(s => state.Get(s) == null);
                    if (dest != 0) BeltNetwork.Store(item, dest);
                }
                return false;
            }
            if (Keyring.IsKey(prefab))
            {
                var state = BeltNetwork.Selected(player);
                if (state != null)
                    for (int slot = BeltInventory.KeyStart; slot < BeltInventory.VisibleCapacity; slot++) if (state.Get(slot) == null)
                        {
                            BeltNetwork.Store(item, slot);
                            break;
                        }
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    static class CloseWithInventory { static void Postfix() => Close(); }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    static class OpenBeforeVanillaUse
    {
        /// <summary>
        /// Runs before the inventory handles Use; when the press opened a belt, the button state is
        /// reset so vanilla does not also use or equip the hovered item.
        /// </summary>
        static void Prefix()
        {
            if (!InventoryGui.IsVisible()) return;
            if ((ZInput.GetButtonDown("Use") || Input.GetKeyDown(KeyCode.E)) && TryOpenHoveredBelt()) ZInput.ResetButtonStatus("Use");
        }
    }

    public static bool TryOpenHoveredBelt()
    {
        var player = Player.m_localPlayer; var gui = InventoryGui.instance;
        if (!player || !gui || !InventoryGui.IsVisible()) return false;
        if ((Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || (!Open && TextInput.IsVisible())) return false;
        var active = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        if (active && (active.GetComponent<UnityEngine.UI.InputField>()?.isFocused == true || active.GetComponent<TMP_InputField>()?.isFocused == true)) return false;
        // The player grid comes first, then every other grid under the inventory GUI, with
        // duplicates removed.
        foreach (var grid in new[] { gui.m_playerGrid }.Concat(gui.GetComponentsInChildren<InventoryGrid>(true)).Distinct())
        {
            var inventory = grid.GetInventory();
            if (inventory == null) continue;
            // GetHoveredElement is not public, so it is called through reflection on each grid.
            var element = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement").Invoke(grid, null) as InventoryElement;
            if (!element) continue;
            var item = inventory.GetItemAt(element.Position.x, element.Position.y);
            // A belt shown in a container grid is skipped; only belts in the player's own
            // inventory open.
            if (item == null || BeltInventory.Prefab(item) != Items.Belt || !player.GetInventory().ContainsItem(item)) continue;
            Show(item); return true;
        }
        return false;
    }
}
