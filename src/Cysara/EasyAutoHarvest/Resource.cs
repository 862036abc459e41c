/*
 * Per-object view of one harvestable Pickable or PickableItem, plus a component that reports when
 * such objects are destroyed. Resource captures the object's id, prefab name, network view and
 * colliders. Ready says whether the object can be harvested now. Estimate predicts its stack only
 * for the two exact vanilla types, and InventoryAllows checks space for it. Near measures distance
 * from the eye to the closest usable collider. ResourceLifetime keeps watched ids and passes each
 * one to Plugin.ResourceUnloaded when its GameObject is destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Cysara.EasyAutoHarvest.Core;

namespace Cysara.EasyAutoHarvest
{
    internal sealed class Resource
    {
        public readonly MonoBehaviour Component;
        public readonly int Id;
        public readonly string Prefab;
        public readonly string Kind;
        public readonly ZNetView View;
        private readonly Pickable pickable;
        private readonly PickableItem item;
        private readonly List<Collider> colliders = new List<Collider>();
        /// <summary>
        /// Earliest realtime at which Near may rebuild the collider list.
        /// </summary>
        private float refreshAt;
        public float RetryAt;
        public int RegistryIndex;

        public Resource(MonoBehaviour component)
        {
            Component = component;
            Id = component.GetInstanceID();
            pickable = component as Pickable;
            item = component as PickableItem;
            // Any component that is not a Pickable is labeled PickableItem.
            Kind = pickable ? "Pickable" : "PickableItem";
            View = component.GetComponent<ZNetView>();
            // The ZDO's prefab hash gives the registered prefab name. Without a valid view or
            // scene, the object's own name passed through PrefabNames.Canonical is used instead.
            GameObject prefab = View && View.IsValid() && ZNetScene.instance ? ZNetScene.instance.GetPrefab(View.GetZDO().GetPrefab()) : null;
            Prefab = prefab ? prefab.name : PrefabNames.Canonical(component.gameObject.name);
            // The true argument includes inactive children, so colliders that activate later are
            // already listed.
            component.GetComponentsInChildren(true, colliders);
        }

        public bool Ready()
        {
            if (!Component || !Component.isActiveAndEnabled || !View || !View.IsValid())
                return false;
            if (pickable)
            {
                // A picked object, an enabled state other than 1, or no item prefab all mean
                // nothing can be harvested now.
                if (pickable.GetPicked() || pickable.GetEnabled != 1 || !pickable.m_itemPrefab)
                    return false;
                if (pickable.m_tarPreventsPicking)
                {
                    // Tar blocks picking only if the object has a Floating component that reports
                    // being in tar.
                    var floating = Component.GetComponent<Floating>();
                    if (floating && floating.IsInTar())
                        return false;
                }
                return true;
            }
            return item && item.m_itemPrefab && !GameAccess.Picked(item);
        }

        public YieldEstimate Estimate()
        {
            // Derived types can override the vanilla interaction surface.
            // Their ordinary obtaining action remains available, but passive
            // prediction must not bypass that custom behavior.
            if (Component.GetType() != typeof(Pickable) && Component.GetType() != typeof(PickableItem))
                return default;
            ItemDrop drop;
            int count;
            if (pickable)
            {
                // Extra drops or a skill raise make the outcome depend on more than this single
                // stack, so no estimate is given.
                if (!pickable.m_extraDrops.IsEmpty() || pickable.m_pickRaiseSkill != Skills.SkillType.None)
                    return default;
                drop = pickable.m_itemPrefab.GetComponent<ItemDrop>();
                if (!drop)
                    return default;
                // Example: with m_dontScale false, m_amount 1, m_minAmountScaled 2 and ScaleDrops
                // returning 1, count is Math.Max(2, 1) = 2.
                count = pickable.m_dontScale ? pickable.m_amount : Math.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
            }
            else
            {
                drop = item.m_itemPrefab;
                if (!drop)
                    return default;
                count = GameAccess.GetStackSize(item);
            }
            var expected = ExpectedDrop(drop);
            // Stacks are keyed by name, quality and world level, together with count, max stack
            // size and single-item weight.
            return new YieldEstimate(new StackKey(expected.m_shared.m_name, expected.m_quality, expected.m_worldLevel), count,
                expected.m_shared.m_maxStackSize, expected.GetWeight(1));
        }

        public bool InventoryAllows(Inventory inventory, int count)
        {
            var drop = pickable ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : item.m_itemPrefab;
            // Checks space for the same cloned data that Estimate uses, with its world level set
            // to the current one.
            return drop && inventory.CanAddItem(ExpectedDrop(drop), count);
        }

        private static ItemDrop.ItemData ExpectedDrop(ItemDrop drop)
        {
            // A clone is used so that changing the world level never alters the prefab's shared
            // item data.
            var expected = drop.m_itemData.Clone();
            // Passive prediction uses the current world level, not
            // the prefab's compile-time level.
            expected.m_worldLevel = (byte)Game.m_worldLevel;
            return expected;
        }

        public bool Near(Vector3 eye, float reach, float now, out Vector3 target)
        {
            // Starts from the object's position, so with no usable collider the distance is
            // measured to its pivot.
            target = Component.transform.position;
            float best = (target - eye).sqrMagnitude;
            // The collider list is rebuilt at most every five seconds, and only when the object is
            // within reach plus ten metres. For reach 3 that is 13 m, or a squared distance of
            // 169.
            if (now >= refreshAt && best <= (reach + 10f) * (reach + 10f))
            {
                Component.GetComponentsInChildren(true, colliders);
                refreshAt = now + 5f;
            }
            bool touched = false;
            foreach (var collider in colliders)
            {
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger)
                    continue;
                // Only box, sphere, capsule and convex mesh colliders are used;
                // Collider.ClosestPoint supports only these.
                if (!(collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider))
                {
                    var mesh = collider as MeshCollider;
                    if (mesh == null || !mesh.convex)
                        continue;
                }
                var point = collider.ClosestPoint(eye);
                float distance = (point - eye).sqrMagnitude;
                // The first usable collider replaces the pivot distance even if it is farther.
                // After that the nearest point wins.
                if (!touched || distance < best)
                {
                    best = distance;
                    target = point;
                }
                touched = true;
            }
            // A reach of zero or less never counts as near, and the comparison is strict: exactly
            // at reach is out.
            return reach > 0f && best < reach * reach;
        }

        public bool Owns(Collider collider)
            => collider.transform == Component.transform || collider.transform.IsChildOf(Component.transform);
    }

    internal sealed class ResourceLifetime : MonoBehaviour
    {
        /// <summary>
        /// Duplicates are skipped in Watch, so each id is reported once on destroy.
        /// </summary>
        private readonly List<int> ids = new List<int>(2);

        internal void Watch(int id)
        {
            if (!ids.Contains(id))
                ids.Add(id);
        }

        private void OnDestroy()
        {
            foreach (int id in ids)
                Plugin.Instance?.ResourceUnloaded(id);
        }
    }
}
