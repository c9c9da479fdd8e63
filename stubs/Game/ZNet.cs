// Stand-in for the game's network layer (the game can't be had here): one local world whose clock runs
// with the host's frames, and ZDOs (the synced objects) that keep the values, position and portal
// connection set on them. Every ZDO is held locally, so there is no server to ask.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private double m_netTime;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        // The clock starts at zero and advances only with this object's frames, unlike the game,
        // where the server keeps the world time and sends it to clients.
        m_netTime += Time.deltaTime;
    }

    public double GetTimeSeconds() => m_netTime;
}

public struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal
    }
}

public static class ZDOVars
{
    public const string s_tag = "tag";
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private Vector3 m_position;
    private long m_owner;

    public ZDOID m_uid;

    public ZDO(ZDOID uid, Vector3 position, long owner)
    {
        m_uid = uid;
        m_position = position;
        m_owner = owner;
    }

    public Vector3 GetPosition() => m_position;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long owner) => m_owner = owner;

    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, ZDOID value) => m_values[name] = value;

    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections.TryGetValue(type, out ZDOID target) ? target : ZDOID.None;

    /// <summary>
    /// A value stored under a name with one type reads as the default through a getter of another
    /// type, since the stored object must already be of the asked type.
    /// </summary>
    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_portalObjects = new List<ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position, s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Asks the server for a ZDO that isn't loaded; this world holds every ZDO, so there is none to ask.</summary>
    public void RequestZDO(ZDOID id)
    {
    }

    public void AddPortal(ZDO zdo) => m_portalObjects.Add(zdo);

    public List<ZDO> GetPortalList() => m_portalObjects;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while a placement ghost is made, so the ghost gets no ZDO.</summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>Prefabs are assets, not part of the world: they stay inactive.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView nview) ? nview.gameObject : null;
}
