/*
 * Lets the player drag a single item out of the open belt panel and drop it onto an empty cell of
 * their own inventory. Begin shows a one-item copy on the game's drag cursor while the real item
 * stays in its belt slot. A drop checks the target cell and the belt revision, then asks
 * BeltNetwork for transfer action 2. When that transfer reports back, TransferFinished moves the
 * delivered item to the remembered cell. Harmony patches on InventoryGui route clicks, releases
 * and outside drops to this code while a belt drag is active.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UtilityBelt {
 internal static class BeltDragAndDrop {
  /// <summary>
  /// Belt slot being dragged, or -1 when nothing is held; every Holding check reads it.
  /// </summary>
  static int origin = -1;
  /// <summary>
  /// Belt slot whose transfer is still awaited. It is kept after the cursor is cleared so
  /// TransferFinished can match the reply.
  /// </summary>
  static int destinationSlot = -1;
  /// <summary>
  /// Belt revision captured at Begin; DropTo rejects the drop if the belt has changed since.
  /// </summary>
  static long revision;
  /// <summary>
  /// Inventory cell chosen at drop time, used once the transfer completes.
  /// </summary>
  static Vector2i destination;
  internal static bool Holding { get { return origin >= 0; } }
  internal static int Origin { get { return origin; } }
  /// <summary>
  /// Refuses to start if the game's private m_dragItem already holds something. The cursor gets a
  /// clone with stack 1, so a stack of 5 would show 1 and the belt keeps all 5.
  /// </summary>
  internal static bool Begin(int slot) {
   var player = Player.m_localPlayer;
   var inventoryGui = InventoryGui.instance;
   var belt = player ? BeltNetwork.Selected(player) : null;
   if (!player || !inventoryGui || !BeltUI.Open || BeltNetwork.Busy || Holding || belt?.Get(slot) == null) return false;
   var existing = typeof(InventoryGui).GetField("m_dragItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(inventoryGui);
   if (existing != null) return false;
   origin = slot; revision = belt.Revision;
   var carried = belt.Get(slot).Clone(); carried.m_stack = 1;
   typeof(InventoryGui).GetMethod("SetupDragItem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(inventoryGui, new object[] { carried, player.GetInventory(), 1 });
   return true;
  }

  /// <summary>
  /// Clearing the cursor through SetupDragItem(null) also runs the ResetCursor postfix, which
  /// resets origin as well.
  /// </summary>
  internal static void Cancel(bool clearDestination=true) {
   bool wasHolding = Holding; origin = -1; if (clearDestination) destinationSlot = -1;
   if (wasHolding && InventoryGui.instance)
    typeof(InventoryGui).GetMethod("SetupDragItem", BindingFlags.NonPublic | BindingFlags.Instance)
     .Invoke(InventoryGui.instance, new object[] { null, null, 1 });
  }

  /// <summary>
  /// The raycast can reach the slot under the pointer because ResetCursor stops the cursor from
  /// blocking raycasts. A release anywhere other than an inventory cell cancels the drag.
  /// </summary>
  internal static void End(PointerEventData pointer) {
   if (!Holding) return;
   var target = pointer.pointerCurrentRaycast.gameObject;
   var element = target ? target.GetComponentInParent<InventoryElement>() : null;
   var grid = target ? target.GetComponentInParent<InventoryGrid>() : null;
   if (element && grid) DropTo(grid, element.Position);
   if (Holding) Cancel();
  }

  /// <summary>
  /// The return value serves as a Harmony prefix result: true lets the game's handler run, and that
  /// happens only when no belt drag is active.
  /// </summary>
  static bool DropTo(InventoryGrid grid, Vector2i pos) {
   if (!Holding) return true;
   var player = Player.m_localPlayer; var belt = player ? BeltNetwork.Selected(player) : null;
   if (!player || !grid || grid.GetInventory() != player.GetInventory()) { BeltNetwork.LastMessage = "Drag the item to your inventory."; return false; }
   var inventory = player.GetInventory();
   if (pos.x<0 || pos.y<0 || pos.x>=inventory.GetWidth() || pos.y>=inventory.GetHeight() || inventory.GetItemAt(pos.x,pos.y)!=null) {
    BeltNetwork.LastMessage = "Drop it into an empty inventory slot."; return false; }
   // Example: revision 7 is captured at Begin; if the belt now reports 8, the drag ends and the
   // player must start again.
   if (belt==null || belt.Revision!=revision || belt.Get(origin)==null) { Cancel(); BeltNetwork.LastMessage="The belt changed. Pick the item up again."; return false; }
   int sourceSlot=origin;
   destinationSlot=sourceSlot; destination=pos;
   // When the request is accepted, the cursor is cleared but destinationSlot stays set for the
   // reply; when it is refused, nothing stays pending.
   if (BeltNetwork.Request(2, sourceSlot, "")) Cancel(false);
   else destinationSlot=-1;
   return false;
  }

  /// <summary>
  /// Ignores replies for other actions or other slots. The delivered item is placed only if the
  /// target cell is still empty; otherwise it keeps the position it already has.
  /// </summary>
  internal static void TransferFinished(int action,int slot,ItemDrop.ItemData delivered) {
   if (action!=2 || destinationSlot!=slot) return;
   destinationSlot=-1;
   var player=Player.m_localPlayer; if (delivered==null || !player) return;
   var inventory=player.GetInventory();
   if (inventory.GetItemAt(destination.x,destination.y)==null) {
    delivered.m_gridPos=destination;
    typeof(Inventory).GetMethod("Changed",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(inventory,new object[]{true,false});
   }
  }

  [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
  static class DropIntoInventory { static bool Prefix(InventoryGrid grid, Vector2i pos) => DropTo(grid, pos); }

  [HarmonyPatch(typeof(InventoryGui), "OnReleasedItem")]
  static class Release {
   static bool Prefix(InventoryGrid grid, Vector2i pos) {
    if (!Holding) return true;
    if (!grid) { BeltDragAndDrop.Cancel(); return false; }
    return DropTo(grid, pos);
   }
  }
  [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
  static class PreventPreviewWorldDrop {
   static bool Prefix() {
    if (!Holding) return true;
    Cancel(); return false;
   }
  }
  /// <summary>
  /// A null item means a cursor clear, so any clear ends a belt drag. While the belt UI is open,
  /// the cursor draws above the Jotunn CustomGUIFront canvas and lets pointer raycasts pass through
  /// it.
  /// </summary>
  [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
  static class ResetCursor {
   static void Postfix(InventoryGui __instance, ItemDrop.ItemData item) {
    if (item == null) { origin = -1; return; }
    if (!BeltUI.Open) return;
    var cursor = typeof(InventoryGui).GetField("m_dragGo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(__instance) as GameObject;
    if (!cursor) return;
    var canvas = cursor.GetComponent<Canvas>() ?? cursor.AddComponent<Canvas>();
    canvas.overrideSorting = true;
    canvas.sortingOrder = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponent<Canvas>().sortingOrder + 1;
    var group = cursor.GetComponent<CanvasGroup>() ?? cursor.AddComponent<CanvasGroup>();
    group.blocksRaycasts = false;
   }
  }
 }
}
