// Stand-in for the game's characters, inventory, items and build pieces (the game can't be had here):
// placement through a ghost, TryPlacePiece and PlacePiece; a trip that moves the player to its target
// once an 8-second load timer in UpdateTeleport runs out; messages printed to the console.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;

    /// <summary>Tints the ghost; nothing is drawn here.</summary>
    public void SetInvalidPlacementHeightlight(bool enabled)
    {
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            Ammo,
            AmmoNonEquipable
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_weight;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
        }

        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public float m_durability;
        public int m_stack = 1;

        /// <summary>Gear, ammo and food can be put on or in hand; materials and loose ammo can't.</summary>
        public bool IsEquipable() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Ammo || m_shared.m_itemType == ItemType.Consumable;

        public float GetWeight(int worldLevel = -1) => m_shared.m_weight * m_stack;

        public float GetMaxDurability() => m_shared.m_maxDurability;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public void RemoveAll() => m_inventory.Clear();

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (var item in m_inventory)
        {
            weight += item.GetWeight();
        }
        return weight;
    }

    public bool IsTeleportable() => m_inventory.TrueForAll(item => item.m_shared.m_teleportable);
}

public class Character : MonoBehaviour
{
    protected SEMan m_seman;

    public SEMan GetSEMan() => m_seman;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Refuses items that can't be teleported, unless the portal allows all items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems)
    {
        return allowAllItems || m_inventory.IsTeleportable();
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid
    }

    private const float BaseCarryWeight = 300f;
    private const float TeleportLoadTime = 8f;
    private static long s_nextPlayerID = 1;

    public static Player m_localPlayer;

    private long m_playerID;
    private string m_playerName = "";
    private Piece m_buildPiece;
    private Vector3 m_placementPoint;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;

    private void Awake()
    {
        m_playerID = s_nextPlayerID++;
        m_seman = new SEMan(this);
    }

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
        m_seman.Update(Time.deltaTime);
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerName(string playerName) => m_playerName = playerName;
    public bool IsTeleporting() => m_teleporting;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    /// <summary>
    /// The message type is ignored and the text goes to the console with the player's name in
    /// front, unlike the game, which shows it on the HUD at the place the type names.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{m_playerName}] {msg}");

    /// <summary>Base carry weight plus what active effects add or take away.</summary>
    public float GetMaxCarryWeight()
    {
        float weight = BaseCarryWeight;
        foreach (var effect in m_seman.GetStatusEffects())
        {
            if (effect is SE_Stats stats)
            {
                weight += stats.m_addMaxCarryWeight;
            }
        }
        return weight;
    }

    /// <summary>Picks the piece to build and where the player aims; the ghost follows on the next UpdatePlacementGhost.</summary>
    public void SetPlacement(Piece piece, Vector3 point)
    {
        if (piece != m_buildPiece && m_placementGhost != null)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        m_buildPiece = piece;
        m_placementPoint = point;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_buildPiece == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(m_buildPiece.gameObject, m_placementPoint, Quaternion.identity);
            m_placementGhost.SetActive(true);
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.transform.position = m_placementPoint;
        m_placementStatus = PlacementStatus.Valid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null)
        {
            Message(MessageHud.MessageType.Center, "Invalid placement");
            return false;
        }
        return PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        // The piece is only spawned where the ghost stood, with no cost taken and no effect
        // played.
        Instantiate(piece.gameObject, pos, rot).SetActive(true);
        return true;
    }

    /// <summary>
    /// Only the position is kept: rot and distantTeleport are ignored, so after the trip the player
    /// faces as before, unlike the game, which also turns the player to the target rotation. A
    /// second call during a trip returns false and keeps the first target.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting)
        {
            return false;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        return true;
    }

    /// <summary>Moves the player to the target once the load timer reaches 8 seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer >= TeleportLoadTime)
        {
            transform.position = m_teleportTargetPos;
            m_teleporting = false;
        }
    }
}
