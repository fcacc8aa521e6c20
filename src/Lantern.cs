/*
 * Shines the lantern only for a living player with the belt equipped, a lantern found in it and
 * the slot enabled; Configure applies a bluish, shadowless point light.
 */
using UnityEngine;
namespace UtilityBelt; public static class Lantern
{
 public static bool IsOn(Player player){var belt=BeltNetwork.For(player);return !player.IsDead()&&belt?.Equipped==true&&belt.FindUtility("Lantern",true)!=0&&Plugin.LanternEnabled.Value;}
 public static void Configure(Light light,bool on){light.type=LightType.Point;light.color=new Color(.72f,.85f,1f);light.intensity=Plugin.LightIntensity.Value;light.range=Plugin.LightRange.Value;light.shadows=LightShadows.None;light.enabled=on;}
}
