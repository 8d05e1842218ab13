// Stand-in for the game's network layer, kept in one process: the session (ZNet), the object scene (ZNetScene),
// network views and their shared data objects (ZDO).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDO
{
    static long s_nextUid;
    public readonly long m_uid = ++s_nextUid;
    public readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool m_persistent;
    internal bool m_valid = true;

    public ZDO(int prefab, Vector3 position, Quaternion rotation) { m_prefab = prefab; m_position = position; m_rotation = rotation; m_owner = ZNet.instance ? ZNet.instance.GetUID() : 0; }
    public bool IsValid() => m_valid;
    public bool IsOwner() => ZNet.instance && m_owner == ZNet.instance.GetUID();
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public bool m_isDedicated;
    [NonSerialized] bool m_localAdmin;
    [NonSerialized] readonly long m_uid = DateTime.Now.Ticks;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public long GetUID() => m_uid;
    /// <summary>What the server tells this peer about its place on the admin list.</summary>
    public void SetLocalPlayerAdmin(bool admin) { m_localAdmin = admin; }
    public bool LocalPlayerIsAdminOrHost() => m_localAdmin || (m_isServer && !m_isDedicated);
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The data a new view takes over instead of making its own, when the scene creates an object from the network or a save.</summary>
    public static ZDO m_initZDO;
    /// <summary>Set while a view-less copy such as a placement ghost is made.</summary>
    public static bool m_forceDisableInit;
    public bool m_persistent;
    [NonSerialized] ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = m_initZDO ?? new ZDO(Utils.GetPrefabName(gameObject.name).GetStableHashCode(), transform.position, transform.rotation);
        m_initZDO = null;
        m_zdo.m_persistent = m_persistent;
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }
    private void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo); }
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    internal void ResetZDO() { if (m_zdo != null) m_zdo.m_valid = false; m_zdo = null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    [NonSerialized] public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);

    /// <summary>Makes the object a ZDO stands for, as when a save or another peer brings it in.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>Removes a networked object and its data from the world.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) { m_instances.Remove(view.GetZDO()); view.ResetZDO(); }
        UnityEngine.Object.Destroy(go);
    }
}
