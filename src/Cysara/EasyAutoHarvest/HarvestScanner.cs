/*
 * On each Scan, harvests up to eight nearby resources through GameAccess. It checks that the
 * player can act, gets candidates from Discovery.Gather and drops expired pending yields. With
 * SkipFull set, it also builds an inventory budget from empty slots, carry weight and free stack
 * room, minus yields still pending from recent harvests. Each candidate must then pass policy,
 * readiness, reach, ward, line-of-sight, ownership and budget checks, and each rejection is logged
 * with a reason.
 */
using System;using System.Collections.Generic;using System.Linq;
using HarmonyLib;using UnityEngine;using Cysara.EasyAutoHarvest.Core;
namespace Cysara.EasyAutoHarvest{internal sealed class HarvestScanner{readonly Discovery discovery;readonly Plugin plugin;
 readonly InventoryBudget budget=new InventoryBudget();
 /// <summary>
 /// Pending yields stay reserved for 2 seconds after a harvest, so the budget counts items that may
 /// not have reached the inventory yet.
 /// </summary>
 readonly List<Pending> pending=new List<Pending>();readonly RaycastHit[] hits=new RaycastHit[128];float nextPatchCheck;
 /// <summary>
 /// Set when another Harmony owner patches this kind's yield methods; the resource's own estimate
 /// is then replaced by a default one.
 /// </summary>
 bool modifiedPickable,modifiedItem;public long Attempts { get; private set; }
 readonly struct Pending{public readonly float Until;public readonly YieldEstimate Yield;public Pending(float until,YieldEstimate yield){Until=until;Yield=yield;}}
 public HarvestScanner(Plugin plugin,Discovery discovery){this.plugin=plugin;this.discovery=discovery;}
 public void Clear(){pending.Clear();Attempts=0;nextPatchCheck=0f;}
 public void Scan(Player player,float now){Settings settings=plugin.Settings;
  if(!GameAccess.CanInteract(player)||(settings.RespectAutoPickup.Value&&!GameAccess.AutoPickupEnabled))return;
  // Reach must be finite and positive, or nothing is scanned.
  float reach=player.m_maxInteractDistance;if(float.IsNaN(reach)||float.IsInfinity(reach)||reach<=0f)return;
  int mask=GameAccess.GetInteractionMask(player);Vector3 eye=player.GetEyePoint();
  discovery.Gather(eye,reach,now,mask);
  if(discovery.QuerySaturated)plugin.DebugReason("query","Physics query saturated; rotating loaded-instance fallback remains active.");
  RefreshPatchStatus(now);
  // Walks backwards so RemoveAt does not skip the entry that shifts down.
  for(int i=pending.Count-1;i>=0;i--)if(pending[i].Until<=now)pending.RemoveAt(i);
  if(settings.SkipFull.Value){Inventory inventory=player.GetInventory();
   budget.Reset(inventory.GetEmptySlots(),player.GetMaxCarryWeight(),inventory.GetTotalWeight());
   foreach(ItemDrop.ItemData item in inventory.GetAllItems())
    budget.AddStackSpace(new StackKey(item.m_shared.m_name,item.m_quality,item.m_worldLevel),item.m_shared.m_maxStackSize-item.m_stack);
   foreach(var value in pending)budget.Reserve(value.Yield);}
  int planned=0;
  foreach(Resource resource in discovery.Candidates){
   if(planned>=8)return;
   if(!resource.Component||resource.RetryAt>now)continue;
   try{
    PrefabStatus status=HarvestPolicy.ForPrefab(resource.Prefab,settings.Blacklist,settings.Exclusions);
    if(status!=PrefabStatus.Allowed){Reject(resource,HarvestPolicy.PrefabStatusText(status));continue;}
    // Near is checked again here to get the anchor point used by the ward and visibility checks.
    if(!resource.Ready())continue;Vector3 anchor;if(!resource.Near(eye,reach,now,out anchor))continue;
    if(!PrivateArea.CheckAccess(resource.Component.transform.position,0f,false,false)||!PrivateArea.CheckAccess(anchor,0f,false,false))
    {Reject(resource,"ward access denied");continue;}
    if(!HarvestVisibility.Visible(player,resource,eye,anchor,mask,hits)){Reject(resource,"obstructed");continue;}
    // The closest Interactable at or above the object must be the resource itself.
    if(resource.Component.gameObject.GetComponentInParent<Interactable>()!=resource.Component)
    {Reject(resource,"another interaction owns this object");continue;}
    YieldEstimate yield=(resource.Kind=="Pickable"?modifiedPickable:modifiedItem)?new YieldEstimate():resource.Estimate();
    if(settings.SkipFull.Value){
     // Rejects when the budget cannot fit the yield, or when the yield is known and the inventory
     // cannot take that many.
     if(!budget.CanFit(yield)||yield.Known&&!resource.InventoryAllows(player.GetInventory(),yield.Count)){
      Reject(resource,"inventory/carry budget");continue;}}
    // Checked again before each harvest, since an earlier harvest in this loop may have changed
    // the player's state.
    if(!GameAccess.CanInteract(player))return;
    // Setting the 2-second retry first keeps this resource from being attempted again while its
    // result is pending.
    resource.RetryAt=now+2f;planned++;Attempts++;GameAccess.Harvest(player,resource);
    // The reservation lowers the budget for the rest of this scan; only known yields are also
    // carried to later scans through pending.
    if(settings.SkipFull.Value){budget.Reserve(yield);if(yield.Known)pending.Add(new Pending(now+2f,yield));}
   }catch(Exception exception){
    resource.RetryAt=now+10f;plugin.ReportError("adapter:"+resource.Kind,"Could not harvest "+
     resource.Prefab+"; retrying after 10 seconds. Manual interaction remains available.",exception);}}}
 void Reject(Resource resource,string reason){plugin.DebugReason(reason,resource.Prefab+": "+reason);}
 /// <summary>
 /// Runs at most every 5 seconds.
 /// </summary>
 void RefreshPatchStatus(float now){if(now<nextPatchCheck)return;nextPatchCheck=now+5f;
  bool dropScale=Patched(AccessTools.Method(typeof(Game),"ScaleDrops",new[]{typeof(GameObject),typeof(int)}))||
   Patched(AccessTools.Method(typeof(Game),"ScaleDrops",new[]{typeof(ItemDrop.ItemData),typeof(int)}));
  modifiedPickable=dropScale||HasYieldPatches(typeof(Pickable));modifiedItem=HasYieldPatches(typeof(PickableItem));}
 static bool HasYieldPatches(Type type){
  return Patched(AccessTools.Method(type,"Interact"))||Patched(AccessTools.Method(type,"RPC_Pick"))||
   Patched(AccessTools.Method(type,"Drop"))||(type==typeof(PickableItem)&&Patched(AccessTools.Method(type,"GetStackSize")));}
 static bool Patched(System.Reflection.MethodInfo method){var patch=Harmony.GetPatchInfo(method);
  // Only counts patches whose owner differs from this plugin's Guid; a method with no patch info
  // counts as unpatched.
  return patch!=null&&patch.Owners.Any(owner=>owner!=Plugin.Guid);}}
}
