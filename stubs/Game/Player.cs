// Stands in for the game: the player, the HUD and the console, written from what the plug-in and the
// host call. It is not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface IDoodadController
{
}

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() => m_inventory;

    /// <summary>Leaves a console line, so a run and a test can see the animation play.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoInteractAnimation(GameObject target) => Console.WriteLine(name + " plays the interact animation at " + target.name);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static bool m_enableAutoPickup = true;
    public float m_maxInteractDistance = 5f, m_autoPickupRange = 2f, m_maxCarryWeight = 300f;
    private int m_interactMask = ~0;
    private float m_lastHoverInteractTime;
    // Of the player's states only death is kept; the others stay off.
    public bool m_dead;

    private void Awake() => m_localPlayer = this;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.V) && TakeInput())
        {
            m_enableAutoPickup = !m_enableAutoPickup;
            Message(MessageHud.MessageType.TopLeft, "Auto-pickup " + (m_enableAutoPickup ? "on" : "off"));
        }
        // E harvests by hand: the nearest interactable within reach.
        if (Input.GetKeyDown(KeyCode.E) && TakeInput())
        {
            var hits = new Collider[64];
            int count = Physics.OverlapSphereNonAlloc(GetEyePoint(), m_maxInteractDistance, hits, m_interactMask, QueryTriggerInteraction.Collide);
            var nearest = hits.Take(count).Where(hit => hit.GetComponentInParent<Interactable>() != null)
                .OrderBy(hit => (hit.ClosestPoint(GetEyePoint()) - GetEyePoint()).sqrMagnitude).FirstOrDefault();
            if (nearest)
                Interact(nearest.gameObject, false, false);
        }
        if (m_enableAutoPickup)
            AutoPickup(Time.deltaTime);
    }

    /// <summary>Item drops within m_autoPickupRange go into the inventory when they fit, and leave the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        foreach (var drop in ItemDrop.m_instances.ToArray())
            if ((drop.transform.position - transform.position).magnitude <= m_autoPickupRange && m_inventory.AddItem(drop.m_itemData))
                Destroy(drop.gameObject);
    }

    private void Interact(GameObject go, bool hold, bool alt)
    {
        m_lastHoverInteractTime = Time.realtimeSinceStartup;
        var interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null && interactable.Interact(this, hold, alt))
            DoInteractAnimation(go);
    }

    public void Message(MessageHud.MessageType type, string text) => Console.WriteLine("[" + type + "] " + text);
    public Vector3 GetEyePoint() => transform.position + new Vector3(0f, 1.5f, 0f);
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    /// <summary>
    /// Input is always taken here; in the game, TakeInput refuses it while the console, chat or a
    /// menu holds the keyboard.
    /// </summary>
    private bool TakeInput() => true;
    public bool IsDead() => m_dead;
    /// <summary>
    /// These checks give fixed values here, while the game's versions report the player's current
    /// state.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool InIntro() => false;
    public bool InAttack() => false;
    public bool InDodge() => false;
    public bool InPlaceMode() => false;
    public IDoodadController GetDoodadController() => null;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() => instance = this;
    public static bool InRadial() => false;
}

public class MessageHud
{
    public enum MessageType { TopLeft }
}

public class Skills
{
    public enum SkillType { None }
}

/// <summary>The game's console: the first word of a typed line picks the command.</summary>
public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleEvent> commands = new Dictionary<string, ConsoleEvent>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        /// <summary>
        /// The description and onlyServer are ignored here; in the game, the description is listed
        /// by the help command.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool onlyServer = false) => commands[command] = action;
    }

    public class ConsoleEventArgs(string[] words, Terminal context)
    {
        public int Length => words.Length;
        public string this[int index] => words[index];
        public Terminal Context => context;
    }

    public void TryRunCommand(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        if (commands.TryGetValue(words[0], out var action))
            action(new ConsoleEventArgs(words, this));
        else
            AddString("Unknown command: " + words[0]);
    }

    public void AddString(string text) => Console.WriteLine(text);
}
