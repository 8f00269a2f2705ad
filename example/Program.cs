// The start: does the mod loader's part (it loads the plugin) and the game's part (a world with fires
// and chests, and the game clock), no more. The config is BepInEx/config/ under the working directory.
using System;
using ResinFire;
using UnityEngine;

// The loader, at game start.
new GameObject("BepInEx_Manager").AddComponent<ResinFirePlugin>();

// A world load: the server, the item database and the scene's prefabs, which stay inactive.
new GameObject("ZNet").AddComponent<ZNet>().m_isServer = true;
var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
var resin = Item("Resin");
var coal = Item("Coal");
foreach (var name in "piece_brazierceiling01,piece_brazierfloor01,piece_brazierfloor02,piece_groundtorch_blue,piece_groundtorch_green".Split(','))
    Prefab(name, coal, 6f);
foreach (var name in "piece_sconce,piece_groundtorch,piece_groundtorchwood".Split(','))
    Prefab(name, resin, 4f);
Prefab("piece_bonfire", coal, 10f);
Time.Advance(5f);

// Pieces the game spawns from those prefabs, and chests: two within 30 m, one beyond.
var fires = new[] { Spawn("piece_brazierfloor01", 0f, 2.3f), Spawn("piece_groundtorch", 5f, 1f), Spawn("piece_bonfire", 2f, 3f) };
var chests = new[] { Chest(10f, 5), Chest(-20f, 10), Chest(50f, 10) };
Time.Advance(11f);

foreach (var f in fires)
    Console.WriteLine($"{f.gameObject.name}: burns {f.m_fuelItem.m_itemData.m_shared.m_name}, fuel {f.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f):0.##} of {f.m_maxFuel}");
foreach (var c in chests)
    Console.WriteLine($"chest at x={c.transform.position.x}: {c.GetInventory().CountItems("Resin", -1, false)} Resin left");

ItemDrop Item(string name)
{
    var go = new GameObject(name);
    db.m_items.Add(go);
    var item = go.AddComponent<ItemDrop>();
    item.m_itemData.m_shared.m_name = name;
    return item;
}

void Prefab(string name, ItemDrop fuel, float maxFuel)
{
    var go = new GameObject(name);
    go.SetActive(false);
    var fire = go.AddComponent<Fireplace>();
    fire.m_fuelItem = fuel;
    fire.m_maxFuel = maxFuel;
    go.AddComponent<ZNetView>();
    scene.m_prefabs.Add(go);
}

Fireplace Spawn(string prefab, float x, float fuel)
{
    var go = UnityEngine.Object.Instantiate(scene.GetPrefab(prefab));
    go.transform.position = new Vector3(x, 0f, 0f);
    go.SetActive(true);
    go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fuel);
    return go.GetComponent<Fireplace>();
}

Container Chest(float x, int resin)
{
    var go = new GameObject("piece_chest_wood");
    go.transform.position = new Vector3(x, 0f, 0f);
    go.AddComponent<ZNetView>();
    var chest = go.AddComponent<Container>();
    chest.GetInventory().AddItem("Resin", resin);
    return chest;
}
