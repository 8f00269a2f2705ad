using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ResinFire;
using UnityEngine;
using Xunit;

// The plugin keeps static state, so the tests run one after another in this one class, and each
// destroys what it made: its plugin too, which stops that plugin's loops.
public class PluginTests : IDisposable
{
    /// <summary>
    /// All tests share this file, and each Load overwrites it with that test's text.
    /// </summary>
    const string ConfigPath = "BepInEx/config/" + ResinFirePlugin.Guid + ".cfg";
    /// <summary>
    /// This prefab name is in both FuelList and RefillList.
    /// </summary>
    const string Listed = "piece_brazierfloor01";
    const string FuelList = "piece_brazierceiling01,piece_brazierfloor01,piece_brazierfloor02,piece_groundtorch_blue,piece_groundtorch_green";
    /// <summary>
    /// The fuel list followed by three torch prefabs; log and file checks compare whole strings, so
    /// the order of names matters.
    /// </summary>
    const string RefillList = FuelList + ",piece_sconce,piece_groundtorch,piece_groundtorchwood";
    readonly List<GameObject> _made = new List<GameObject>();
    readonly StringWriter _log = new StringWriter();
    ItemDrop _resin, _coal;
    ZNetScene _scene;

    public PluginTests()
    {
        // The stub logger writes with Console.WriteLine, so every log line lands in _log; SetOut
        // is process-wide, so each test replaces the previous test's writer.
        Console.SetOut(_log);
        // The flag is looked up by name, so GetField returns null and SetValue throws if the
        // plugin drops or renames it.
        typeof(ResinFirePlugin).GetField("_loggedNotServer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }

    /// <summary>
    /// Destroying the manager also marks its components destroyed, and the stub clock then drops
    /// their waiting coroutines.
    /// </summary>
    public void Dispose() => _made.ForEach(UnityEngine.Object.Destroy);

    GameObject Make(string name)
    {
        var go = new GameObject(name);
        _made.Add(go);
        return go;
    }

    // As the loader loads it, with this text saved in its config file first.
    void Load(string config = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // An empty text gives the stub no keys, so every Bind falls back to its default.
        File.WriteAllText(ConfigPath, config);
        // The object is active, so the plugin's Awake runs inside AddComponent.
        Make("BepInEx_Manager").AddComponent<ResinFirePlugin>();
    }

    // A world load. Its inactive prefabs: a listed fire and one that no list names, both on Coal, and a
    // listed prefab without a Fireplace; the other listed prefabs are missing.
    void World(bool server = true)
    {
        Make("ZNet").AddComponent<ZNet>().m_isServer = server;
        var db = Make("ObjectDB").AddComponent<ObjectDB>();
        _scene = Make("ZNetScene").AddComponent<ZNetScene>();
        (_resin, _coal) = (Item(db, "Resin"), Item(db, "Coal"));
        foreach (var name in new[] { "piece_brazierceiling01", Listed, "piece_bonfire" })
        {
            var go = Make(name);
            // Deactivated before components are added, so no prefab component wakes; only the
            // clones that Fire activates do.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            // Left without a Fireplace so the plugin's "no Fireplace component" warning fires.
            if (name != "piece_brazierceiling01")
            {
                var fire = go.AddComponent<Fireplace>();
                fire.m_fuelItem = _coal;
                fire.m_maxFuel = 6f;
            }
            _scene.m_prefabs.Add(go);
        }
    }

    ItemDrop Item(ObjectDB db, string name)
    {
        var go = Make(name);
        db.m_items.Add(go);
        var item = go.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = name;
        return item;
    }

    Fireplace Prefab(string name) => _scene.GetPrefab(name).GetComponent<Fireplace>();

    Fireplace Fire(string prefab, float fuel, float x = 0f)
    {
        // The clone copies the inactive prefab, so it stays inactive until SetActive below.
        var go = UnityEngine.Object.Instantiate(_scene.GetPrefab(prefab));
        _made.Add(go);
        go.transform.position = new Vector3(x, 0f, 0f);
        go.SetActive(true);
        // Must follow SetActive: the ZDO is created in ZNetView.Awake, and before that GetZDO
        // returns null.
        go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, fuel);
        return go.GetComponent<Fireplace>();
    }

    /// <summary>
    /// The chest is active, so its Inventory exists as soon as AddComponent returns; the ZNetView
    /// comes first because Container.IsOwner reads it.
    /// </summary>
    Container Chest(int count, float x, string item = "Resin")
    {
        var go = Make("piece_chest_wood");
        go.transform.position = new Vector3(x, 0f, 0f);
        go.AddComponent<ZNetView>();
        var chest = go.AddComponent<Container>();
        chest.GetInventory().AddItem(item, count);
        return chest;
    }

    static string[] Saved() => File.ReadAllLines(ConfigPath);
    /// <summary>
    /// A fire whose fuel key was never set reads as 0.
    /// </summary>
    static float Fuel(Fireplace f) => f.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    static int Left(Container c) => c.GetInventory().CountItems("Resin", -1, false);

    [Fact]
    public void Load_WritesDefaultsReadsSavedValuesAndLogsTheLists()
    {
        // Radius is saved as 12, so the log must report 12m and the file must keep it, while the
        // unsaved Interval and Enabled are written with their defaults; bool is saved as "True" by
        // Convert.ToString.
        Load("[3 - Auto refill]\nRadius = 12\n");

        var log = _log.ToString();
        Assert.Contains("[Info   :ResinFire] ResinFire 1.2.1 loaded. fuel=Resin, radius=12m", log);
        Assert.Contains("fuel prefabs   : " + FuelList.Replace(",", ", "), log);
        Assert.Contains("refill prefabs : " + RefillList.Replace(",", ", "), log);
        Assert.Contains("Radius = 12", Saved());
        Assert.Contains("Interval = 5", Saved());
        Assert.Contains("Enabled = True", Saved());
    }

    [Fact]
    public void Migration_ReplacesThe110DefaultListsAndKeepsOthers()
    {
        // A FuelPrefabs holding exactly these two names is expected to become the full FuelList,
        // while a RefillPrefabs of only piece_sconce must stay as saved.
        Load("[2 - Fuel]\nFuelPrefabs = piece_brazierceiling01,piece_brazierfloor01\n[3 - Auto refill]\nRefillPrefabs = piece_sconce\n");
        Assert.Contains("FuelPrefabs = " + FuelList, Saved());
        Assert.Contains("RefillPrefabs = piece_sconce", Saved());

        // The reverse case: a custom fuel list stays, and the two-brazier refill list is replaced
        // by RefillList.
        Load("[2 - Fuel]\nFuelPrefabs = piece_bonfire\n[3 - Auto refill]\nRefillPrefabs = piece_brazierceiling01,piece_brazierfloor01,piece_sconce,piece_groundtorch,piece_groundtorchwood\n");
        Assert.Contains("FuelPrefabs = piece_bonfire", Saved());
        Assert.Contains("RefillPrefabs = " + RefillList, Saved());
    }

    [Fact]
    public void LiveFuelSwap_GivesListedFiresTheFuelItemAsTheyWake()
    {
        Load();
        World();

        // There is no Advance, so the swap has to happen as the clone wakes; the unlisted bonfire
        // and the prefab itself still burn Coal.
        Assert.Same(_resin, Fire(Listed, 1f).m_fuelItem);
        Assert.Same(_coal, Fire("piece_bonfire", 1f).m_fuelItem);
        Assert.Same(_coal, Prefab(Listed).m_fuelItem);
    }

    [Fact]
    public void UnknownFuelItem_ChangesNoFireAndNoPrefab()
    {
        // ObjectDB holds no item by this name.
        Load("[2 - Fuel]\nFuelItem = Nope\n");
        World();
        var fire = Fire(Listed, 1f);
        Time.Advance(5f);

        Assert.Same(_coal, fire.m_fuelItem);
        Assert.Same(_coal, Prefab(Listed).m_fuelItem);
    }

    [Fact]
    public void PrefabFuelSwap_OnEachNewSceneWarnsAboutMissingOrFireless()
    {
        Load();
        World();
        // The prefab check comes only after five seconds of game clock.
        Time.Advance(5f);

        var log = _log.ToString();
        Assert.Contains("[Warning:ResinFire] Prefab 'piece_brazierceiling01' has no Fireplace component.", log);
        Assert.Contains("[Info   :ResinFire] 'piece_brazierfloor01' now burns Resin (was Coal).", log);
        Assert.Contains("[Warning:ResinFire] Prefab 'piece_groundtorch_blue' not found.", log);
        Assert.Same(_resin, Prefab(Listed).m_fuelItem);

        // A new world brings a new ZNetScene whose prefabs start on Coal again and a new _resin,
        // so this shows the swap is redone for each scene.
        World();
        Time.Advance(5f);
        Assert.Same(_resin, Prefab(Listed).m_fuelItem);
    }

    [Fact]
    public void AutoRefill_TakesTheMissingFuelInWholeUnitsFromANearbyChest()
    {
        Load();
        World();
        // Fuel 2.3 of 6 lacks 3.7, which rounds up to 4 whole Resin; 7 minus 4 leaves 3, and
        // AddFuel caps fuel at 6.
        var fire = Fire(Listed, 2.3f);
        var chest = Chest(7, 10f);
        Time.Advance(5f);

        Assert.Equal(6f, Fuel(fire));
        Assert.Equal(3, Left(chest));

        // The chest now holds two stacks, 3 then 5; fuel 1 lacks 5, but only the first stack's 3
        // are taken, giving fuel 4 and leaving the stack of 5.
        chest.GetInventory().AddItem("Resin", 5);
        fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 1f);
        Time.Advance(5f);
        Assert.Equal(4f, Fuel(fire));
        Assert.Equal(5, Left(chest));
    }

    [Fact]
    public void Refill_UsesChestsInTurnAndLeavesFarInactiveAndOpenOnesAlone()
    {
        Load();
        World();
        // Needs 4: far sits beyond the radius, inactive is switched off, and open is in use and
        // owned by peer 2; so first gives its 1 and second gives 3, from 9 down to 6.
        var fire = Fire(Listed, 2f);
        var far = Chest(9, 31f);
        var inactive = Chest(9, 1f);
        inactive.gameObject.SetActive(false);
        var open = Chest(9, 1f);
        open.m_inUse = true;
        open.GetComponent<ZNetView>().GetZDO().m_owner = 2;
        var first = Chest(1, 1f);
        var second = Chest(9, 1f);
        Time.Advance(5f);

        Assert.Equal(6f, Fuel(fire));
        Assert.Equal(new[] { 9, 9, 9, 0, 6 }, new[] { far, inactive, open, first, second }.Select(Left));
    }

    [Fact]
    public void Refill_LeavesFullOffAndInfiniteFiresAndLogsWhyInVerbose()
    {
        Load("[4 - Diagnostics]\nVerbose = true\n");
        World();
        var full = Fire(Listed, 6f);
        var off = Fire(Listed, 1f);
        off.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_state, 0);
        var infinite = Fire(Listed, 1f);
        infinite.m_infiniteFuel = true;
        var chest = Chest(9, 1f);
        // This fire's only chest holds Coal, and the fire at -200 has no chest at all, which gives
        // the two "in range" reasons.
        Fire(Listed, 1f, 200f);
        Chest(9, 201f, "Coal");
        Fire(Listed, 1f, -200f);
        Time.Advance(5f);

        Assert.Equal(new[] { 6f, 1f, 1f }, new[] { full, off, infinite }.Select(Fuel));
        Assert.Equal(9, Left(chest));
        var log = _log.ToString();
        Assert.Contains("piece_brazierfloor01: skipped (switched off)", log);
        Assert.Contains("piece_brazierfloor01: skipped (infinite fuel)", log);
        Assert.Contains("piece_brazierfloor01: skipped (no Resin in range)", log);
        Assert.Contains("piece_brazierfloor01: skipped (no containers in range)", log);
        Assert.DoesNotContain("(full)", log);
        Assert.Contains("cycle: targets=5 empty=4 refilled=0 containers=2", log);
    }

    [Fact]
    public void NotTheServer_RefillsNothingAndSaysSoOnce()
    {
        Load();
        World(server: false);
        var fire = Fire(Listed, 1f);
        Chest(9, 1f);
        // Eleven seconds spans more than one cycle, yet the message must appear on exactly one
        // line.
        Time.Advance(11f);

        Assert.Equal(1f, Fuel(fire));
        Assert.Single(_log.ToString().Split('\n'), line => line.Contains("Not the server"));
    }

    [Fact]
    public void Disabled_ChangesNoPrefabAndRefillsNothing()
    {
        Load("[1 - General]\nEnabled = false\n");
        World();
        var fire = Fire(Listed, 1f);
        var chest = Chest(9, 1f);
        Time.Advance(11f);

        Assert.Same(_coal, Prefab(Listed).m_fuelItem);
        Assert.Same(_coal, fire.m_fuelItem);
        Assert.Equal(1f, Fuel(fire));
        Assert.Equal(9, Left(chest));
    }

    [Fact]
    public void DestroyedChest_IsDroppedAndNoLongerDrawnFrom()
    {
        Load("[4 - Diagnostics]\nVerbose = true\n");
        World();
        var fire = Fire(Listed, 1f);
        // Destroying the GameObject also marks the Container destroyed, so it compares equal to
        // null and the cycle counts no containers.
        UnityEngine.Object.Destroy(Chest(9, 1f).gameObject);
        Time.Advance(5f);

        Assert.Equal(1f, Fuel(fire));
        Assert.Contains("cycle: targets=1 empty=1 refilled=0 containers=0", _log.ToString());
    }
}
