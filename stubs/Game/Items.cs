// Stands in for the game: harvestable resources, item drops, the inventory, wards and the world's
// drop rate, written from what the plug-in and the host call. It is not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    private void Awake() => instance = this;
    // The world's resource rate is 1, so drops keep their amount.
    public int ScaleDrops(GameObject drop, int amount) => amount;
    public int ScaleDrops(ItemDrop.ItemData drop, int amount) => amount;
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> m_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    /// <summary>A drop in the world holds its own item, of the world's current level.</summary>
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_itemData.m_worldLevel = Game.m_worldLevel;
        m_instances.Add(this);
    }

    private void OnDestroy() => m_instances.Remove(this);

    /// <summary>Places a stack of the prefab's item at position.</summary>
    public static void DropItem(GameObject prefab, Vector3 position, int stack)
    {
        var drop = Instantiate(prefab);
        drop.transform.position = position;
        drop.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetWeight(int stack) => m_shared.m_weight * stack;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
        }
    }
}

/// <summary>Width by height slots; stacks of one name, quality and world level up to the item's stack size.</summary>
public class Inventory(int width, int height)
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public int GetEmptySlots() => width * height - m_inventory.Count;
    public float GetTotalWeight() => m_inventory.Sum(item => item.GetWeight(item.m_stack));
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool CanAddItem(ItemDrop.ItemData item, int stack) =>
        Stacks(item).Sum(other => item.m_shared.m_maxStackSize - other.m_stack) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack))
            return false;
        int left = item.m_stack;
        foreach (var stack in Stacks(item))
        {
            int moved = Math.Min(left, item.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        for (; left > 0; left -= item.m_shared.m_maxStackSize)
        {
            var slot = item.Clone();
            slot.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(slot);
        }
        return true;
    }

    private List<ItemDrop.ItemData> Stacks(ItemDrop.ItemData item) => m_inventory.Where(other => other.m_shared.m_name == item.m_shared.m_name
        && other.m_quality == item.m_quality && other.m_worldLevel == item.m_worldLevel).ToList();
}

/// <summary>No resource here has extra drops.</summary>
public class DropTable
{
    public bool IsEmpty() => true;
}

public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1, m_minAmountScaled = 1;
    public bool m_dontScale, m_tarPreventsPicking;
    public DropTable m_extraDrops = new DropTable();
    public Skills.SkillType m_pickRaiseSkill;
    public int GetEnabled { get; set; } = 1;
    private bool m_picked;

    /// <summary>The game's own set-up has nothing to do here; the plug-in patches it to find the resource.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }

    public bool GetPicked() => m_picked;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (m_picked || GetEnabled != 1)
            return false;
        RPC_Pick();
        return true;
    }

    private void RPC_Pick()
    {
        m_picked = true;
        Drop(m_itemPrefab, m_dontScale ? m_amount : Math.Max(m_minAmountScaled, Game.instance.ScaleDrops(m_itemPrefab, m_amount)));
    }

    private void Drop(GameObject prefab, int stack) => ItemDrop.DropItem(prefab, transform.position, stack);
}

public class PickableItem : MonoBehaviour, Interactable
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;
    private bool m_picked;

    /// <summary>The game's own set-up has nothing to do here; the plug-in patches it to find the resource.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }

    private int GetStackSize() => Game.instance.ScaleDrops(m_itemPrefab.m_itemData, m_stack);

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (m_picked)
            return false;
        RPC_Pick(character);
        return true;
    }

    /// <summary>The item goes into the character's inventory when it fits, else onto the ground; then this leaves the world.</summary>
    private void RPC_Pick(Humanoid character)
    {
        var item = m_itemPrefab.m_itemData.Clone();
        item.m_stack = GetStackSize();
        item.m_worldLevel = Game.m_worldLevel;
        if (!character.GetInventory().AddItem(item))
            Drop(item.m_stack);
        m_picked = true;
        Destroy(gameObject);
    }

    private void Drop(int stack) => ItemDrop.DropItem(m_itemPrefab.gameObject, transform.position, stack);
}

public class Floating : MonoBehaviour
{
    public bool IsInTar() => false;
}

/// <summary>A ward: points within its radius are denied to the local player.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 5f;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !m_allAreas.Any(area => area.isActiveAndEnabled && (point - area.transform.position).magnitude <= area.m_radius + radius);
}
