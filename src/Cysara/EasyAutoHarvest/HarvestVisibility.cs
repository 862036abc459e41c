/*
 * Decides line of sight by casting from the eye to the target point. Hits on the resource's own
 * colliders or the player's are ignored, and a completely full hit buffer counts as blocked.
 */
using UnityEngine; using Cysara.EasyAutoHarvest.Core;
namespace Cysara.EasyAutoHarvest{internal static class HarvestVisibility{
 public static bool Visible(Player player,Resource resource,Vector3 eye,Vector3 target,int mask,RaycastHit[] hits){
  Vector3 direction=target-eye;float length=direction.magnitude;if(length==0f)return true;
  int count=Physics.RaycastNonAlloc(eye,direction/length,hits,length+0.01f,mask,QueryTriggerInteraction.Ignore);
  bool clear=count<hits.Length;
  for(int i=0;i<count;i++){Collider collider=hits[i].collider;
   if(collider&&!resource.Owns(collider)&&!collider.transform.IsChildOf(player.transform))clear=false;hits[i]=new RaycastHit();}
  return clear;}}
}
