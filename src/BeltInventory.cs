/*
 * Holds the utility belt's contents in an 8×6 game Inventory addressed by a flat slot number, slot
 * = x + y·8. Slot 0 takes OdinsBelt, slots 1–10 take utilities, and slots 11 and up take keys.
 * Anything at slot 21 or above is overflow that PromoteSavedKeys moves down into free key slots.
 * The class also serializes the belt, with its revision, flags and active-slot mask, to nested
 * Base64 ZPackages in format version 4. Decode reads versions 1–4 and remaps older layouts.
 * PackItem and UnpackItem carry one item through a 1×1 transfer inventory.
 */
using System;
using System.Linq;
using UnityEngine;

namespace UtilityBelt {
 public sealed class BeltInventory {
  /// <summary>
  /// Capacity 43 allows slots 0–42, so the last usable cell is (2,5); slots 21–42 lie past
  /// VisibleCapacity.
  /// </summary>
  public const int UtilityCount=10, KeyCount=10, KeyStart=11, VisibleCapacity=21, Capacity=43;
  public readonly Inventory Inventory=new Inventory("Utility Belt",null,8,6);
  public long Revision;
  /// <summary>
  /// ActiveSlots is a bitmask over slots 1–10; 2046 is binary 11111111110, so all ten utility slots
  /// start active.
  /// </summary>
  public bool NativeEquipped; public bool LanternOn=true; public int ActiveSlots=2046; public string LastTransaction="", LastReceipt="";
  internal void PromoteSavedKeys() {
   // Each overflow item goes to the first empty slot in 11–20. FirstOrDefault returns 0 when none
   // is free, and that stops the loop.
   foreach (var overflow in Inventory.GetAllItems().Where(i=>(i.m_gridPos.x+i.m_gridPos.y*8)>=VisibleCapacity).ToArray()) {
    int destination=Enumerable.Range(KeyStart,KeyCount).FirstOrDefault(s=>Get(s)==null); if (destination==0) break;
    Inventory.RemoveItem(overflow); Inventory.AddItem(overflow,new Vector2i(destination%8,destination/8));
   }
  }
  public bool IsActive(int slot)=>slot>=1 && slot<=UtilityCount && (ActiveSlots&(1<<slot))!=0;
  /// <summary>
  /// Returns 0 when nothing matches; because the search starts at 1, 0 can never be a real hit.
  /// </summary>
  public int FindUtility(string prefab, bool activeOnly=false)=>Enumerable.Range(1,UtilityCount).FirstOrDefault(s=>{var i=Get(s); return i!=null && Prefab(i)==prefab && (!activeOnly || IsActive(s));});
  public ItemDrop.ItemData Utility(string prefab) { int slot=FindUtility(prefab); return slot!=0?Get(slot):null; }
  public int OverflowCount=>Inventory.GetAllItems().Count(i=>(i.m_gridPos.x+i.m_gridPos.y*8)>=VisibleCapacity);
  public static bool IsUtility(ItemDrop.ItemData item)=>!Keyring.IsKey(Prefab(item)) && (Prefab(item)=="Lantern" || item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Utility) && Prefab(item)!="OdinsBelt";
  public bool Equipped=>NativeEquipped;
  /// <summary>
  /// Example: slot 13 maps to cell (5,1).
  /// </summary>
  public ItemDrop.ItemData Get(int slot)=>Inventory.GetItemAt(slot%8,slot/8);
  public static string Prefab(ItemDrop.ItemData item)=>item.m_dropPrefab?item.m_dropPrefab.name:"";
  /// <summary>
  /// An item must be a single item with quality between 1 and max(1, maxQuality). allowSavedTrinket
  /// lets trinkets into slots 1–10 only when loading saved data.
  /// </summary>
  public static bool ValidSlot(int slot,ItemDrop.ItemData item,bool allowSavedTrinket=false)=>slot>=0 && slot<Capacity && item.m_stack==1 && item.m_quality>=1 && item.m_quality<=Math.Max(1,item.m_shared.m_maxQuality) &&
   ((slot==0 && Prefab(item)=="OdinsBelt") || (slot>0 && slot<KeyStart && (IsUtility(item) || (allowSavedTrinket && item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Trinket))) || (slot>=KeyStart && Keyring.IsKey(Prefab(item))));
  public bool Put(int slot,ItemDrop.ItemData item) {
   if (!ValidSlot(slot,item) || Get(slot)!=null) return false;
   item.m_equipped=false; return Inventory.AddItem(item,new Vector2i(slot%8,slot/8));
  }
  public string Encode() {
   var inventory=new ZPackage(); Inventory.Save(inventory);
   // Field order is version, Revision, LanternOn, LastTransaction, LastReceipt, ActiveSlots,
   // NativeEquipped, then the Base64 inventory. Decode reads them back in this order.
   var package=new ZPackage(); package.Write(4); package.Write(Revision); package.Write(LanternOn); package.Write(LastTransaction); package.Write(LastReceipt); package.Write(ActiveSlots); package.Write(NativeEquipped); package.Write(Convert.ToBase64String(inventory.GetArray()));
   return Convert.ToBase64String(package.GetArray());
  }
  public static BeltInventory Decode(string encoded) {
   var belt=new BeltInventory(); if (string.IsNullOrEmpty(encoded)) return belt;
   if (encoded.Length>262144) throw new ArgumentException("Belt save exceeds limit");
   var package=new ZPackage(Convert.FromBase64String(encoded)); int version=package.ReadInt();
   if (version<1 || version>4) throw new ArgumentException("Unsupported belt save version");
   belt.Revision=package.ReadLong(); belt.LanternOn=package.ReadBool(); belt.LastTransaction=package.ReadString(); belt.LastReceipt=package.ReadString();
   // Version 1 saves have no mask, so the default 2046 is kept. Masking with 2046 keeps only bits
   // 1–10.
   if (version>=2) belt.ActiveSlots=package.ReadInt()&2046;
   // Pre-4 saves get slots 5–10 switched on, and slot 4 switched off when the lantern flag was
   // off.
   if (version<4) { belt.ActiveSlots|=(1<<5)|(1<<6)|(1<<7)|(1<<8)|(1<<9)|(1<<10); if (!belt.LanternOn) belt.ActiveSlots&=~(1<<4); }
   if (version>=3) belt.NativeEquipped=package.ReadBool();
   belt.Inventory.Load(new ZPackage(Convert.FromBase64String(package.ReadString())));
   if (version<4) {
    var old=belt.Inventory.GetAllItems().ToArray(); belt.Inventory.RemoveAll();
    // Legacy slots 5 and above shift by 6, so old slot 5 becomes key slot 11 and old slot 4 stays
    // at 4. Any item that does not fit its new slot aborts the load.
    foreach (var item in old) { int slot=item.m_gridPos.x+item.m_gridPos.y*8; if (slot>=5) slot+=6; if (!ValidSlot(slot,item,true) || !belt.Inventory.AddItem(item,new Vector2i(slot%8,slot/8))) throw new ArgumentException("Invalid legacy belt item"); }
   }
   foreach (var item in belt.Inventory.GetAllItems()) if (!ValidSlot(item.m_gridPos.x+item.m_gridPos.y*8,item,true)) throw new ArgumentException("Invalid belt item or slot");
   return belt;
  }
  public static string PackItem(ItemDrop.ItemData item) {
   var holder=new Inventory("Transfer",null,1,1); var clone=item.Clone(); clone.m_stack=1; clone.m_equipped=false; holder.AddItem(clone);
   var package=new ZPackage(); holder.Save(package); return Convert.ToBase64String(package.GetArray());
  }
  public static ItemDrop.ItemData UnpackItem(string value) {
   if (value.Length>65536) throw new ArgumentException("Item exceeds limit");
   var holder=new Inventory("Transfer",null,1,1); holder.Load(new ZPackage(Convert.FromBase64String(value)));
   // Rejects payloads that decode to anything other than exactly one item with stack 1.
   if (holder.GetAllItems().Count!=1 || holder.GetAllItems()[0].m_stack!=1) throw new ArgumentException("Invalid item transfer");
   return holder.GetAllItems()[0];
  }
 }
}
