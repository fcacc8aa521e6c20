/*
 * Saves the local player's data to a journal file named by world and player, restores it when
 * present, and deletes it once the game's character save succeeds. All file work runs on one
 * chained background task, and its callbacks are queued for the main thread, which runs them in
 * Drain.
 */
using System; using System.IO; using System.Threading.Tasks; using System.Collections.Concurrent; using UnityEngine;
using HarmonyLib; using BepInEx;
namespace UtilityBelt;internal static class Persistence
{
 static Task tail=Task.CompletedTask;static readonly ConcurrentQueue<Action> Completed=new ConcurrentQueue<Action>();
 internal static void Write(string path,byte[] data,Action completed=null,Action failed=null)
 {
  // Writing to a .new file first and then replacing the target, keeping a .backup, means a failed
  // write leaves the previous journal intact.
  tail=tail.ContinueWith(_=>{try{Directory.CreateDirectory(Path.GetDirectoryName(path));var tmp=path+".new";File.WriteAllBytes(tmp,data);if(File.Exists(path))File.Replace(tmp,path,path+".backup");else File.Move(tmp,path);if(completed!=null)Completed.Enqueue(completed);}
   catch(Exception ex){Completed.Enqueue(()=>{Plugin.Instance.Warn("Belt persistence failed: "+ex.Message);failed?.Invoke();});}},TaskScheduler.Default);
 }
 internal static void Drain(){while(Completed.TryDequeue(out var action))action();}
 /// <summary>
 /// Loops until no new work was chained during the wait, so every queued task and callback has run.
 /// </summary>
 internal static void Flush(){Task observed;do{observed=tail;observed.GetAwaiter().GetResult();Drain();}while(!ReferenceEquals(observed,tail));}

 static string Journal(Player p)=>Path.Combine(Paths.ConfigPath,"OdinsBelt","client",ZNet.instance.GetWorldUID()+"-"+p.GetPlayerID()+".journal");
 internal static void SaveClient(Player p){var pkg=new ZPackage();p.Save(pkg);Write(Journal(p),pkg.GetArray());}
 internal static void RestoreClient(Player p){var path=Journal(p);if(File.Exists(path))p.Load(new ZPackage(File.ReadAllBytes(path)));}

 // Remove the local journal once the Valheim character save has succeeded.
 [HarmonyPatch(typeof(PlayerProfile),nameof(PlayerProfile.Save))] static class NativeSaveCompleted {
  static void Postfix(PlayerProfile __instance,bool __result){var player=Player.m_localPlayer;if(!__result||!player||!ZNet.instance||!Game.instance||Game.instance.GetPlayerProfile()!=__instance)return;var path=Journal(player);tail=tail.ContinueWith(_=>{if(File.Exists(path))File.Delete(path);},TaskScheduler.Default);}
 }
}
