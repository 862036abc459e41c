/*
 * Keeps a registry of Pickable and PickableItem components found in the loaded scene and, on each
 * Gather, builds a short list of those within reach of an eye point. Gather combines a physics
 * sphere query with a rotating sweep over registered instances, so resources missed when the query
 * buffer fills still get checked. Add registers components and attaches a ResourceLifetime
 * component given the instance id; Remove deletes by swapping the last entry into the freed slot.
 * A prefab-to-kind catalog, filled by SeedCatalog and by every Add, feeds CatalogRows and Export,
 * which write a tab-separated policy report.
 */
using System.IO;
using System.Text;
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Cysara.EasyAutoHarvest.Core;
namespace Cysara.EasyAutoHarvest{internal sealed class Discovery{
 /// <summary>
 /// byId and loaded hold the same resources; each resource's RegistryIndex must equal its position
 /// in loaded, which Remove relies on.
 /// </summary>
 readonly Dictionary<int,Resource> byId=new Dictionary<int,Resource>();
 /// <summary>
 /// fallbackCursor is the position in loaded where the next sweep resumes; it wraps to zero past
 /// the end.
 /// </summary>
 readonly List<Resource> loaded=new List<Resource>();int fallbackCursor;
 /// <summary>
 /// Ids already offered during the current Gather, so a resource reached by both the sweep and a
 /// physics hit is added once.
 /// </summary>
 readonly HashSet<int> seen=new HashSet<int>();
 readonly Dictionary<string,HashSet<string>> catalog=new Dictionary<string,HashSet<string>>(StringComparer.Ordinal);
 readonly List<Pickable> pickables=new List<Pickable>();readonly List<PickableItem> items=new List<PickableItem>();
 /// <summary>
 /// Physics buffer that starts at 256 and that Gather doubles, up to 4096, while queries come back
 /// full.
 /// </summary>
 Collider[] overlaps=new Collider[256]; public readonly List<Resource> Candidates=new List<Resource>();
 /// <summary>
 /// QuerySaturated is true when the last query filled even the largest buffer, so some colliders
 /// may have been dropped.
 /// </summary>
 public int LoadedCount => loaded.Count; public int PrefabCount => catalog.Count; public bool QuerySaturated { get; private set; }
 public void Clear(){byId.Clear();loaded.Clear();seen.Clear();catalog.Clear();Candidates.Clear();pickables.Clear();items.Clear();Array.Clear(overlaps,0,overlaps.Length);fallbackCursor=0;}
 /// <summary>
 /// Destroyed components and those whose object is not in a valid scene, such as prefab assets, are
 /// ignored.
 /// </summary>
 public void Add(MonoBehaviour component){if(!component||!component.gameObject.scene.IsValid()) return;int id=component.GetInstanceID();Resource existing;
 // The same component already registered is a no-op; a different object under this id has its old
 // entry removed first, so one id never has two entries.
 if(byId.TryGetValue(id,out existing)){if(existing.Component==component)return;Remove(id);}
 var resource=new Resource(component);byId[id]=resource;resource.RegistryIndex=loaded.Count;loaded.Add(resource);
 (component.GetComponent<ResourceLifetime>()??component.gameObject.AddComponent<ResourceLifetime>()).Watch(id);Note(resource.Prefab,resource.Kind);}
 /// <summary>
 /// Removal moves the last entry into the freed slot: with loaded [A,B,C], removing A gives [C,B]
 /// and C.RegistryIndex becomes 0. Removing the last entry just drops it.
 /// </summary>
 public void Remove(int id){Resource existing;if(!byId.TryGetValue(id,out existing))return;byId.Remove(id);int index=existing.RegistryIndex;
 Resource replacement=loaded[loaded.Count-1];loaded[index]=replacement;replacement.RegistryIndex=index;loaded.RemoveAt(loaded.Count-1);
 // The swapped-in entry now sits at index; if the sweep had already passed it, the cursor moves
 // back so it is not skipped. Cursor 5, removal at 2, gives cursor 2.
 if(fallbackCursor>index)fallbackCursor=index;}
 /// <summary>
 /// Creates the kind set on a prefab's first sighting; repeated kinds are absorbed by the set.
 /// </summary>
 void Note(string prefab,string kind){HashSet<string> set;if(!catalog.TryGetValue(prefab,out set))catalog[prefab]=set=new HashSet<string>(StringComparer.Ordinal);set.Add(kind);}
 public void SeedCatalog(){if(!ZNetScene.instance)return;
  foreach(string name in ZNetScene.instance.GetPrefabNames()){var prefab=ZNetScene.instance.GetPrefab(name);if(!prefab)continue;
   // Includes inactive children, and refills the shared scratch lists for each prefab.
   prefab.GetComponentsInChildren(true,pickables);prefab.GetComponentsInChildren(true,items);
   if(pickables.Count!=0)Note(prefab.name,"Pickable");if(items.Count!=0)Note(prefab.name,"PickableItem");}
  pickables.Clear();items.Clear();}
 public void Gather(Vector3 eye,float reach,float now,int mask){Candidates.Clear();seen.Clear();int hits;
  while(true){hits=Physics.OverlapSphereNonAlloc(eye,reach,overlaps,mask,QueryTriggerInteraction.Collide);
   // Grows the buffer while the query fills it: 256 hits into a 256 buffer doubles it to 512 and
   // queries again. Stops once hits are fewer than the length or the length reaches 4096.
   if(hits<overlaps.Length||overlaps.Length>=4096)break;Array.Resize(ref overlaps,overlaps.Length*2);}
  // The sweep inspects at most 256 registered entries per call.
  QuerySaturated=hits==overlaps.Length;int fallbackChecks=Math.Min(256,loaded.Count);
  for(int i=0;i<fallbackChecks && loaded.Count!=0;i++){ if(fallbackCursor>=loaded.Count)fallbackCursor=0;var resource=loaded[fallbackCursor];
   // A destroyed entry is removed without advancing the cursor, because Remove put another entry
   // in this slot. The sweep stops once eight candidates are found.
   if(!resource.Component){Remove(resource.Id);continue;}fallbackCursor++;AddCandidate(resource,eye,reach,now);if(Candidates.Count>=8)break;}
  // Each slot is emptied as it is read, so the buffer keeps no collider references between calls.
  for(int i=0;i<hits;i++){var collider=overlaps[i];overlaps[i]=null;if(!collider)continue;
   Pickable pickable=collider.GetComponentInParent<Pickable>();PickableItem item=collider.GetComponentInParent<PickableItem>();
   if(pickable)Resolve(pickable,eye,reach,now);if(item)Resolve(item,eye,reach,now);
   // When no component is found above the collider, it searches downward instead, from the
   // attached rigidbody's object if there is one, else from the collider's own object.
   if(!pickable&&!item){var visual=collider.attachedRigidbody?collider.attachedRigidbody.gameObject:collider.gameObject;
    visual.GetComponentsInChildren(true,pickables);visual.GetComponentsInChildren(true,items);
    foreach(var value in pickables)Resolve(value,eye,reach,now);foreach(var value in items)Resolve(value,eye,reach,now);}}
  pickables.Clear();items.Clear();}
 /// <summary>
 /// Add may refuse the component, for example when it is not in a valid scene, so the lookup
 /// decides whether it becomes a candidate.
 /// </summary>
 void Resolve(MonoBehaviour component,Vector3 eye,float reach,float now){Add(component);Resource resource;
  if(byId.TryGetValue(component.GetInstanceID(),out resource))AddCandidate(resource,eye,reach,now);}
 /// <summary>
 /// The id is marked seen even when the resource is still waiting out its retry time, so it is
 /// skipped for the rest of this Gather.
 /// </summary>
 void AddCandidate(Resource resource,Vector3 eye,float reach,float now){if(!seen.Add(resource.Id)||resource.RetryAt>now)return;
  // A failure while checking distance postpones this resource for 10 seconds and reports the error
  // instead of stopping the gather.
  try{if(resource.Near(eye,reach,now,out _))Candidates.Add(resource);}
  catch(Exception exception){resource.RetryAt=now+10f;Plugin.Instance?.ReportError("discovery:"+resource.Kind,
   "Could not inspect "+resource.Prefab+"; retrying after 10 seconds.",exception);}}

 bool IsUncataloged(string name)=>!catalog.ContainsKey(name);
 /// <summary>
 /// Yields one row per discovered prefab, sorted ordinally, as name, comma-joined kinds and policy
 /// text; then blacklisted or excluded names never discovered, with kind "unknown" and "(not
 /// discovered)".
 /// </summary>
 public IEnumerable<string> CatalogRows(HashSet<string> blacklist,HashSet<string> exclusions){
  foreach(var pair in catalog.OrderBy(kv=>kv.Key,StringComparer.Ordinal))
   yield return Clean(pair.Key)+"\t"+string.Join(",",pair.Value.OrderBy(k=>k,StringComparer.Ordinal))+"\t"+HarvestPolicy.PrefabStatusText(HarvestPolicy.ForPrefab(pair.Key,blacklist,exclusions));
  foreach(var name in blacklist.Union(exclusions,StringComparer.Ordinal).Where(IsUncataloged).OrderBy(name=>name,StringComparer.Ordinal))
   yield return Clean(name)+"\tunknown\t"+HarvestPolicy.PrefabStatusText(HarvestPolicy.ForPrefab(name,blacklist,exclusions))+" (not discovered)";}
 public void Export(string path,HashSet<string> blacklist,HashSet<string> exclusions){Directory.CreateDirectory(Path.GetDirectoryName(path));
  // Writes a header row followed by the catalog rows, as UTF-8 without a byte-order mark.
  File.WriteAllLines(path,new[]{"prefab\tcomponent\tpolicy"}.Concat(CatalogRows(blacklist,exclusions)),new UTF8Encoding(false));}
 /// <summary>
 /// Tabs and line breaks become spaces so a name cannot break the column or row layout.
 /// </summary>
 static string Clean(string value)=>value.Replace('\t',' ').Replace('\r',' ').Replace('\n',' ');}}
