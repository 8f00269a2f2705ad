/*
 * Makes chosen fire pieces burn a configured item and, on the server, tops chosen fire pieces up
 * from nearby containers. Harmony postfixes on the Fireplace and Container Awake methods gather
 * live instances into static lists and set the fuel item on new fires. One coroutine reapplies the
 * fuel item to the scene prefabs each time a new ZNetScene appears. A second coroutine wakes every
 * Interval seconds, prunes destroyed entries and calls Refill on each fire. Refill claims
 * ownership, reads the missing fuel from the ZDO, pulls items out of containers in range and adds
 * them to the fire. The prefab lists and the radius are read once in Awake, so later edits to them
 * are not seen by the parsed sets or by the squared radius.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ResinFire
{
    [BepInPlugin(Guid, Name, Version)]
    public class ResinFirePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "obsavan.valheim.resinfire";
        public const string Name = "ResinFire";
        public const string Version = "1.2.1";

        private const string DefaultFuelPrefabs =
            "piece_brazierceiling01,piece_brazierfloor01,piece_brazierfloor02,piece_groundtorch_blue,piece_groundtorch_green";
        /// <summary>
        /// Holds every fuel prefab plus three more pieces, which are refilled but keep their own
        /// fuel item.
        /// </summary>
        private const string DefaultRefillPrefabs =
            "piece_brazierceiling01,piece_brazierfloor01,piece_brazierfloor02,piece_groundtorch_blue,piece_groundtorch_green,piece_sconce,piece_groundtorch,piece_groundtorchwood";

        // A 1.1.0 user already has these values saved in the lists. Configs that still hold
        // the 1.1.0 default text are replaced with the new defaults.
        private const string V110FuelPrefabs = "piece_brazierceiling01,piece_brazierfloor01";
        /// <summary>
        /// Compared as exact text, so a list the user edited in any way, even only reordered, is
        /// kept as it is.
        /// </summary>
        private const string V110RefillPrefabs =
            "piece_brazierceiling01,piece_brazierfloor01,piece_sconce,piece_groundtorch,piece_groundtorchwood";

        static ManualLogSource _log;

        // ---- config ----
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<string> _fuelItemName;
        static ConfigEntry<string> _fuelPrefabs;
        static ConfigEntry<string> _refillPrefabs;
        static ConfigEntry<float> _radius;
        static ConfigEntry<float> _interval;
        static ConfigEntry<bool> _verbose;

        /// <summary>
        /// Cached fuel item. It stays null until ObjectDB exists and the configured name resolves,
        /// and it is re-resolved for each new scene.
        /// </summary>
        static ItemDrop _fuelItem;
        /// <summary>
        /// Compared against sqrMagnitude so no square root is needed per container; the default 30
        /// m gives 900.
        /// </summary>
        static float _radiusSqr;
        /// <summary>
        /// Makes sure the not-server notice is logged at most once per process.
        /// </summary>
        static bool _loggedNotServer;

        /// <summary>
        /// Filled by the Awake postfixes. Destroyed objects stay in these lists until PruneLists
        /// drops them through Unity's null check.
        /// </summary>
        static readonly List<Fireplace> Fireplaces = new List<Fireplace>();
        static readonly List<Container> Containers = new List<Container>();

        /// <summary>
        /// Case-insensitive, so config entries match prefab names regardless of letter case.
        /// </summary>
        static readonly HashSet<string> FuelTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> RefillTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Awake()
        {
            _log = Logger;

            _enabled = Config.Bind("1 - General", "Enabled", true, "Turn the whole plugin on or off.");

            _fuelItemName = Config.Bind("2 - Fuel", "FuelItem", "Resin",
                "Item prefab the pieces in FuelPrefabs burn. Use 'Coal' to get vanilla behaviour back.");
            _fuelPrefabs = Config.Bind("2 - Fuel", "FuelPrefabs", DefaultFuelPrefabs,
                "Comma separated prefabs whose fuel item is replaced.");
            _refillPrefabs = Config.Bind("3 - Auto refill", "RefillPrefabs", DefaultRefillPrefabs,
                "Comma separated prefabs that refill themselves from nearby containers.");

            // One-off migration of 1.1.0 config values, before the lists below are parsed.
            if (_fuelPrefabs.Value == V110FuelPrefabs) _fuelPrefabs.Value = DefaultFuelPrefabs;
            // Runs before ParseList below so the parsed sets see the replacement defaults;
            // assigning Value also writes it back to the config.
            if (_refillPrefabs.Value == V110RefillPrefabs) _refillPrefabs.Value = DefaultRefillPrefabs;

            _radius = Config.Bind("3 - Auto refill", "Radius", 30f,
                new ConfigDescription("Search radius for containers, in meters.",
                    new AcceptableValueRange<float>(1f, 100f)));
            _interval = Config.Bind("3 - Auto refill", "Interval", 5f,
                new ConfigDescription("Seconds between refill checks.",
                    new AcceptableValueRange<float>(1f, 60f)));

            _verbose = Config.Bind("4 - Diagnostics", "Verbose", false,
                "Log a summary every cycle and the reason each fire was skipped.");

            ParseList(_fuelPrefabs.Value, FuelTargets);
            ParseList(_refillPrefabs.Value, RefillTargets);
            _radiusSqr = _radius.Value * _radius.Value;

            // Applies only the patch attributes declared on this class, which are the two Awake
            // postfixes.
            new Harmony(Guid).CreateClassProcessor(typeof(ResinFirePlugin)).Patch();

            StartCoroutine(PrefabLoop());
            StartCoroutine(RefillLoop());

            Logger.LogInfo($"{Name} {Version} loaded. fuel={_fuelItemName.Value}, radius={_radius.Value}m");
            Logger.LogInfo("fuel prefabs   : " + string.Join(", ", FuelTargets));
            Logger.LogInfo("refill prefabs : " + string.Join(", ", RefillTargets));
        }

        /// <summary>
        /// Rebuilds the set from a comma separated string, trimming each part and dropping empty
        /// ones; " a, ,b" gives {a, b} and null gives an empty set.
        /// </summary>
        static void ParseList(string value, HashSet<string> target)
        {
            target.Clear();
            foreach (var s in (value ?? "").Split(','))
            {
                var p = s.Trim();
                if (p.Length > 0) target.Add(p);
            }
        }

        /// <summary>
        /// Registers every fireplace even while disabled, then swaps its fuel item if its prefab is
        /// a fuel target. This covers instances created before the prefab itself was patched.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Fireplace), "Awake")]
        static void FireplaceAwake(Fireplace __instance)
        {
            if (__instance == null) return;
            if (!Fireplaces.Contains(__instance)) Fireplaces.Add(__instance);

            if (_fuelItem == null) _fuelItem = ResolveFuelItem();
            // Resolution is retried here because fires can wake before ObjectDB is ready, while
            // _fuelItem is still null.
            if (_enabled.Value && _fuelItem != null && FuelTargets.Contains(PrefabName(__instance.gameObject)))
                __instance.m_fuelItem = _fuelItem;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Container), "Awake")]
        static void ContainerAwake(Container __instance)
        {
            if (__instance != null && !Containers.Contains(__instance)) Containers.Add(__instance);
        }

        // Checks every 5 seconds for a new ZNetScene and reapplies the fuel item to the prefabs
        // whenever one appears.
        IEnumerator PrefabLoop()
        {
            // Reference comparison, so a world reload that creates a fresh ZNetScene triggers a
            // reapply, with up to five seconds of delay from the poll.
            ZNetScene seen = null;
            while (true)
            {
                var s = ZNetScene.instance;
                if (s != null && s != seen)
                {
                    seen = s;
                    ApplyFuelToPrefabs();
                }
                yield return new WaitForSeconds(5f);
            }
        }

        /// <summary>
        /// Patches the prefab templates, so fires spawned from them afterwards already carry the
        /// new fuel item.
        /// </summary>
        static void ApplyFuelToPrefabs()
        {
            if (!_enabled.Value) return;
            _fuelItem = ResolveFuelItem();
            if (_fuelItem == null) return;

            foreach (var name in FuelTargets)
            {
                var go = ZNetScene.instance.GetPrefab(name);
                if (go == null)
                {
                    _log.LogWarning($"Prefab '{name}' not found.");
                    continue;
                }

                // Passing true includes inactive children in the search.
                var fp = go.GetComponentInChildren<Fireplace>(true);
                if (fp == null)
                {
                    _log.LogWarning($"Prefab '{name}' has no Fireplace component.");
                    continue;
                }

                // Stays "?" when the prefab had no fuel item or item data before.
                string was = "?";
                if (fp.m_fuelItem != null && fp.m_fuelItem.m_itemData != null)
                    was = fp.m_fuelItem.m_itemData.m_shared.m_name;

                fp.m_fuelItem = _fuelItem;
                _log.LogInfo($"'{name}' now burns {_fuelItemName.Value} (was {was}).");
            }
        }

        static ItemDrop ResolveFuelItem()
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            var go = db.GetItemPrefab(_fuelItemName.Value);
            // Returns null when the name matches no item prefab or the prefab has no ItemDrop.
            return go ? go.GetComponent<ItemDrop>() : null;
        }

        IEnumerator RefillLoop()
        {
            while (true)
            {
                // Interval is read on every pass, so changes to it apply without a restart, and
                // the first check only runs after one full interval.
                yield return new WaitForSeconds(_interval.Value);

                if (!_enabled.Value) continue;
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    if (!_loggedNotServer)
                    {
                        _loggedNotServer = true;
                        _log.LogInfo("Not the server: auto refill only runs on the server (this peer will not refill).");
                    }
                    continue;
                }

                PruneLists();

                int targets = 0;
                int needy = 0;
                int refilled = 0;

                // Each fire is wrapped on its own so one exception does not end the cycle; the
                // failure is logged only at debug level.
                foreach (var fp in Fireplaces)
                {
                    try
                    {
                        bool did = Refill(fp, out string reason);
                        if (reason == null) continue; // not a target fireplace
                        targets++;
                        // Every target that is not full counts here, including ones skipped for
                        // other reasons, even though the summary labels it "empty".
                        if (reason != "full") needy++;
                        if (did) refilled++;

                        if (_verbose.Value && !did && reason != "full")
                            _log.LogInfo($"{PrefabName(fp.gameObject)}: skipped ({reason})");
                    }
                    catch (Exception e)
                    {
                        _log.LogDebug($"Refill failed: {e.Message}");
                    }
                }

                if (_verbose.Value && targets > 0)
                    _log.LogInfo($"cycle: targets={targets} empty={needy} refilled={refilled} containers={Containers.Count}");
            }
        }

        static void PruneLists()
        {
            Fireplaces.RemoveAll(f => f == null);
            Containers.RemoveAll(c => c == null);
        }

        // Returns false with a non-null reason when the fireplace was not usable, and null when
        // it is not even a target (so it does not count in the cycle summary).
        static bool Refill(Fireplace fireplace, out string reason)
        {
            // Starts as null so the two early returns for a null or non-target fire leave the fire
            // out of the cycle counts.
            reason = null;
            if (fireplace == null) return false;
            if (!RefillTargets.Contains(PrefabName(fireplace.gameObject))) return false;
            if (fireplace.m_infiniteFuel) { reason = "infinite fuel"; return false; }

            var nview = fireplace.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) { reason = "no ZNetView"; return false; }

            // Tries to take ownership first; if the claim does not take effect right away, the
            // fire is skipped for this cycle.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
                if (!nview.IsOwner()) { reason = "fire not owned"; return false; }
            }

            var zdo = nview.GetZDO();
            if (zdo == null) { reason = "no ZDO"; return false; }
            // A state of 1 counts as lit, and a missing key defaults to lit.
            if (zdo.GetInt(ZDOVars.s_state, 1) != 1) { reason = "switched off"; return false; }

            float max = fireplace.m_maxFuel;
            if (max <= 0f) { reason = "maxFuel 0"; return false; }
            float cur = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // The 0.01 tolerance keeps float drift from counting a full fire as needy.
            if (cur >= max - 0.01f) { reason = "full"; return false; }

            var fuel = fireplace.m_fuelItem;
            if (fuel == null || fuel.m_itemData == null) { reason = "no fuel item"; return false; }
            string fuelName = fuel.m_itemData.m_shared.m_name;

            // Rounds up, so max 10 and current 6.5 give ceil(3.5) = 4 items.
            int need = Mathf.CeilToInt(max - cur);
            int taken = 0;
            int checkedContainers = 0;
            Vector3 pos = fireplace.transform.position;

            foreach (var c in Containers)
            {
                // Containers are visited in list order, not nearest first, and the search stops
                // once enough fuel has been taken.
                if (taken >= need) break;
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                if ((c.transform.position - pos).sqrMagnitude > _radiusSqr) continue;
                checkedContainers++;

                // Claim the chest first and leave occupied or unclaimable ones alone.
                if (!c.IsOwner())
                {
                    if (c.IsInUse()) continue;
                    var cv = c.GetComponent<ZNetView>();
                    if (cv == null || !cv.IsValid()) continue;
                    cv.ClaimOwnership();
                    if (!c.IsOwner()) continue;
                }

                var inv = c.GetInventory();
                if (inv == null) continue;

                // Only one stack is taken from each container per cycle, so a container holding
                // several small stacks may give less than it holds.
                int avail = inv.CountItems(fuelName, -1, false);
                if (avail <= 0) continue;

                var item = inv.GetItem(fuelName, -1, false);
                if (item == null) continue;

                // Takes no more than this stack holds or than is still missing. With a stack of 7,
                // need 4 and taken 1, three are removed.
                int n = Mathf.Min(item.m_stack, need - taken);
                // taken only grows when the removal succeeds.
                if (inv.RemoveItem(item, n)) taken += n;
            }

            if (taken <= 0)
            {
                // checkedContainers also counts in-range containers that were then skipped as busy
                // or unclaimable, so those cases report "no <fuel> in range".
                reason = checkedContainers == 0 ? "no containers in range" : "no " + fuelName + " in range";
                return false;
            }

            fireplace.AddFuel(taken);
            _log.LogDebug($"Refilled {fireplace.gameObject.name} with {taken} x {fuelName}.");
            return true;
        }

        /// <summary>
        /// Strips Unity's "(Clone)" suffix, so "piece_sconce(Clone)" becomes "piece_sconce". A null
        /// object gives an empty string, which matches no target.
        /// </summary>
        static string PrefabName(GameObject go)
        {
            if (go == null) return string.Empty;
            var n = go.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (i >= 0) n = n.Substring(0, i);
            return n.Trim();
        }
    }
}
