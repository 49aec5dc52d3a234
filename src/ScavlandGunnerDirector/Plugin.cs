/*
 * Adjusts the Gunner faction manager (AIGunnersFactionManagerSystem) while the GunnerWar setting
 * is on. It writes the manager's private fields through reflection, raises the capacity of
 * gangsters_one outposts, and installs Harmony prefixes, postfixes, transpilers and a finalizer
 * that change reinforcement pacing, campaign limits, spawn placement, roaming and formations.
 * Awake checks the game assembly's SHA-256, validates the reflected fields, binds settings and
 * patches lifecycle hooks; Update polls the config file and re-applies everything. Static hooks
 * reach the single instance through Live and do nothing unless settingsReady and war are set.
 * Native values are captured first so Default mode, Fail and OnDestroy can write them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.Mono;
using HarmonyLib;
using UnityEngine;
using __Scripts;
using __Scripts.AI;
using __Scripts.AI.Habitats;
using __Scripts.Script_Managers;
using __Scripts.Script_Managers.AI;
using __Scripts.Systems;
using __Scripts.Systems.AIAgents;
using __Scripts.Ui.AIOutposts;

namespace ScavlandGunnerDirector
{
    [BepInIncompatibility("com.brivolor.gangland")]
    [BepInPlugin(Id, "GangLand - Gunner Director", "0.4.2")]
    [BepInProcess("Scavland.exe")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also prefixes the two Harmony instance ids, so UnpatchSelf on each instance removes only
        /// that group's patches.
        /// </summary>
        public const string Id = "com.brivolor.gunnerdirector";
        /// <summary>
        /// Compared against the uppercase, dash-free hex string produced by BitConverter in Awake.
        /// </summary>
        private const string ExpectedHash = "059A9D4A801B4DE2B1659A6D98A0BD24651CD8B5EF57C8CA034EACECA9DB0EC5";

        /// <summary>
        /// The base class of the Gunner manager. Every PatchManager call and field lookup targets
        /// members declared there, so those patches also run for other subclasses, which is why
        /// each hook checks the instance type.
        /// </summary>
        private static readonly Type ManagerType = typeof(AIGunnersFactionManagerSystem).BaseType;

        /// <summary>
        /// Static handle that the static Harmony hooks use to reach this instance; assigned in
        /// Awake and cleared in OnDestroy only while it still points here.
        /// </summary>
        internal static Plugin Live;
        /// <summary>
        /// Manager instance currently adapted; when a different one appears, Apply resets the
        /// captured originals and per-manager state.
        /// </summary>
        private AIGunnersFactionManagerSystem manager;
        /// <summary>
        /// harmony holds the war patches that Default removes; lifecycleHarmony holds the Awake,
        /// Start and SetFaction hooks that stay installed in both modes.
        /// </summary>
        private Harmony harmony, lifecycleHarmony;
        private ScavlandGangLand.Plugin gangland;
        /// <summary>
        /// war mirrors the setting, warPatches records whether the war patches are installed, and
        /// applied records whether the manager fields hold war values. settingsReady gates every
        /// hook and stays false after Fail.
        /// </summary>
        private bool war, settingsReady, warPatches, applied;
        private ConfigEntry<bool> warSetting, attackSetting;
        private ConfigEntry<int> minSetting, maxSetting, capacitySetting, guardBonusSetting;
        private ConfigEntry<int> reserveSetting, maxPostsSetting, enemyPostsSetting, burstSetting;
        private ConfigEntry<float> respawnSetting, multiplierSetting, guardShareSetting;
        private ConfigEntry<float> recoverySetting, cooldownSetting, campaignSetting;
        // Values read from the settings; reloaded when the config file changes.
        private int squadMin, squadMax, capacityBonus, guardBonus, reserve;
        /// <summary>
        /// spawnedThisCheck counts successful reinforcement groups during one _UpdateReinforcements
        /// run and is compared with burst.
        /// </summary>
        private int maxPosts, enemyPosts, burst, spawnedThisCheck;
        private float respawn, multiplier, guardShare, recovery, lossCooldown, campaignRate;
        private bool attacks;
        /// <summary>
        /// Filled by ValidateFields; Set looks names up here, so only validated names can be
        /// written.
        /// </summary>
        private readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
        /// <summary>
        /// Native agentCapacity per outpost, recorded the first time a gangsters_one outpost is
        /// seen in war mode. Entries are kept after ownership changes so the native value can still
        /// be restored.
        /// </summary>
        private readonly Dictionary<AIOutpost, int> capacities =
            new Dictionary<AIOutpost, int>();
        private readonly List<AIOutpost> deadPosts = new List<AIOutpost>();
        /// <summary>
        /// Native values of the non-underscore fields, captured once per manager instance before
        /// anything is written to it.
        /// </summary>
        private readonly Dictionary<string, object> original =
            new Dictionary<string, object>();
        /// <summary>
        /// Replaced with a fresh instance whenever a different manager is adapted.
        /// </summary>
        private CampaignClock campaignClock = new CampaignClock();
        /// <summary>
        /// nextPoll and nextStatus are unscaled-time deadlines for config polling (0.5 s) and
        /// status reporting (15 s). orderInterval is the value OrderSeconds returns in place of the
        /// native 10-second constant.
        /// </summary>
        private float nextPoll, nextStatus, orderInterval;
        /// <summary>
        /// Last write time of the config file as of the last ReadSettings; any difference triggers
        /// a reload.
        /// </summary>
        private DateTime settingsStamp;
        private ConfigEntry<float> spacingSetting, fallbackSetting, radiusSetting;
        private ConfigEntry<float> restChanceSetting, lingerSetting, orderIntervalSetting;
        private float spawnSpacing;
        /// <summary>
        /// Reused by every placement check. PopulateGrid clears it and refills it with live agents
        /// and the player. Planned slots are added as they are chosen, so later slots in the same
        /// group keep their distance.
        /// </summary>
        private readonly SpacingGrid spawnGrid = new SpacingGrid();
        /// <summary>
        /// Authored outpost points plus the origin, limited to searchRadius, rebuilt by
        /// CollectAnchors for each plan.
        /// </summary>
        private readonly List<Vector2> spawnAnchors = new List<Vector2>();
        /// <summary>
        /// Positions for the group being placed. PlanSlots fills it, PlanSpawnPositions peeks at
        /// it, and SpreadNewAgent dequeues one per agent. AllowReinforcement and FinishSpawnPlan
        /// clear it so leftover slots never carry into another spawn.
        /// </summary>
        private readonly Queue<Vector2> plannedSpawns = new Queue<Vector2>();
        /// <summary>
        /// Agents RepairExistingOverlap has already examined, so each is checked at most once per
        /// manager; cleared on manager change and on Default.
        /// </summary>
        private readonly HashSet<AIAgent> checkedOnline = new HashSet<AIAgent>();
        private float fallbackSpacing, searchRadius, restChance, linger;
        /// <summary>
        /// Group size announced by AllowReinforcement. It is nonzero only inside a permitted
        /// _TrySpawnReinforcementSquad call, which tells PlanSpawnPositions that a whole group is
        /// being placed.
        /// </summary>
        private int planningSize;
        /// <summary>
        /// spawnCursor rotates the starting anchor so successive slots begin at different authored
        /// points. The other three counters only feed the mobility log.
        /// </summary>
        private int spawnCursor, spreadCount, deferredCount, formationCount;

        private void Awake()
        {
            // Skips Unity's OnGUI layout pass for this component.
            useGUILayout = false;
            try
            {
                // Hashes the whole game assembly. On a mismatch the throw lands in the catch
                // below, so Fail disables the plugin before any patch or setting exists.
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(Path.Combine(Paths.ManagedPath,
                    "Assembly-CSharp.dll")))
                {
                    string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (hash != ExpectedHash)
                        throw new InvalidOperationException("Unsupported game build; no gameplay patches applied.");
                }
                // Must run before any binding or patching: a missing or retyped field aborts
                // startup here instead of failing later inside a hook.
                ValidateFields();
                warSetting = Config.Bind("Mode", "GunnerWar", false,
                    "OFF = native Default. ON = custom Gunner settings. Existing mobs and captures persist in saves; use the pre-test backup for a full rollback.");
                attackSetting = Config.Bind("Campaign", "AttacksEnabled", true,
                    "Allow native Gunner attacks against eligible enemy outposts. Main/quest bases remain protected.");
                // The range shown in the config is advisory; ReadSettings clamps every value
                // again.
                minSetting = Int("Squads", "Minimum", 8, 1, 20,
                    "Minimum NEW ordinary Gunner squad size. Existing squads and casualties are not refilled instantly.");
                maxSetting = Int("Squads", "Maximum", 10, 1, 20,
                    "Maximum NEW ordinary Gunner squad size. Reversed min/max values are sorted when applied.");
                capacitySetting = Int("Bases", "CapacityBonus", 10, 0, 40,
                    "Added once to every currently Gunner-owned outpost, including newly captured outposts. Original capacity restored on ownership loss/Default.");
                guardBonusSetting = Int("Bases", "ExtraGuards", 10, 0, 40,
                    "Additional guard target above the original positions/capacity calculation. Whole squads can exceed this target; filling remains native and gradual.");
                reserveSetting = Int("Population", "MobileReserve", 30, 0, 200,
                    "Population reserve on top of outpost capacity totals. Native Gunner default is 10.");
                multiplierSetting = Float("Population", "CapacityMultiplier", 1.2f, 0.5f, 3f,
                    "Multiplier for the native combined faction population target.");
                guardShareSetting = Float("Bases", "GuardSharePercent", 70f, 10f, 100f,
                    "Percentage of original guard positions before adding ExtraGuards.");
                respawnSetting = Float("Respawn", "RateMultiplier", 2f, 0.25f, 10f,
                    "2 = twice native reinforcement rate; 1 = native. Uses scaled game time and retains player-distance exclusions.");
                recoverySetting = Float("Respawn", "EmptyFactionBoost", 3f, 0f, 10f,
                    "Extra recovery speed as faction population falls. Native value 3.");
                cooldownSetting = Float("Respawn", "HeavyLossCooldownMinutes", 30f, 0f, 120f,
                    "Game minutes of reinforcement exclusion after heavy losses to player. Existing cooldown deadlines are retained.");
                burstSetting = Int("Respawn", "GroupsPerCheck", 2, 1, 5,
                    "Maximum successful reinforcement groups per native update. Unspent game-time credit is retained.");
                campaignSetting = Float("Campaign", "RateMultiplier", 3f, 0.25f, 10f,
                    "Speeds up Gunner campaign cooldown and the shared start-spacing check only for Gunner requests. Native simultaneous-campaign limits remain.");
                maxPostsSetting = Int("Campaign", "MaximumOwnedOutposts", 60, 1, 60,
                    "Gunner expansion limit. Does not grant ownership; native battles/capture rules still apply.");
                enemyPostsSetting = Int("Campaign", "EnemyMinimumOutposts", 1, 1, 10,
                    "Enemy faction must own at least this many outposts to be targeted. Does not bypass main-base or quest protection.");
                BindMobility();
                // Sets war before ConfigureWarPatches compares it with warPatches, which starts
                // false, so war patches are installed only when the setting is on.
                ReadSettings();
                harmony = new Harmony(Id + ".war");
                lifecycleHarmony = new Harmony(Id + ".lifecycle");
                // Assigned before the lifecycle patches are installed, because those hooks read
                // Live as soon as they fire.
                Live = this;
                // Postfix on every GameSystem.Awake; Prepare filters out everything except the
                // Gunner manager.
                lifecycleHarmony.Patch(AccessTools.DeclaredMethod(typeof(GameSystem), "Awake"),
                    postfix: Hook("Prepare"));
                // Start and SetFaction share one hook so capacity is recorded when an outpost
                // first runs and re-evaluated whenever its owner changes.
                lifecycleHarmony.Patch(AccessTools.Method(typeof(AIOutpost), "Start"),
                    postfix: Hook("OutpostChanged"));
                lifecycleHarmony.Patch(AccessTools.Method(typeof(AIOutpost), "SetFaction"),
                    postfix: Hook("OutpostChanged"));
                ConfigureWarPatches();
                gangland = gameObject.AddComponent<ScavlandGangLand.Plugin>();
                gangland.Initialize(Logger);
                // Set last: until this point Update and every hook return immediately, so a
                // failure earlier in Awake leaves them inert.
                settingsReady = true;
                Logger.LogInfo("Gunner Director 0.4.2 ready; mode=" +
                    (war ? "GUNNER WAR" : "DEFAULT (native gameplay; no war patches)") +
                    ". Native faction initialization preserved. Existing save state is not rolled back by Default.");
            }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// Binds an int setting with an AcceptableValueRange so the allowed range is attached to
        /// the entry.
        /// </summary>
        private ConfigEntry<int> Int(string section, string key, int value,
            int min, int max, string help)
        {
            return Config.Bind(section, key, value,
                new ConfigDescription(help, new AcceptableValueRange<int>(min, max)));
        }
        private ConfigEntry<float> Float(string section, string key, float value,
            float min, float max, string help)
        {
            return Config.Bind(section, key, value,
                new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));
        }
        /// <summary>
        /// Looks up hook targets as static non-public methods of Plugin by name, so each name
        /// passed here must match such a method.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(Plugin).GetMethod(name,
                BindingFlags.Static | BindingFlags.NonPublic));
        }
        /// <summary>
        /// Patches a method declared directly on ManagerType. A missing method throws, which
        /// reaches the caller's catch and Fail.
        /// </summary>
        private void PatchManager(string name, string prefix = null,
            string postfix = null, string transpiler = null)
        {
            // Manager-specific hooks only. Generic human lifecycle cannot prove
            // whether a gameplay patch belongs to Gunners.
            if (name == "OnSystemAwake" || name == "OnSystemStart" ||
                name == "OnSystemDestroy")
                throw new InvalidOperationException("Generic faction lifecycle patches are forbidden.");
            // DeclaredMethod ignores inherited members, so only the manager base class's own
            // method is patched.
            MethodInfo method = AccessTools.DeclaredMethod(ManagerType, name);
            if (method == null) throw new MissingMethodException(name);
            harmony.Patch(method,
                prefix == null ? null : Hook(prefix),
                postfix == null ? null : Hook(postfix),
                transpiler == null ? null : Hook(transpiler));
        }
        /// <summary>
        /// Brings the installed patches in line with war. It returns at once when they already
        /// match, so calling it on every config reload is cheap.
        /// </summary>
        private void ConfigureWarPatches()
        {
            if (war == warPatches) return;
            if (!war)
            {
                // Default is a true kill switch: restore every field/capacity
                // and remove every War method patch.
                if (manager != null) Apply(manager);
                ApplyOutposts();
                // Removes only the war group; the lifecycle hooks keep running so capacities can
                // still be restored.
                harmony.UnpatchSelf();
                warPatches = false;
                // Drops per-agent and planning state so no half-built plan survives the
                // unpatching.
                checkedOnline.Clear();
                planningSize = 0;
                plannedSpawns.Clear();
                Logger.LogInfo("Default restored: all War method patches removed.");
                return;
            }
            // Prefix so the war values are in place before the initial squads are spawned.
            PatchManager("SpawnInitialSquads", "Prepare");
            // Prefix that applies values and resets the per-check burst counter.
            PatchManager("_UpdateReinforcements", "BeginReinforcements");
            // The prefix can veto a group once burst is reached; the postfix counts groups that
            // were spawned.
            PatchManager("_TrySpawnReinforcementSquad", "AllowReinforcement",
                "CountReinforcement");
            PatchManager("GetGuardDemand", null, "GuardDemand");
            // Prefix shortens the campaign deadline; the transpiler swaps the
            // maximum-owned-outposts read for ReadMaxPosts.
            PatchManager("_UpdateCampaign", "CampaignPrefix", null, "CampaignLimit");
            PatchManager("_IsTargetable", null, null, "EnemyLimit");
            // Patched on the campaign director itself. ReadSpacing gets argument 1, which must be
            // the requesting faction.
            harmony.Patch(AccessTools.Method(typeof(AIOutpostCampaignDirector),
                "TryBeginCampaign"), transpiler: Hook("CampaignSpacing"));
            PatchMobility();
            warPatches = true;
        }
        /// <summary>
        /// names and types are parallel arrays, so order and length must match. Each field must
        /// exist on ManagerType with exactly that type, for example _nextCampaignSeconds as ulong.
        /// Underscore-prefixed names are runtime state that Apply never captures as originals.
        /// </summary>
        private void ValidateFields()
        {
            string[] names = { "minMaxSquadCapacity", "agentBufferOnTopOfMaxAllowedOnAllOutposts",
                "agentCapMultiplier", "guardShare", "reinforcementSecondsPerAgent",
                "emptyFactionReinforcementSpeedup", "heavyLossReinforcementCooldownMinutes",
                "canAttackOutposts", "_nextCampaignSeconds", "_nextReinforcementSquadSize",
                "investigatePOIDurationInMinutes" };
            Type[] types = { typeof(Vector2Int), typeof(int), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float), typeof(bool), typeof(ulong), typeof(int), typeof(Vector2) };
            for (int i = 0; i < names.Length; i++)
            {
                FieldInfo field = AccessTools.Field(ManagerType, names[i]);
                if (field == null || field.FieldType != types[i])
                    throw new MissingFieldException("Gunner adapter: " + names[i]);
                fields.Add(names[i], field);
            }
        }
        private void ReadSettings()
        {
            war = warSetting.Value;
            attacks = attackSetting.Value;
            // Min and max are sorted before clamping: Minimum 12 with Maximum 9 gives squadMin 9
            // and squadMax 12.
            squadMin = DirectorRules.Clamp(Math.Min(minSetting.Value, maxSetting.Value), 1, 20);
            squadMax = DirectorRules.Clamp(Math.Max(minSetting.Value, maxSetting.Value), 1, 20);
            capacityBonus = DirectorRules.Clamp(capacitySetting.Value, 0, 40);
            guardBonus = DirectorRules.Clamp(guardBonusSetting.Value, 0, 40);
            reserve = DirectorRules.Clamp(reserveSetting.Value, 0, 200);
            maxPosts = DirectorRules.Clamp(maxPostsSetting.Value, 1, 60);
            enemyPosts = DirectorRules.Clamp(enemyPostsSetting.Value, 1, 10);
            burst = DirectorRules.Clamp(burstSetting.Value, 1, 5);
            respawn = DirectorRules.Clamp(respawnSetting.Value, 0.25f, 10f, 2f);
            multiplier = DirectorRules.Clamp(multiplierSetting.Value, 0.5f, 3f, 1.2f);
            // Stored as a fraction: 70 percent becomes 0.7.
            guardShare = DirectorRules.Clamp(guardShareSetting.Value, 10f, 100f, 70f) / 100f;
            recovery = DirectorRules.Clamp(recoverySetting.Value, 0f, 10f, 3f);
            lossCooldown = DirectorRules.Clamp(cooldownSetting.Value, 0f, 120f, 30f);
            campaignRate = DirectorRules.Clamp(campaignSetting.Value, 0.25f, 10f, 3f);
            ReadMobility();
            // Stamp taken after reading, so Update does not reload the same write again.
            settingsStamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        }
        private void Update()
        {
            // Throttled to twice a second on unscaled time, so polling continues while the game is
            // paused.
            if (!settingsReady || Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.5f;
            try
            {
            DateTime stamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            if (stamp != settingsStamp)
            {
                // Order matters: reload the file, re-read the values, then add or remove patches
                // for the new mode.
                Config.Reload();
                ReadSettings();
                ConfigureWarPatches();
                Logger.LogInfo("Mode=" + (war ? "GUNNER WAR" : "DEFAULT") +
                    "; new squads=" + squadMin + "-" + squadMax +
                    "; base bonus=" + capacityBonus +
                    "; respawn=" + respawn + "x; campaigns=" + campaignRate + "x.");
                // Guarded because Set writes an instance field and needs a manager.
                if (manager != null) Set("_nextReinforcementSquadSize", 0);
            }
            // Instance is read again on every poll, so a manager created after a scene change or
            // load is picked up by Apply.
            AIGunnersFactionManagerSystem value =
                AIFactionMangerSystem<AIGunnersFactionManagerSystem>.Instance;
            if (value != null) Apply(value);
            ApplyOutposts();
            RepairExistingOverlap();
            if (manager != null && Time.unscaledTime >= nextStatus &&
                TrueSingleton<GameManager>.Instance != null &&
                TrueSingleton<GameManager>.Instance.IsCurrentSceneGameplay && !GameManager.IsLoadingGame)
            {
                // Status is reported at most every 15 seconds, and only in a gameplay scene while
                // no load is running.
                nextStatus = Time.unscaledTime + 15f;
                // Errors from ReportStatus are logged as warnings through the callback instead of
                // reaching Fail.
                DiagnosticGuard.Run(ReportStatus, ex => Logger.LogWarning(
                    "Gunner status unavailable during world transition: " + ex.Message));
            }
            }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// Reports each GameSystem whose direct base is a closed
        /// AIHumanFactionManagerSystem&lt;&gt;. For each it shows whether the static Instance
        /// refers to that object and how many agents it has, or -1 when Agents is not an
        /// ICollection.
        /// </summary>
        private void LogFactionCensus()
        {
            List<string> rows = new List<string>();
            Type genericBase = typeof(AIHumanFactionManagerSystem<>);
            foreach (GameSystem system in UnityEngine.Object.FindObjectsByType<GameSystem>(FindObjectsSortMode.None))
            {
                Type systemType = system.GetType();
                Type humanManager = systemType.BaseType;
                if (humanManager == null || !humanManager.IsGenericType ||
                    humanManager.GetGenericTypeDefinition() != genericBase) continue;
                FieldInfo instanceField = systemType.GetField("Instance",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                ICollection agents = systemType.GetField("Agents").GetValue(system) as ICollection;
                rows.Add(systemType.Name + ":instance=" + (instanceField != null &&
                    ReferenceEquals(instanceField.GetValue(null), system)) +
                    ",agents=" + (agents == null ? -1 : agents.Count));
            }
            Logger.LogInfo("Faction census: " + string.Join("; ", rows.ToArray()));
        }
        /// <summary>
        /// Adopts a new manager when needed, then writes either native or war values. For example,
        /// a native reinforcementSecondsPerAgent of 6 with respawn 2 becomes 3 seconds per agent.
        /// </summary>
        private void Apply(AIGunnersFactionManagerSystem value)
        {
            // Originals are captured the first time an instance is seen, before any write, so they
            // hold that instance's native values.
            if (manager != value)
            {
                manager = value;
                original.Clear();
                applied = false;
                campaignClock = new CampaignClock();
                checkedOnline.Clear();
                // Capture the native values once. Underscore-prefixed runtime
                // fields are excluded.
                foreach (KeyValuePair<string, FieldInfo> item in fields)
                    if (!item.Key.StartsWith("_", StringComparison.Ordinal))
                        original[item.Key] = item.Value.GetValue(manager);
            }
            // In Default the originals are written back only once, when war values had been
            // applied, and AdjustDeadline is called with the neutral rate 1.
            if (!war)
            {
                if (applied)
                {
                    foreach (KeyValuePair<string, object> item in original)
                        Set(item.Key, item.Value);
                    AdjustDeadline(1f);
                    applied = false;
                }
                return;
            }
            Set("minMaxSquadCapacity", new Vector2Int(squadMin, squadMax));
            Set("agentBufferOnTopOfMaxAllowedOnAllOutposts", reserve);
            Set("agentCapMultiplier", multiplier);
            Set("guardShare", guardShare);
            // Derived from the captured original, not the current value, so re-applying on every
            // poll never compounds the speedup.
            Set("reinforcementSecondsPerAgent", (float)original["reinforcementSecondsPerAgent"] / respawn);
            Set("emptyFactionReinforcementSpeedup", recovery);
            Set("heavyLossReinforcementCooldownMinutes", lossCooldown);
            Set("canAttackOutposts", attacks);
            // Scaled from the native range: a native (4, 8) with linger 0.2 becomes (0.8, 1.6).
            Vector2 native = (Vector2)original["investigatePOIDurationInMinutes"];
            Set("investigatePOIDurationInMinutes", new Vector2(native.x * linger, native.y * linger));
            applied = true;
        }
        /// <summary>
        /// Writes through reflection to the adapted manager and requires that one exists.
        /// </summary>
        private void Set(string name, object value) { fields[name].SetValue(manager, value); }
        /// <summary>
        /// Outposts of other factions, or any outpost first seen in Default, are left untouched.
        /// Recorded ones are always recomputed from the stored native value, so the bonus is added
        /// once rather than on every call.
        /// </summary>
        private void ApplyOutpost(AIOutpost post)
        {
            if (post == null) return;
            int native;
            if (!capacities.TryGetValue(post, out native))
            {
                if (!war || post.faction != FactionName.gangsters_one) return;
                native = post.agentCapacity;
                capacities.Add(post, native);
            }
            post.agentCapacity = DirectorRules.Capacity(native, war,
                post.faction == FactionName.gangsters_one, capacityBonus);
        }
        /// <summary>
        /// Shared gate for manager hooks: the plugin is ready, war is on and the patched instance
        /// is the Gunner manager.
        /// </summary>
        private static bool Active(object instance)
        {
            return Live != null && Live.settingsReady && Live.war &&
                instance is AIGunnersFactionManagerSystem;
        }
        /// <summary>
        /// Takes object so it can serve both as the GameSystem.Awake postfix and as the
        /// SpawnInitialSquads prefix; other systems are ignored.
        /// </summary>
        static void Prepare(object __instance)
        {
            if (Live == null || !Live.settingsReady || !(__instance is AIGunnersFactionManagerSystem)) return;
            try { Live.Apply((AIGunnersFactionManagerSystem)__instance); Live.ApplyOutposts(); }
            catch (Exception error) { Live.Fail(error); }
        }
        static void BeginReinforcements(object __instance)
        {
            // Re-applies values before each reinforcement pass, then starts a fresh burst count.
            Prepare(__instance);
            if (Active(__instance)) Live.spawnedThisCheck = 0;
        }
        /// <summary>
        /// Clears any stale plan first. Once burst groups have succeeded in this pass, the original
        /// is skipped and reports false: with burst 2, the third attempt is refused. Otherwise it
        /// records the size for PlanSpawnPositions.
        /// </summary>
        private static bool AllowReinforcement(object __instance, int size, ref bool __result)
        {
            if (!Active(__instance)) return true;
            Live.plannedSpawns.Clear();
            Live.planningSize = 0;
            if (Live.spawnedThisCheck >= Live.burst)
            {
                __result = false;
                return false;
            }
            Live.planningSize = size;
            return true;
        }
        /// <summary>
        /// Counts only attempts that returned true, so failed spawns do not use up the burst.
        /// </summary>
        private static void CountReinforcement(object __instance, bool __result)
        {
            if (Active(__instance) && __result) Live.spawnedThisCheck++;
        }
        /// <summary>
        /// __0 is the outpost argument. The native guard count is sentinel positions plus the
        /// MaxAgents of every patrol point; for example, 4 sentinels and two patrol points of 3
        /// give 10. ApplyOutpost runs first, which guarantees the capacities entry exists for this
        /// gangsters_one outpost.
        /// </summary>
        static void GuardDemand(object __instance, AIOutpost __0, ref int __result)
        {
            if (!Active(__instance) || __0 == null || __0.faction != FactionName.gangsters_one) return;
            try {
                Live.ApplyOutpost(__0);
                int capacity = Live.capacities[__0];
                int native = (__0.SentinelPositions == null ? 0 : __0.SentinelPositions.Length);
                if (__0.PatrolPoints != null)
                    foreach (AIOutpost.PatrolPoint point in __0.PatrolPoints) native += point.MaxAgents;
                __result = DirectorRules.GuardTarget(capacity, native, Live.guardShare, Live.guardBonus, __0.agentCapacity);
            }
            catch (Exception error) { Live.Fail(error); }
        }
        /// <summary>
        /// Postfix for Start and SetFaction; it runs in both modes so recorded outposts are
        /// recomputed after an ownership change.
        /// </summary>
        private static void OutpostChanged(AIOutpost __instance)
        {
            if (Live != null && Live.settingsReady) try { Live.ApplyOutpost(__instance); }
                catch (Exception error) { Live.Fail(error); }
        }
        /// <summary>
        /// Runs before each campaign update and scales the deadline by campaignRate.
        /// </summary>
        static void CampaignPrefix(object __instance)
        {
            if (Active(__instance)) try { Live.AdjustDeadline(Live.campaignRate); }
                catch (Exception error) { Live.Fail(error); }
        }
        /// <summary>
        /// Called in place of the ldfld: the settings object is already on the stack, the
        /// transpiler pushes the instance, and the helper returns the substituted value.
        /// </summary>
        static int ReadMaxPosts(AIOutpostCampaignSettings settings, object instance)
        {
            return Active(instance) ? Live.maxPosts : settings.maxOutpostsPerFaction;
        }
        static int ReadEnemyPosts(AIOutpostCampaignSettings settings, object instance)
        {
            return Active(instance) ? Live.enemyPosts : settings.minOutpostsToBeAttacked;
        }
        /// <summary>
        /// For example, 30 native minutes with campaignRate 3 gives 10 minutes for Gunner requests;
        /// other factions get the native value.
        /// </summary>
        static float ReadSpacing(AIOutpostCampaignSettings settings, FactionName faction)
        {
            // Native minimum time between ANY campaign starts. Gunners share
            // the same hidden director cadence; faster needs their campaign
            // speed without changing simultaneous-campaign limits.
            return Live != null && Live.settingsReady && Live.war &&
                faction == FactionName.gangsters_one ?
                    settings.minutesBetweenCampaignStarts / Live.campaignRate :
                settings.minutesBetweenCampaignStarts;
        }
        /// <summary>
        /// Swaps the single maxOutpostsPerFaction read in _UpdateCampaign for ReadMaxPosts, passing
        /// the manager.
        /// </summary>
        static IEnumerable<CodeInstruction> CampaignLimit(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceRead(instructions, "maxOutpostsPerFaction", "ReadMaxPosts",
                OpCodes.Ldarg_0);
        }
        /// <summary>
        /// Same swap for minOutpostsToBeAttacked in _IsTargetable, passing the manager to
        /// ReadEnemyPosts.
        /// </summary>
        static IEnumerable<CodeInstruction> EnemyLimit(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceRead(instructions, "minOutpostsToBeAttacked", "ReadEnemyPosts",
                OpCodes.Ldarg_0);
        }
        static IEnumerable<CodeInstruction> CampaignSpacing(
            IEnumerable<CodeInstruction> instructions)
        {
            // Passes argument 1, the faction, so ReadSpacing can tell Gunner requests apart.
            return ReplaceRead(instructions, "minutesBetweenCampaignStarts", "ReadSpacing",
                OpCodes.Ldarg_1);
        }
        // Replace one settings field read with a helper call. This keeps the
        // frequent director hot path in native-equivalent IL.
        private static IEnumerable<CodeInstruction> ReplaceRead(
            IEnumerable<CodeInstruction> instructions, string field, string helper,
            OpCode load)
        {
            // The ldfld consumed the settings object and left the field value; the replacement
            // leaves the settings object in place, pushes the chosen argument and calls the
            // helper, so the stack ends with the same single value. Copying the instruction keeps
            // its labels and exception blocks, so branches into it still land.
            int reads = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                FieldInfo read = instruction.operand as FieldInfo;
                if (instruction.opcode == OpCodes.Ldfld && read != null &&
                    read.DeclaringType == typeof(AIOutpostCampaignSettings) &&
                    read.Name == field)
                {
                    reads++;
                    CodeInstruction replacement = new CodeInstruction(instruction);
                    replacement.opcode = load; replacement.operand = null;
                    yield return replacement;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(Plugin), helper));
                }
                else yield return instruction;
            }
            // Checked after enumeration, so Harmony's patch call throws when the count is not
            // exactly one, and the caller's catch reaches Fail.
            if (reads != 1)
                throw new InvalidOperationException("Campaign adapter changed: " + field +
                    " reads=" + reads);
        }
        // Replace a numeric constant with a call to a helper that receives the
        // patched manager; the expected number of matches must hold.
        private static IEnumerable<CodeInstruction> ReplaceConstant(
            IEnumerable<CodeInstruction> input, OpCode opcode, double value, string helper,
            int expected)
        {
            // The constant is removed and replaced by loading argument 0, the manager, and calling
            // the helper, which returns a value of the same type. A float operand of 10f converts
            // to exactly 10.0, so it matches the double passed in.
            int matches = 0;
            foreach (CodeInstruction instruction in input)
            {
                if (instruction.opcode == opcode && Convert.ToDouble(instruction.operand) == value)
                {
                    matches++;
                    CodeInstruction replacement = new CodeInstruction(instruction);
                    replacement.opcode = OpCodes.Ldarg_0; replacement.operand = null;
                    yield return replacement;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(Plugin), helper));
                }
                else yield return instruction;
            }
            // Requires the exact match count so a changed method body aborts patching instead of
            // being partly rewritten.
            if (matches != expected)
                throw new InvalidOperationException("Mobility source changed: " + helper);
        }
        /// <summary>
        /// Clears war so the hooks go inert, writes back the manager originals if they were
        /// replaced, and restores the native capacity of every recorded outpost that still exists.
        /// </summary>
        private void Restore()
        {
            war = false;
            if (manager != null && applied)
            {
                foreach (KeyValuePair<string, object> item in original) Set(item.Key, item.Value);
                AdjustDeadline(1f);
                applied = false;
            }
            foreach (KeyValuePair<AIOutpost, int> item in capacities)
                if (item.Key != null) item.Key.agentCapacity = item.Value;
        }
        /// <summary>
        /// settingsReady goes false first so the hooks stop at once. Restore and unpatching are
        /// guarded separately, so patches are still removed even if restoring throws.
        /// </summary>
        private void Fail(Exception ex)
        {
            settingsReady = false;
            try { Restore(); }
            catch (Exception rollback) { Logger.LogError("Default restoration failed: " + rollback); }
            try
            {
                if (harmony != null) harmony.UnpatchSelf();
                if (lifecycleHarmony != null) lifecycleHarmony.UnpatchSelf();
            }
            catch (Exception unpatch) { Logger.LogError("Patch removal failed: " + unpatch); }
            Logger.LogError("Gunner Director disabled: " + ex);
        }
        /// <summary>
        /// The finally block runs shutdown and unpatching even when Restore throws.
        /// </summary>
        private void OnDestroy()
        {
            settingsReady = false;
            // Never leave outpost capacities or manager fields changed if the
            // plugin unloads.
            try { Restore(); }
            finally
            {
                if (gangland != null) gangland.Shutdown();
                if (harmony != null) harmony.UnpatchSelf();
                if (lifecycleHarmony != null) lifecycleHarmony.UnpatchSelf();
                if (Live == this) Live = null;
            }
        }
        /// <summary>
        /// Spreads Gunner agents that are already online and crowded. Each call handles at most
        /// four: remaining counts 4, 3, 2, 1, 0 and breaks at -1. Agents that have a target or
        /// belong to quest or task squads are skipped.
        /// </summary>
        private void RepairExistingOverlap()
        {
            if (!war || manager == null || GameManager.IsLoadingGame || GameManager.IsGamePaused ||
                AstarPath.active == null)
                return;
            int remaining = 4;
            foreach (AIAgent agent in manager.Agents)
            {
                if (agent == null || agent.IsDead || agent.SpawnedAgent == null ||
                    checkedOnline.Contains(agent) || agent.Squad == null ||
                    agent.Squad.IsQuestControlled || agent.Squad.IsBoundToTask)
                    continue;
                if (agent.SpawnedAgent.TargetHandler != null && agent.SpawnedAgent.TargetHandler.HasTarget)
                    continue;
                if (--remaining < 0) break;
                checkedOnline.Add(agent);
                Vector2 position = agent.SpawnedAgent.transform.position;
                PopulateGrid(agent);
                // Agents with 0.2 m of clearance stay where they are. Otherwise they move to the
                // first planned slot; newSpawn is false, so player spawn exclusion does not apply.
                if (spawnGrid.Free(position.x, position.y, 0.2f) || !PlanSlots(NearbyPost(position), position, 1, false, agent))
                    continue;
                agent.Teleport(plannedSpawns.Dequeue());
                spreadCount += 1;
            }
        }
        /// <summary>
        /// Counts live squads by the type of their current order; squads without an order are
        /// counted as idle.
        /// </summary>
        private void LogMobility()
        {
            if (manager == null) return;
            int guard = 0, rest = 0, hunt = 0, investigate = 0, other = 0, idle = 0;
            foreach (AISquad squad in manager.Squads)
            {
                if (squad == null || squad.IsDead) continue;
                if (squad.CurrentOrder == null) idle++;
                else if (squad.CurrentOrder is AISquadOrderGuardOutpost) guard++;
                else if (squad.CurrentOrder is AISquadOrderRestAtOutpost) rest++;
                else if (squad.CurrentOrder is AISquadOrderHunt) hunt++;
                else if (squad.CurrentOrder is AISquadOrderInvestigatePOI) investigate++;
                else other++;
            }
            Logger.LogInfo("Gunner mobility: spaced=" + spreadCount + "; deferred=" +
                deferredCount + "; extra formation slots=" + formationCount + "; guard=" + guard +
                "; rest=" + rest + "; hunt=" + hunt + "; investigate=" + investigate + "; other=" + other +
                "; idle=" + idle);
        }
        private void BindMobility()
        {
            spacingSetting = Float("Spawning", "MinimumSpacing", 1f, 0.5f, 3f,
                "Skip authored spawnpoints with any mob closer than this many metres.");
            fallbackSetting = Float("Spawning", "FallbackSpacing", 2f, 1f, 6f,
                "Minimum separation for temporary fallback positions when authored points are occupied.");
            radiusSetting = Float("Spawning", "SearchRadius", 20f, 4f, 40f,
                "Bounded fallback search around the native spawn position, on connected walkable ground.");
            restChanceSetting = Float("Roaming", "RestChancePercent", 0f, 0f, 100f,
                "Chance that a free roaming squad rests instead of travelling. Native = 20%.");
            lingerSetting = Float("Roaming", "StopDurationMultiplier", 0.2f, 0.05f, 1f,
                "New rest/POI stop duration relative to native. 0.2 = five times shorter; existing waits finish normally.");
            orderIntervalSetting = Float("Roaming", "OrderCheckSeconds", 5f, 2f, 10f,
                "Seconds between native order allocation passes. Native = 10. Combat and quest orders retain their rules.");
        }
        /// <summary>
        /// fallbackSpacing never drops below spawnSpacing: MinimumSpacing 3 with FallbackSpacing 2
        /// gives 3.
        /// </summary>
        private void ReadMobility()
        {
            spawnSpacing = DirectorRules.Clamp(spacingSetting.Value, 0.5f, 3f, 1f);
            fallbackSpacing = Math.Max(spawnSpacing, DirectorRules.Clamp(fallbackSetting.Value, 1f, 6f, 2f));
            searchRadius = DirectorRules.Clamp(radiusSetting.Value, 4f, 40f, 20f);
            restChance = DirectorRules.Clamp(restChanceSetting.Value, 0f, 100f, 0f);
            linger = DirectorRules.Clamp(lingerSetting.Value, 0.05f, 1f, 0.2f);
            orderInterval = DirectorRules.Clamp(orderIntervalSetting.Value, 2f, 10f, 5f);
        }
        /// <summary>
        /// Installed on the war Harmony instance, so Default removes these patches too.
        /// </summary>
        private void PatchMobility()
        {
            PatchManager("_SpawnRandomAgent", "SpreadNewAgent");
            // A finalizer runs even when the original throws, so the spawn plan is always cleared
            // after each reinforcement attempt.
            harmony.Patch(AccessTools.DeclaredMethod(ManagerType, "_TrySpawnReinforcementSquad"),
                finalizer: Hook("FinishSpawnPlan"));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(AIOutpost), "TryGetSpawnPoint"),
                postfix: Hook("PlanSpawnPositions"));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(AIAgent), "TransitionToOnlineAI"),
                prefix: Hook("SpreadOnlineAgent"));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(AIHumanSquadFormation), "AssignMember"),
                prefix: Hook("EnsureFormationSlot"));
            PatchManager("_OrderSquadRoam", null, null, "RoamChoice");
            PatchManager("_OrderSquadRestAtOutpost", "ShortenRest");
            // Transpilers replace the 0.8 roam constant and the two 10-second order-check
            // constants with helper calls.
            PatchManager("OnFactionSystemUpdate", null, null, "OrderCadence");
        }
        /// <summary>
        /// Includes every living overworld agent of every faction, using the transform for spawned
        /// agents and the simulated Position otherwise, plus the player. The agent being moved is
        /// excluded so it does not block its own position.
        /// </summary>
        private void PopulateGrid(AIAgent ignore)
        {
            spawnGrid.Clear();
            OverworldAIDirectorSystem director = AIDirectorSystem<OverworldAIDirectorSystem>.Instance;
            if (director == null) return;
            foreach (AIAgent agent in director.Agents)
                if (agent != null && !agent.IsDead && !ReferenceEquals(agent, ignore))
                {
                    Vector2 position = agent.SpawnedAgent != null ?
                        (Vector2)agent.SpawnedAgent.transform.position : agent.Position;
                    spawnGrid.Add(position.x, position.y, agent);
                }
            GameManager game = TrueSingleton<GameManager>.Instance;
            if (game != null && game.playerController != null)
            {
                Vector2 p = game.playerController.Transform.position;
                spawnGrid.Add(p.x, p.y, game.playerController);
            }
        }
        /// <summary>
        /// The origin is always added and lies at distance 0, so at least one anchor survives the
        /// radius filter.
        /// </summary>
        private void CollectAnchors(AIOutpost post, Vector2 origin, float radius)
        {
            spawnAnchors.Clear();
            if (post != null)
            {
                if (post.RestingPoints != null) foreach (AIOutpost.RestingPoint v in post.RestingPoints) if (v != null) spawnAnchors.Add(v.Position);
                if (post.SentinelPositions != null) foreach (AIOutpost.SentinelPosition v in post.SentinelPositions) if (v != null) spawnAnchors.Add(v.Position);
                if (post.PatrolPoints != null) foreach (AIOutpost.PatrolPoint v in post.PatrolPoints) if (v != null && v.Points != null) spawnAnchors.AddRange(v.Points);
            }
            spawnAnchors.Add(origin);
            spawnAnchors.RemoveAll(p => (p - origin).sqrMagnitude > radius * radius);
        }
        /// <summary>
        /// A point passes only if it is clear at the given separation, snaps to a walkable node
        /// within 0.4 m (0.16 squared) that shares the origin node's area, graph and tag, and is
        /// still clear after snapping. New spawns must also lie outside the player spawn exclusion.
        /// </summary>
        private bool Candidate(Vector2 requested, Pathfinding.GraphNode originNode, float separation, bool newSpawn, out Vector2 position)
        {
            position = requested;
            if (!spawnGrid.Free(requested.x, requested.y, separation)) return false;
            var nearest = AstarPath.active.GetNearest(requested, Pathfinding.NNConstraint.Walkable);
            if (nearest.node == null || !nearest.node.Walkable || nearest.node.Area != originNode.Area ||
                nearest.node.GraphIndex != originNode.GraphIndex || nearest.node.Tag != originNode.Tag)
                return false;
            position = nearest.position;
            return (position - requested).sqrMagnitude <= 0.16f &&
                spawnGrid.Free(position.x, position.y, separation) &&
                (!newSpawn || !PlayerSpawnExclusion.Contains(position));
        }
        /// <summary>
        /// Tries the anchors at spawnSpacing first, starting from the cursor. It then tries rings
        /// every fallbackSpacing out to searchRadius. With spacing 2, the first ring has
        /// ceil(2π·2/2) = 7 samples, raised to the minimum of 8; at 20 m it has 63. The 0.37 offset
        /// keeps samples off the axes.
        /// </summary>
        private bool FindSlot(Vector2 origin, Pathfinding.GraphNode originNode, bool newSpawn, out Vector2 position)
        {
            position = origin;
            int n = spawnAnchors.Count;
            for (int i = 0; i < n; i++)
            {
                int index = (spawnCursor + i) % n;
                if (Candidate(spawnAnchors[index], originNode, spawnSpacing, newSpawn, out position))
                { spawnCursor = (index + 1) % n; return true; }
            }
            for (float distance = fallbackSpacing; distance <= searchRadius; distance += fallbackSpacing)
            {
                int samples = Math.Max(8, (int)Math.Ceiling(2 * Math.PI * distance / fallbackSpacing));
                for (int i = 0; i < samples; i++)
                {
                    float angle = (i + 0.37f) * 2 * (float)Math.PI / samples;
                    Vector2 request = origin + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                    if (Candidate(request, originNode, fallbackSpacing, newSpawn, out position)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The origin must snap to a walkable node within 2 m (4 squared). Each chosen slot is
        /// added to the grid, so the next one keeps its distance. A plan succeeds only if the whole
        /// group fits, otherwise the queue is emptied.
        /// </summary>
        private bool PlanSlots(AIOutpost post, Vector2 origin, int size, bool newSpawn, AIAgent ignore)
        {
            plannedSpawns.Clear();
            if (AstarPath.active == null || AIDirectorSystem<OverworldAIDirectorSystem>.Instance == null)
                return false;
            var node = AstarPath.active.GetNearest(origin, Pathfinding.NNConstraint.Walkable);
            if (node.node == null || !node.node.Walkable || ((Vector2)node.position - origin).sqrMagnitude > 4f)
                return false;
            PopulateGrid(ignore);
            CollectAnchors(post, origin, searchRadius);
            for (int i = 0; i < size; i++)
            {
                if (!FindSlot(origin, node.node, newSpawn, out Vector2 position))
                { plannedSpawns.Clear(); return false; }
                plannedSpawns.Enqueue(position);
                spawnGrid.Add(position.x, position.y, null);
            }
            return true;
        }
        /// <summary>
        /// Postfix on TryGetSpawnPoint, active only for a permitted Gunner reinforcement whose
        /// native point was found. Peek leaves the first slot queued for SpreadNewAgent's first
        /// dequeue. When the group does not fit, the spawn is refused and counted as deferred.
        /// </summary>
        static void PlanSpawnPositions(AIOutpost __instance, ref Vector2 position, ref bool __result)
        {
            if (Live == null || !Live.settingsReady || !Live.war || Live.planningSize <= 0 || !__result ||
                __instance.faction != FactionName.gangsters_one) return;
            try
            {
                if (Live.PlanSlots(__instance, position, Live.planningSize, true, null))
                    position = Live.plannedSpawns.Peek();
                else { __result = false; Live.deferredCount += 1; }
            }
            catch (Exception error) { __result = false; Live.Fail(error); }
        }
        /// <summary>
        /// Prefix on _SpawnRandomAgent: uses the next planned slot, otherwise plans one slot on its
        /// own, otherwise keeps the native position.
        /// </summary>
        static void SpreadNewAgent(object __instance, ref Vector2 position)
        {
            if (!Active(__instance)) return;
            try
            {
                if (Live.plannedSpawns.Count > 0)
                {
                    position = Live.plannedSpawns.Dequeue();
                    Live.spreadCount += 1;
                    return;
                }
                if (Live.PlanSlots(Live.NearbyPost(position), position, 1, true, null))
                { position = Live.plannedSpawns.Dequeue(); Live.spreadCount += 1; }
            }
            catch (Exception error) { Live.Fail(error); }
        }
        /// <summary>
        /// Skips the settingsReady and war checks, since clearing the planning state is harmless in
        /// any mode.
        /// </summary>
        static void FinishSpawnPlan(object __instance)
        {
            if (Live == null || !(__instance is AIGunnersFactionManagerSystem)) return;
            Live.planningSize = 0;
            Live.plannedSpawns.Clear();
        }
        /// <summary>
        /// Prefix on TransitionToOnlineAI; ____lastTransitionTimestamp is injected from the agent's
        /// private field. Sprinting agents and those that transitioned within the last 10 seconds
        /// are left alone.
        /// </summary>
        static bool SpreadOnlineAgent(AIAgent __instance, float ____lastTransitionTimestamp,
            ref Awaitable<bool> __result)
        {
            if (Live == null || !Live.settingsReady || !Live.war || GameManager.IsLoadingGame ||
                __instance.Faction != FactionName.gangsters_one || __instance.IsDead ||
                __instance.SpawnedAgent != null || __instance.Squad == null ||
                __instance.Squad.IsQuestControlled || __instance.Squad.IsBoundToTask ||
                AIDirectorSystem<OverworldAIDirectorSystem>.Instance == null ||
                !AIDirectorSystem<OverworldAIDirectorSystem>.Instance.Agents.Contains(__instance))
                return true;
            if (__instance.CurrentMode == AIAgent.Mode.Sprint ||
                (____lastTransitionTimestamp != 0f && ____lastTransitionTimestamp + 10f > Time.time))
                return true;
            try
            {
                Live.PopulateGrid(__instance);
                Vector2 position = __instance.Position;
                // A clear spot lets the native transition run unchanged. Otherwise the agent is
                // teleported to a free slot before the original runs.
                if (Live.spawnGrid.Free(position.x, position.y, Live.spawnSpacing)) return true;
                if (Live.PlanSlots(Live.NearbyPost(position), position, 1, false, __instance))
                {
                    __instance.Teleport(Live.plannedSpawns.Dequeue());
                    Live.spreadCount += 1;
                    return true;
                }
                // With no slot found, the original is skipped and an already completed awaitable
                // of false is returned, so this transition attempt ends without bringing the agent
                // online.
                var source = new AwaitableCompletionSource<bool>();
                __result = source.Awaitable;
                source.SetResult(false);
                Live.deferredCount += 1;
                return false;
            }
            catch (Exception error) { Live.Fail(error); return true; }
        }
        static IEnumerable<CodeInstruction> RoamChoice(IEnumerable<CodeInstruction> input)
        {
            // Expects exactly one 0.8 double constant in _OrderSquadRoam.
            return ReplaceConstant(input, OpCodes.Ldc_R8, 0.8, "RoamThreshold", 1);
        }
        static double RoamThreshold(object manager)
        {
            // restChance 0 gives 1.0; 20 gives 0.8, the same as the native constant.
            return Active(manager) ? 1d - Live.restChance / 100d : 0.8;
        }
        static IEnumerable<CodeInstruction> OrderCadence(IEnumerable<CodeInstruction> input)
        {
            // Expects exactly two 10f constants in OnFactionSystemUpdate.
            return ReplaceConstant(input, OpCodes.Ldc_R4, 10d, "OrderSeconds", 2);
        }
        static float OrderSeconds(object manager)
        {
            return Active(manager) ? Live.orderInterval : 10f;
        }
        /// <summary>
        /// Prefix that scales the duration argument in place; linger 0.2 turns a 60-second rest
        /// into 12. Quest and task squads keep the native duration.
        /// </summary>
        static void ShortenRest(object __instance, AISquad squad, ref float duration)
        {
            if (Active(__instance) && squad != null && !squad.IsQuestControlled && !squad.IsBoundToTask)
                duration *= Live.linger;
        }
        /// <summary>
        /// Returns the agent's existing point and skips the original. If any point is vacant, the
        /// native assignment runs. Otherwise it tries up to 256 offsets from FormationOffset, keeps
        /// the first one at least 2 units from the origin and from every existing offset, adds it
        /// as a child point, and lets the original assign it. If none is free, the original runs
        /// unchanged.
        /// </summary>
        static bool EnsureFormationSlot(AIHumanSquadFormation __instance, AIAgent agent,
            List<AIHumanSquadFormation.FormationPoint> ____formationPoints,
            ref AIHumanSquadFormation.FormationPoint __result)
        {
            if (Live == null || !Live.settingsReady || !Live.war || agent == null ||
                agent.Faction != FactionName.gangsters_one || agent.Squad == null ||
                agent.Squad.IsQuestControlled || agent.Squad.IsBoundToTask)
                return true;
            try
            {
                bool vacant = false;
                foreach (AIHumanSquadFormation.FormationPoint point in ____formationPoints)
                {
                    if (ReferenceEquals(point.Agent, agent)) { __result = point; return false; }
                    if (point.Agent == null) vacant = true;
                }
                if (vacant) return true;
                SpacingGrid grid = new SpacingGrid();
                grid.Add(0, 0, null);
                foreach (AIHumanSquadFormation.FormationPoint point in ____formationPoints)
                    grid.Add(point.Offset.x, point.Offset.y, null);
                for (int i = 0; i < 256; i++)
                {
                    float x, y; DirectorRules.FormationOffset(i, out x, out y);
                    if (!grid.Free(x, y, 2)) continue;
                    Vector2 offset = new Vector2(x, y);
                    Transform parent = new GameObject("Gunner extra formation point").transform;
                    parent.position = __instance.transform.TransformPoint(offset);
                    parent.SetParent(__instance.transform);
                    ____formationPoints.Add(new AIHumanSquadFormation.FormationPoint(parent, offset));
                    Live.formationCount += 1;
                    return true;
                }
            }
            catch (Exception error) { Live.Fail(error); }
            return true;
        }
    }
}
