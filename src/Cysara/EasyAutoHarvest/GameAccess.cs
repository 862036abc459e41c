/*
 * Resolves non-public members of Player and PickableItem by reflection once, when the class
 * initializes, and wraps them in helpers. These helpers read game state, decide whether the player
 * may act, and trigger an interaction on a target. A missing member throws during type
 * initialization, so Validate, by reading one field, forces that check to happen early.
 */
using System;using System.Reflection;
using HarmonyLib;using UnityEngine;using Cysara.EasyAutoHarvest.Core;
namespace Cysara.EasyAutoHarvest{internal static class GameAccess{
 static readonly MethodInfo TakeInput=RequiredMethod(typeof(Player),"TakeInput");
 static readonly MethodInfo Interact=RequiredMethod(typeof(Player),"Interact");
 static readonly FieldInfo AutoPickup=RequiredField(typeof(Player),"m_enableAutoPickup");
 static readonly FieldInfo ItemPicked=RequiredField(typeof(PickableItem),"m_picked");
 static readonly FieldInfo InteractionMask=RequiredField(typeof(Player),"m_interactMask");
 static readonly FieldInfo LastHoverInteractTime=RequiredField(typeof(Player),"m_lastHoverInteractTime");
 static readonly MethodInfo StackSize=RequiredMethod(typeof(PickableItem),"GetStackSize");
 /// <summary>
 /// Argument array shared by every Harvest call: the target slot, then two false flags. Harvest
 /// swaps the target in and restores the previous value afterwards.
 /// </summary>
 static readonly object[] InteractionArguments=new object[]{null,false,false};
 internal static MethodInfo RequiredMethod(Type type,string name){
  return AccessTools.DeclaredMethod(type,name)??throw new MissingMethodException(type.FullName,name);}
 static FieldInfo RequiredField(Type type,string name){
  return AccessTools.DeclaredField(type,name)??throw new MissingFieldException(type.FullName,name);}
 public static void Validate(){_=TakeInput;}
 /// <summary>
 /// Read with a null instance, so the field is static.
 /// </summary>
 public static bool AutoPickupEnabled => (bool)AutoPickup.GetValue(null);
 public static bool Picked(PickableItem item)=>(bool)ItemPicked.GetValue(item);
 public static int GetStackSize(PickableItem item)=>(int)StackSize.Invoke(item,null);
 public static int GetInteractionMask(Player player)=>(int)InteractionMask.GetValue(player);
 /// <summary>
 /// Any of these states, or the area around the player not being ready, blocks interaction.
 /// </summary>
 public static bool CanInteract(Player player){if(!player||!Game.instance||!ZNetScene.instance||!Hud.instance||Time.timeScale<=0f||
   player.IsDead()||player.IsTeleporting()||player.InCutscene()||player.InIntro()||player.InAttack()||player.InDodge()||
   player.InPlaceMode()||player.GetDoodadController()!=null||Hud.InRadial()||!ZNetScene.instance.IsAreaReady(player.transform.position))return false;
  // The player must also own a valid network view and TakeInput must return true.
  var network=player.GetComponent<ZNetView>();return network&&network.IsValid()&&network.IsOwner()&&(bool)TakeInput.Invoke(player,null);}
 public static void Harvest(Player player,Resource resource){var target=resource.Component.gameObject;using(new AutomaticHarvestScope(player,target)){
  // The hover-interaction timestamp is saved and restored, even on failure, so the automated call
  // leaves it as it was.
  object previousTarget=InteractionArguments[0];float previousHover=(float)LastHoverInteractTime.GetValue(player);InteractionArguments[0]=target;
  try{Interact.Invoke(player,InteractionArguments);}finally{InteractionArguments[0]=previousTarget;LastHoverInteractTime.SetValue(player,previousHover);}}}}}
