// Stand-in for Valheim's inventory screen: the player grid with one element per cell, picking items up and putting them down, right-click use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    Animator m_animator;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount;
    GameObject m_dragGo;

    void Awake()
    {
        instance = this;
        m_animator = gameObject.AddComponent<Animator>();
        var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false); prefabs.transform.SetParent(transform, false);
        var element = new GameObject("InventoryElement", typeof(RectTransform), typeof(InventoryElement), typeof(Button), typeof(UIDragHandler));
        element.transform.SetParent(prefabs.transform, false);
        var icon = new GameObject("icon", typeof(RectTransform), typeof(Image)); icon.transform.SetParent(element.transform, false);
        element.GetComponent<InventoryElement>().m_button = element.GetComponent<Button>();
        element.GetComponent<InventoryElement>().m_icon = icon.GetComponent<Image>();
        var grid = new GameObject("PlayerGrid", typeof(RectTransform)); grid.transform.SetParent(transform, false);
        m_playerGrid = grid.AddComponent<InventoryGrid>();
        m_playerGrid.m_elementPrefab = element;
        m_playerGrid.m_onSelected = OnSelectedItem; m_playerGrid.m_onReleased = OnReleasedItem; m_playerGrid.m_onRightClick = OnRightClickItem;
    }
    void OnDestroy() => instance = null;
    public static bool IsVisible() => instance && instance.m_animator.GetBool("visible");
    /// <summary>
    /// Only sets the visible flag; the container argument and the active group are ignored, so no
    /// container grid is shown beside the player's, unlike in the game.
    /// </summary>
    public void Show(Container container, int activeGroup = 1) => m_animator.SetBool("visible", true);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_animator.SetBool("visible", false); SetupDragItem(null, null, 1); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (IsVisible() && Player.m_localPlayer) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory()); }

    // Picks an item up, or puts the held item down on the cell (swapping with what lies there).
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem == null) { if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack); return; }
        if (m_dragInventory == grid.GetInventory() && m_dragInventory.ContainsItem(m_dragItem)) { if (item != null) item.m_gridPos = m_dragItem.m_gridPos; m_dragItem.m_gridPos = pos; }
        SetupDragItem(null, null, 1);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) => OnSelectedItem(grid, item, pos);
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { if (item != null && Player.m_localPlayer) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDropOutside()
    {
        if (m_dragItem == null || !m_dragInventory.ContainsItem(m_dragItem)) return;
        ItemDrop.DropItem(m_dragItem, m_dragAmount, Player.m_localPlayer.transform.position, Quaternion.identity);
        m_dragInventory.RemoveItem(m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) Destroy(m_dragGo);
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
        if (item != null) { m_dragGo = new GameObject("DragItem", typeof(RectTransform)); m_dragGo.transform.SetParent(transform, false); }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected, m_onReleased, m_onRightClick;
    internal InventoryElement m_hovered;
    Inventory m_inventory;
    readonly List<InventoryElement> m_elements = new();
    public Inventory GetInventory() => m_inventory;
    public InventoryElement GetElement(int x, int y) => m_elements.Find(element => element.Position == new Vector2i(x, y));
    InventoryElement GetHoveredElement() => m_hovered;
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        for (int cell = m_elements.Count; cell < inventory.GetWidth() * inventory.GetHeight(); cell++)
        {
            var element = Instantiate(m_elementPrefab, transform, false).GetComponent<InventoryElement>();
            element.Initialize(cell % inventory.GetWidth(), cell / inventory.GetWidth());
            var pos = element.Position;
            element.m_button.onClick.AddListener(() => m_onSelected(this, m_inventory.GetItemAt(pos.x, pos.y), pos));
            element.GetComponent<UIDragHandler>().m_onReleasedOn = _ => m_onReleased(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
            m_elements.Add(element);
        }
        foreach (var element in m_elements) { var item = inventory.GetItemAt(element.Position.x, element.Position.y); element.m_icon.sprite = item?.GetIcon(); element.m_icon.enabled = item != null; }
    }
}

public class InventoryElement : MonoBehaviour, IPointerEnterHandler
{
    public Button m_button;
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food, m_dropFocus, m_durability;
    public GameObject m_selected;
    public Behaviour m_tooltip;
    public Vector2i Position { get; private set; }
    public void Initialize(int x, int y) => Position = new Vector2i(x, y);
    public void OnPointerEnter(PointerEventData eventData) { var grid = GetComponentInParent<InventoryGrid>(); if (grid) grid.m_hovered = this; }
}

public class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onBeginDrag, m_onReleasedOn;
}

public class Container : MonoBehaviour { }

// No chat, console, text input or gamepad in the host: these never hold the keyboard.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool HasFocus() => false;
}
public static class Console { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class ZInput
{
    public static bool GetButtonDown(string name) => false;
    public static void ResetButtonStatus(string name) { }
}

public class Localization
{
    public static readonly Localization instance = new();
    readonly Dictionary<string, string> m_words = new();
    public void AddWord(string key, string text) => m_words[key] = text;
    public string Localize(string text) => System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", match => m_words.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);
}

namespace GUIFramework { public class GuiInputField : InputField { } }
