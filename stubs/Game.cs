// Stand-in for the game's classes, which can't be had here (the game, its network and its server are
// not rebuilt): plain versions with only the members that the plugin, the start and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ZDOVars
{
    public const string s_state = "state", s_fuel = "fuel";
}

// An object's network data: int and float values by key, and the peer that owns it.
public class ZDO
{
    readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
    readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
    public long m_owner;

    public int GetInt(string key, int defaultValue) => _ints.TryGetValue(key, out var v) ? v : defaultValue;
    public float GetFloat(string key, float defaultValue) => _floats.TryGetValue(key, out var v) ? v : defaultValue;
    public void Set(string key, int value) => _ints[key] = value;
    public void Set(string key, float value) => _floats[key] = value;
}

public class ZNetView : MonoBehaviour
{
    public const long ThisPeer = 1;
    ZDO _zdo;

    void Awake() => _zdo = new ZDO { m_owner = ThisPeer };

    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo.m_owner == ThisPeer;
    public void ClaimOwnership() => _zdo.m_owner = ThisPeer;
    public ZDO GetZDO() => _zdo;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    public bool m_isServer;

    void Awake() => instance = this;

    public bool IsServer() => m_isServer;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public void AddItem(string name, int stack) =>
        _items.Add(new ItemDrop.ItemData { m_shared = { m_name = name }, m_stack = stack });

    public int CountItems(string name, int quality, bool matchWorldLevel) =>
        _items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public ItemDrop.ItemData GetItem(string name, int quality, bool isPrefabName) =>
        _items.FirstOrDefault(i => i.m_shared.m_name == name);

    // Takes amount from that stack, dropping it when empty; a stack that holds fewer gives nothing.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) _items.Remove(item);
        return true;
    }
}

public class Container : MonoBehaviour
{
    public bool m_inUse;
    Inventory _inventory;

    void Awake() => _inventory = new Inventory();

    public bool IsOwner() => GetComponent<ZNetView>().IsOwner();
    public bool IsInUse() => m_inUse;
    public Inventory GetInventory() => _inventory;
}

// Keeps its fuel and on/off state in its ZDO.
public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel;
    public bool m_infiniteFuel;

    void Awake() { }

    public void AddFuel(float fuel)
    {
        var zdo = GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_fuel, Math.Min(m_maxFuel, zdo.GetFloat(ZDOVars.s_fuel, 0f) + fuel));
    }
}
