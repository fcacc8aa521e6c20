/*
 * Registers the mod, binds its settings and drives the per-frame work of the other belt modules.
 * Server settings are admin-only toggles, light values and key names; the rest are client display
 * options. Awake initializes items before applying Harmony patches, and OnDestroy clears UI,
 * visuals and effects, shuts items down and removes the patches. SlotEnabled and ItemEnabled map
 * slot numbers and item prefabs onto the per-utility toggles.
 */
using System; using System.IO; using System.Linq; using System.Collections.Generic; using System.Reflection;
using BepInEx; using BepInEx.Configuration; using HarmonyLib; using UnityEngine;
using Jotunn.Configs; using Jotunn.Utils; using Jotunn.Managers; using GUIFramework; using Paths = BepInEx.Paths;

namespace UtilityBelt
{
 /// <summary>
 /// Every client and the server must run the mod, with versions matching down to the patch number.
 /// </summary>
 [BepInPlugin(Id,"Odin’s Belt",Version),BepInDependency(Jotunn.Main.ModGuid),NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.Patch)]
 public sealed class Plugin:BaseUnityPlugin
 {
  public const string Id="selbedor.odinsbelt";public const string Version="0.2.5";
  public static Plugin Instance;public static ConfigEntry<bool> KeepOnDeath,KeepOnLogout,VisibleParts,WishboneEnabled,WispEnabled,StrengthEnabled,LanternEnabled;
  public static ConfigEntry<float> LightIntensity,LightRange;public static ConfigEntry<bool> AttachmentModels;public static ConfigEntry<string> AdditionalKeys;
  Harmony harmony;float nextTick;
  void Awake()
  {
   // Local helper that binds a bool in the Server section, flagged admin-only for the
   // configuration manager.
   ConfigEntry<bool> Toggle(string name,bool value,string help)=>Config.Bind("Server",name,value,new ConfigDescription(help,tags:new ConfigurationManagerAttributes{IsAdminOnly=true}));
   Instance=this;KeepOnDeath=Toggle("Keep belt on death",true,"Keep the belt and all its contents when dying. Otherwise drop them at the death position.");
   KeepOnLogout=Toggle("Keep belt on logout",true,"Keep the belt and its contents when disconnecting. Otherwise drop them at the last player position.");
   WishboneEnabled=Toggle("Wishbone slot",true,"Allow the native Wishbone finder effect from the belt.");WispEnabled=Toggle("Wisplight slot",true,"Allow the native Wisplight fog-clearing effect from the belt.");
   StrengthEnabled=Toggle("Megingjord slot",true,"Allow the native Megingjord carry-weight effect from the belt.");LanternEnabled=Toggle("Lantern slot",true,"Allow the portable Dvergr Lantern.");
   // Brightness accepts 0.1 to 2, and the range setting below accepts 2 to 12.
   LightIntensity=Config.Bind("Server","Lantern brightness",0.8f,new ConfigDescription("Soft point-light intensity.",new AcceptableValueRange<float>(.1f,2),new ConfigurationManagerAttributes{IsAdminOnly=true}));
   LightRange=Config.Bind("Server","Lantern range",7f,new ConfigDescription("Light range in metres.",new AcceptableValueRange<float>(2,12),new ConfigurationManagerAttributes{IsAdminOnly=true}));
   AdditionalKeys=Config.Bind("Server","Additional key prefabs","",new ConfigDescription("Comma-separated modded key prefab names. Lock key prefabs are discovered automatically too.",tags:new ConfigurationManagerAttributes{IsAdminOnly=true}));
   VisibleParts=Config.Bind("Client","Visible belt attachments",true,"Show keys, wishbone, wisp and lantern fittings. The leather belt and functional lantern light remain visible.");
   Items.Initialize();harmony=new Harmony(Id);harmony.PatchAll();Logger.LogInfo("Odin’s Belt "+Version+" loaded.");
   AttachmentModels=Config.Bind("Appearance","Show attached item models",false,"Optional side attachments. Off by default to keep the raven belt design unobstructed.");
  }
  /// <summary>
  /// Callbacks and UI run every frame and the rest every quarter second of unscaled time, which
  /// keeps ticking at time scale 0; at 10.1 s the next tick is 10.35 s.
  /// </summary>
  void Update(){Persistence.Drain();BeltUI.Update();if(Time.unscaledTime<nextTick)return;nextTick=Time.unscaledTime+.25f;BeltNetwork.Update();UtilityEffects.Update();Visuals.Update();}
  /// <summary>
  /// Runs after animation, so visuals follow the final pose.
  /// </summary>
  void LateUpdate()=>Visuals.FollowPose();
  void OnDestroy(){BeltUI.Clear();Visuals.Clear();UtilityEffects.Clear();Items.Shutdown();harmony?.UnpatchSelf();}
  internal void Warn(string message)=>Logger.LogWarning(message);
  /// <summary>
  /// Slots 1 to 4 follow their toggles; any other slot number is always enabled.
  /// </summary>
  public static bool SlotEnabled(int slot){switch(slot){case 1:return WishboneEnabled.Value;case 2:return WispEnabled.Value;case 3:return StrengthEnabled.Value;case 4:return LanternEnabled.Value;default:return true;}}
  /// <summary>
  /// Trinkets are always refused, and items other than the four utility prefabs are always allowed.
  /// </summary>
  public static bool ItemEnabled(ItemDrop.ItemData item){if(item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Trinket)return false;switch(BeltInventory.Prefab(item)){case"Wishbone":return WishboneEnabled.Value;case"Demister":return WispEnabled.Value;case"BeltStrength":return StrengthEnabled.Value;case"Lantern":return LanternEnabled.Value;default:return true;}}
 }
}
