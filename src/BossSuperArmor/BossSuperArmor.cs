/*
 * Gives selected boss bodies a timed damage-reduction buff each time they lose a configured share
 * of their combined health, by patching HealthComponent's damage method with a Harmony prefix and
 * postfix. Awake binds one config rule per boss or phase, maps body names to those rules, and
 * registers hooks; ResolveBodyIndices turns the names into BodyIndex sets once the catalog loads,
 * and TryGetRule resolves any it missed on first sight. On each hit the prefix picks the
 * phase-specific rule through ResolveRule, saves pre-hit health, shield and barrier in a HitState,
 * and may force the hit NonLethal; the postfix measures the loss, accumulates it on a
 * SuperArmorTracker, and when the allowance is crossed refunds the overflow and applies the buff.
 * Phase counters are set from state machine transitions and reset at each stage start, and the
 * buff, karma requirement and effect are read from the BrotherBody prefab's
 * BrotherSuperArmorController.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BossSuperArmor
{
    /// <summary>
    /// Plugin entry type; the static Instance lets the static Harmony patch methods reach the
    /// per-instance config rules and index sets.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class BossSuperArmorPlugin : BaseUnityPlugin
    {
        public const string GUID = "custom.BossSuperArmor";
        public const string NAME = "BossSuperArmor";
        public const string VERSION = "1.5.0";

        /// <summary>
        /// Addressable key loaded in Awake so the vanilla super armor controller's fields can be
        /// read.
        /// </summary>
        private const string BrotherBodyPath = "RoR2/Base/Brother/BrotherBody.prefab";

        /// <summary>
        /// Each name array is used to map names to a rule in Awake and passed to Stormbound.Setup;
        /// the False Son, Mithrix, Voidling, Providence and wurm arrays also classify indices into
        /// phase sets in ResolveBodyIndices and TryGetRule.
        /// </summary>
        private static readonly string[] FalseSonBodies = { "FalseSonBossBody", "FalseSonBossBodyLunarShard", "FalseSonBossBodyBrokenLunarShard" };
        private static readonly string[] SolusWingBodies = { "SolusWingBody" };
        private static readonly string[] SolusHeartBodies = { "SolusHeartBody", "SolusHeartBody_Offering" };
        private static readonly string[] AnimaHarvesterBodies = { "ReaperBossBody", "ReaperBossMalachiteBody", "ReaperBossSoulBody" };
        private static readonly string[] MithrixBodies = { "BrotherBody", "BrotherHurtBody", "BrotherHurtBodyP3" };
        private static readonly string[] VoidlingBodies = {
            "MiniVoidRaidCrabBodyBase", "MiniVoidRaidCrabBodyPhase1", "MiniVoidRaidCrabBodyPhase2",
            "MiniVoidRaidCrabBodyPhase3", "VoidRaidCrabBody", "VoidRaidCrabJointBody"
        };
        private static readonly string[] ProvidenceBodyNames = { "ProvBody", "ProvDesperationBody", "ProvFinalBody", "ProvStationaryBody" };
        /// <summary>
        /// Both wurm bodies always use the Providence Phase 2 rule, whatever the current encounter
        /// phase.
        /// </summary>
        private static readonly string[] WurmBodyNames = { "GildedWurmLaserBody", "GildedWurmOrbBody" };

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static BossSuperArmorPlugin Instance;

        /// <summary>
        /// Set from the prefab or the DamageReduction fallback; while still null the damage prefix
        /// ignores every hit.
        /// </summary>
        internal static BuffDef ArmorBuff;
        /// <summary>
        /// Defaults to 1 and is overwritten by the prefab's requiredKarma field when that
        /// controller is found.
        /// </summary>
        internal static int RequiredKarma = 1;
        /// <summary>
        /// May stay null; the postfix spawns the effect only when it is set.
        /// </summary>
        internal static GameObject ApplicationEffect;

        private ConfigEntry<bool> requireKarma;
        private ConfigEntry<string> extraBodies;
        private ArmorRule provP1;
        private ArmorRule provP2;
        private ArmorRule provP3;
        private ArmorRule provP4;
        private ArmorRule[] falseSonRules;
        /// <summary>
        /// Zero means no phase state has been seen this stage, so ResolveRule falls back to
        /// inferring the phase from the body name.
        /// </summary>
        internal static int falseSonPhase;
        private ArmorRule[] mithrixRules;
        internal static int mithrixPhase;
        private ArmorRule[] voidlingRules;
        /// <summary>
        /// Set from Providence encounter state names; zero means unknown, and it is reset to zero
        /// on every stage start.
        /// </summary>
        internal static int providencePhase;
        /// <summary>
        /// One configurable rule: the on/off switch, threshold percent and duration bound under a
        /// config section named after the boss or phase.
        /// </summary>
        private class ArmorRule
        {
            public string name;
            public ConfigEntry<bool> enabled;
            public ConfigEntry<float> thresholdPercent;
            public ConfigEntry<float> duration;

            /// <summary>
            /// Converts the percent to a fraction with a floor of 0.001, so a zero or negative
            /// setting still needs some loss: 10 gives 0.1, 0 gives 0.001.
            /// </summary>
            public float Threshold { get { return Mathf.Max(0.001f, thresholdPercent.Value / 100f); } }
        }

        /// <summary>
        /// Name lookups ignore case; Map overwrites existing names, while extra body names are only
        /// added when not already present.
        /// </summary>
        private readonly Dictionary<string, ArmorRule> bodyNameToRule = new Dictionary<string, ArmorRule>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by ResolveBodyIndices and extended by TryGetRule for bodies found only by name
        /// lookup later.
        /// </summary>
        private readonly Dictionary<BodyIndex, ArmorRule> bodyRules = new Dictionary<BodyIndex, ArmorRule>();
        private readonly HashSet<BodyIndex> providenceBodies = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> wurmBodies = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> falseSonIdx = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> mithrixIdx = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> voidlingIdx = new HashSet<BodyIndex>();
        /// <summary>
        /// Reflection handles for the optional mission controller; they stay null when that type is
        /// not loaded, and VoidlingPhase then cannot ask it.
        /// </summary>
        private static PropertyInfo fathomlessInstance;
        private static MethodInfo fathomlessGetPhase;
        /// <summary>
        /// Indices already looked up by name in TryGetRule, so each unknown index costs at most one
        /// catalog name lookup.
        /// </summary>
        private readonly HashSet<BodyIndex> lateChecked = new HashSet<BodyIndex>();

        /// <summary>
        /// Passed by Harmony from prefix to postfix through __state; the default value has tracked
        /// false, which makes the postfix return at once.
        /// </summary>
        private struct HitState
        {
            public bool tracked;
            public bool addedNonLethal;
            public float preHealth;
            public float preShield;
            public float preBarrier;
            /// <summary>
            /// Loss still permitted before the threshold is crossed, computed in the prefix from
            /// the rule and the tracker.
            /// </summary>
            public float allowed;
            public float duration;
        }

        /// <summary>
        /// Binds every rule first so all config sections exist, maps names to rules, then registers
        /// load callbacks and patches; each patch sits in its own try so one failing hook leaves
        /// the others active.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;

            requireKarma = Config.Bind("General", "RequireKarma", true,
                "If true, bosses only get super armor when run Karma meets Mithrix's requirement (Karma 1). " +
                "If false, always applied.");

            // Only index 0 of the False Son, Mithrix and Voidling rule arrays is mapped to bodies;
            // the other phases are reached through ResolveRule and Pick.
            falseSonRules = new ArmorRule[]
            {
                Rule("False Son Phase 1", "", 10f, 1f),
                Rule("False Son Phase 2", "", 10f, 1f),
                Rule("False Son Phase 3", "", 10f, 1f),
            };

            var solusWing = Rule("Solus Wing", "", 10f, 2f);
            var solusHeart = Rule("Solus Heart", "", 25f, 5f);
            var animaHarvester = Rule("Anima Harvester", "both phases", 25f, 10f);

            provP1 = Rule("Echo of Providence Phase 1", "", 10f, 1f);
            provP2 = Rule("Echo of Providence Phase 2", "both worms", 10f, 2f);
            provP3 = Rule("Echo of Providence Phase 3", "", 10f, 5f);
            provP4 = Rule("Echo of Providence Phase 4", "", 25f, 15f);

            mithrixRules = new ArmorRule[]
            {
                Rule("Mithrix Phase 1", "replaces Mithrix's vanilla super armor values", 10f, 5f),
                Rule("Mithrix Phase 2", "replaces Mithrix's vanilla super armor values", 10f, 5f),
                Rule("Mithrix Phase 3", "replaces Mithrix's vanilla super armor values", 10f, 5f),
                Rule("Mithrix Phase 4", "replaces Mithrix's vanilla super armor values", 10f, 5f),
            };

            voidlingRules = new ArmorRule[]
            {
                Rule("Voidling Phase 1", "vanilla, OldFathomlessVoidling, Kestrel FathomlessVoidling", 1f, 2f),
                Rule("Voidling Phase 2", "vanilla, OldFathomlessVoidling, Kestrel FathomlessVoidling", 1f, 2f),
                Rule("Voidling Phase 3", "vanilla, OldFathomlessVoidling, Kestrel FathomlessVoidling", 1f, 2f),
            };

            // Optional dependency located by type name; when it is absent the lookup gives null
            // and the reflection handles stay unset.
            Type fathomlessController = AccessTools.TypeByName("FathomlessVoidling.Controllers.FathomlessMissionController");
            if (fathomlessController != null)
            {
                fathomlessInstance = AccessTools.Property(fathomlessController, "instance");
                fathomlessGetPhase = AccessTools.Method(fathomlessController, "GetCurrentPhase");
            }

            extraBodies = Config.Bind("Extra Bodies", "ExtraBodyNames", "",
                "Comma-separated extra body names (e.g. BeetleQueen2Body) to also receive super armor.");
            // A single rule shared by every name listed in ExtraBodyNames.
            var extra = Rule("Extra Bodies", "bodies listed in ExtraBodyNames", 10f, 1f);

            // Later Map calls overwrite earlier ones for the same name, and the extra names below
            // only add names not yet mapped, so a listed SolusWingBody keeps the Solus Wing rule.
            Map(falseSonRules[0], FalseSonBodies);
            Map(solusWing, SolusWingBodies);
            Map(solusHeart, SolusHeartBodies);
            Map(animaHarvester, AnimaHarvesterBodies);
            Map(mithrixRules[0], MithrixBodies);
            Map(voidlingRules[0], VoidlingBodies);
            Map(provP1, ProvidenceBodyNames);
            Map(provP2, WurmBodyNames);
            // An empty setting splits into one empty string, which the length check skips.
            foreach (string n in extraBodies.Value.Split(','))
            {
                string t = n.Trim();
                if (t.Length > 0 && !bodyNameToRule.ContainsKey(t))
                {
                    bodyNameToRule[t] = extra;
                }
            }


            Stormbound.Setup(Config,
                new KeyValuePair<string, string[]>("Solus Wing", SolusWingBodies),
                new KeyValuePair<string, string[]>("Solus Heart", SolusHeartBodies),
                new KeyValuePair<string, string[]>("Anima Harvester", AnimaHarvesterBodies),
                new KeyValuePair<string, string[]>("Echo of Providence", ProvidenceBodyNames),
                new KeyValuePair<string, string[]>("Mithrix", MithrixBodies),
                new KeyValuePair<string, string[]>("Voidling", VoidlingBodies));

            // Loaded asynchronously; until Completed fires, ArmorBuff is null and no hit is
            // tracked.
            Addressables.LoadAssetAsync<GameObject>(BrotherBodyPath).Completed += (AsyncOperationHandle<GameObject> handle) => ReadMithrixArmor(handle.Result);

            // Body names can only be turned into indices once the body catalog has loaded.
            RoR2Application.onLoad += ResolveBodyIndices;
            // Clears all three encounter phase counters so one stage's phase never carries into
            // the next; Voidling has no counter and is resolved from the body instead.
            Stage.onStageStartGlobal += delegate { providencePhase = 0; falseSonPhase = 0; mithrixPhase = 0; };

            var harmony = new Harmony(GUID);
            try
            {
                // Patches TakeDamageProcess if it exists, otherwise TakeDamage, with the same
                // prefix and postfix pair.
                MethodInfo take = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new Type[] { typeof(DamageInfo) })
                               ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new Type[] { typeof(DamageInfo) });
                harmony.Patch(take,
                    prefix: new HarmonyMethod(typeof(BossSuperArmorPlugin), "TakeDamagePrefix"),
                    postfix: new HarmonyMethod(typeof(BossSuperArmorPlugin), "TakeDamagePostfix"));
            }
            catch (Exception e)
            {
                Log.LogError("Could not hook damage: " + e);
            }

            try
            {
                Stormbound.Hook(harmony);
            }
            catch (Exception e)
            {
                Log.LogError("Could not hook Stormbound defenses: " + e);
            }

            // Disable Mithrix's own super armor when enabled.
            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(BrotherSuperArmorController), "OnDamageDealtServer"),
                    prefix: new HarmonyMethod(typeof(BossSuperArmorPlugin), "VanillaArmorPrefix"));
            }
            catch (Exception e)
            {
                Log.LogError("Could not hook vanilla super armor: " + e);
            }

            try
            {
                // This postfix sees every state change of every state machine and is what updates
                // the encounter phase counters.
                harmony.Patch(
                    AccessTools.Method(typeof(EntityStateMachine), "SetState", new Type[] { typeof(EntityState) }),
                    postfix: new HarmonyMethod(typeof(BossSuperArmorPlugin), "SetStatePostfix"));
            }
            catch (Exception e)
            {
                Log.LogError("Could not hook state machine: " + e);
            }
        }

        /// <summary>
        /// The section name doubles as the rule name, and the optional note is appended in
        /// parentheses to the Enabled description.
        /// </summary>
        private ArmorRule Rule(string section, string note, float threshold, float duration)
        {
            string noteText = string.IsNullOrEmpty(note) ? "" : " (" + note + ")";
            return new ArmorRule
            {
                name = section,
                enabled = Config.Bind(section, "Enabled", true, "Apply super armor to " + section + noteText + "."),
                thresholdPercent = Config.Bind(section, "HealthThresholdPercent", threshold,
                    "Super armor activates every time this percent of max HP is lost."),
                duration = Config.Bind(section, "Duration", duration, "Super armor duration in seconds."),
            };
        }

        /// <summary>
        /// Overwrites any rule already mapped to the same name.
        /// </summary>
        private void Map(ArmorRule rule, string[] names)
        {
            foreach (string n in names)
            {
                bodyNameToRule[n] = rule;
            }
        }

        /// <summary>
        /// Clears all sets first so a repeated load rebuilds rather than mixes old indices; names
        /// not in the catalog are logged and skipped.
        /// </summary>
        private void ResolveBodyIndices()
        {
            bodyRules.Clear();
            providenceBodies.Clear();
            wurmBodies.Clear();
            falseSonIdx.Clear();
            mithrixIdx.Clear();
            voidlingIdx.Clear();
            foreach (KeyValuePair<string, ArmorRule> kvp in bodyNameToRule)
            {
                BodyIndex index = BodyCatalog.FindBodyIndex(kvp.Key);
                if (index == BodyIndex.None)
                {
                    Log.LogInfo("Body not found (DLC/mod not installed?): " + kvp.Key);
                    continue;
                }
                bodyRules[index] = kvp.Value;
                // Classification uses Array.IndexOf, which compares names exactly, unlike the
                // case-ignoring dictionary.
                if (Array.IndexOf(ProvidenceBodyNames, kvp.Key) >= 0)
                {
                    providenceBodies.Add(index);
                }
                if (Array.IndexOf(WurmBodyNames, kvp.Key) >= 0)
                {
                    wurmBodies.Add(index);
                }
                if (Array.IndexOf(FalseSonBodies, kvp.Key) >= 0) falseSonIdx.Add(index);
                if (Array.IndexOf(MithrixBodies, kvp.Key) >= 0) mithrixIdx.Add(index);
                if (Array.IndexOf(VoidlingBodies, kvp.Key) >= 0) voidlingIdx.Add(index);
            }
            Log.LogInfo("Super armor targets resolved: " + bodyRules.Count);
        }

        /// <summary>
        /// Reads private controller fields through Traverse, searching inactive children too; a
        /// missing prefab, controller or buff leaves ArmorBuff for the fallback below.
        /// </summary>
        private static void ReadMithrixArmor(GameObject brotherPrefab)
        {
            try
            {
                BrotherSuperArmorController controller = brotherPrefab
                    ? brotherPrefab.GetComponentInChildren<BrotherSuperArmorController>(true)
                    : null;
                if (controller != null)
                {
                    Traverse t = Traverse.Create(controller);
                    BuffDef buff = t.Field("buffToApply").GetValue<BuffDef>();
                    if (buff != null)
                    {
                        ArmorBuff = buff;
                    }
                    RequiredKarma = t.Field("requiredKarma").GetValue<int>();
                    ApplicationEffect = t.Field("applicationEffectPrefab").GetValue<GameObject>();
                    Log.LogInfo("Using Mithrix super armor buff=" + (ArmorBuff ? ArmorBuff.name : "null") + " karma=" + RequiredKarma);
                }
                else
                {
                    Log.LogWarning("BrotherSuperArmorController not found on Mithrix; using defaults.");
                }
            }
            catch (Exception e)
            {
                Log.LogError(e);
            }

            // Runs after a missing controller, a null buff field or an exception alike, so
            // ArmorBuff ends up set once this completes.
            if (ArmorBuff == null)
            {
                ArmorBuff = DLC4Content.Buffs.DamageReduction;
                Log.LogWarning("Falling back to DLC4 DamageReduction buff.");
            }
        }
        /// <summary>
        /// Takes the last character of the new state's full type name as the phase digit, so a
        /// state ending in Phase3 sets that encounter's counter to 3; a non-digit ending leaves the
        /// counter unchanged.
        /// </summary>
        private static void SetStatePostfix(EntityState newState)
        {
            if (newState == null)
            {
                return;
            }
            string name = newState.GetType().FullName;
            if (name == null)
            {
                return;
            }
            int phase;
            if (name.StartsWith("EntityStates.Missions.ProvidenceBossEncounter.Phase", StringComparison.Ordinal))
            {
                if (int.TryParse(name.Substring(name.Length - 1), out phase))
                {
                    providencePhase = phase;
                }
            }
            else if (name.StartsWith("EntityStates.MeridianEvent.Phase", StringComparison.Ordinal))
            {
                if (int.TryParse(name.Substring(name.Length - 1), out phase))
                {
                    falseSonPhase = phase;
                }
            }
            else if (name.StartsWith("EntityStates.Missions.BrotherEncounter.Phase", StringComparison.Ordinal))
            {
                if (int.TryParse(name.Substring(name.Length - 1), out phase))
                {
                    mithrixPhase = phase;
                }
            }
        }

        // Returning false in a prefix skips Mithrix's vanilla OnDamageDealtServer while this mod handles the body.
        private static bool VanillaArmorPrefix(BrotherSuperArmorController __instance)
        {
            try
            {
                // Returning true lets the vanilla controller run as normal.
                if (Instance == null || __instance == null)
                {
                    return true;
                }
                // Reads the controller's private body field, falling back to a CharacterBody on
                // the same object.
                CharacterBody body = Traverse.Create(__instance).Field("body").GetValue<CharacterBody>();
                if (!body)
                {
                    body = __instance.GetComponent<CharacterBody>();
                }
                if (!body)
                {
                    return true;
                }
                ArmorRule rule;
                // Decided by the phase-resolved rule, so disabling for example Mithrix Phase 2
                // lets the vanilla armor run during that phase.
                if (Instance.TryGetRule(body, out rule) && Instance.ResolveRule(body, rule).enabled.Value)
                {
                    return false;
                }
            }
            catch
            {
            }
            // Any exception also falls through to the vanilla behaviour.
            return true;
        }

        /// <summary>
        /// Check order matters: wurms return Phase 2 before the Providence check, phased bosses use
        /// their counter or body name, and any other body keeps its mapped rule. With
        /// providencePhase 0 a ProvDesperationBody gets provP3.
        /// </summary>
        private ArmorRule ResolveRule(CharacterBody body, ArmorRule rule)
        {
            if (wurmBodies.Contains(body.bodyIndex))
            {
                return provP2;
            }
            if (falseSonIdx.Contains(body.bodyIndex))
            {
                // A phase counter seen this stage wins; otherwise the body name decides.
                return Pick(falseSonRules, falseSonPhase > 0 ? falseSonPhase : FalseSonPhaseFromBody(body));
            }
            if (mithrixIdx.Contains(body.bodyIndex))
            {
                return Pick(mithrixRules, mithrixPhase > 0 ? mithrixPhase : MithrixPhaseFromBody(body));
            }
            if (voidlingIdx.Contains(body.bodyIndex))
            {
                return Pick(voidlingRules, VoidlingPhase(body));
            }
            if (!providenceBodies.Contains(body.bodyIndex))
            {
                return rule;
            }
            switch (providencePhase)
            {
                case 1: return provP1;
                case 2: return provP2;
                case 3: return provP3;
                case 4: return provP4;
            }
            // No phase state seen yet, so infer the phase from the body.
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            if (name == "ProvDesperationBody") return provP3;
            if (name == "ProvFinalBody") return provP4;
            return provP1;
        }

        /// <summary>
        /// Clamps the phase to 1..length, so 0 picks the first rule and a value above the count
        /// picks the last; Mithrix phase 4 gives index 3.
        /// </summary>
        private static ArmorRule Pick(ArmorRule[] rules, int phase)
        {
            return rules[Mathf.Clamp(phase, 1, rules.Length) - 1];
        }

        /// <summary>
        /// Used only when no Mithrix encounter phase was seen: BrotherHurtBodyP3 gives 3,
        /// BrotherHurtBody gives 4, anything else 1.
        /// </summary>
        private static int MithrixPhaseFromBody(CharacterBody body)
        {
            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
            if (bodyName == "BrotherHurtBodyP3")
            {
                return 3;
            }
            if (bodyName == "BrotherHurtBody")
            {
                return 4;
            }
            return 1;
        }

        /// <summary>
        /// Fast path is the resolved dictionary; otherwise each index gets one name lookup, and a
        /// match is cached and classified into the same sets ResolveBodyIndices fills.
        /// </summary>
        private bool TryGetRule(CharacterBody body, out ArmorRule rule)
        {
            if (bodyRules.TryGetValue(body.bodyIndex, out rule))
            {
                return true;
            }
            if (body.bodyIndex == BodyIndex.None || lateChecked.Contains(body.bodyIndex))
            {
                return false;
            }
            lateChecked.Add(body.bodyIndex);
            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
            if (bodyName != null && bodyNameToRule.TryGetValue(bodyName, out rule))
            {
                bodyRules[body.bodyIndex] = rule;
                if (Array.IndexOf(MithrixBodies, bodyName) >= 0) mithrixIdx.Add(body.bodyIndex);
                if (Array.IndexOf(FalseSonBodies, bodyName) >= 0) falseSonIdx.Add(body.bodyIndex);
                if (Array.IndexOf(VoidlingBodies, bodyName) >= 0) voidlingIdx.Add(body.bodyIndex);
                if (Array.IndexOf(ProvidenceBodyNames, bodyName) >= 0) providenceBodies.Add(body.bodyIndex);
                if (Array.IndexOf(WurmBodyNames, bodyName) >= 0)
                {
                    wurmBodies.Add(body.bodyIndex);
                }
                Log.LogInfo("Late-resolved super armor target: " + bodyName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Used only when falseSonPhase is zero; each lunar shard variant maps to its own phase,
        /// any other name to 1.
        /// </summary>
        private static int FalseSonPhaseFromBody(CharacterBody body)
        {
            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
            if (bodyName == "FalseSonBossBodyBrokenLunarShard") return 3;
            if (bodyName == "FalseSonBossBodyLunarShard") return 2;
            return 1;
        }

        /// <summary>
        /// Name suffixes decide first; otherwise the optional controller's phase, which this code
        /// treats as zero-based, is shifted by one, and anything failing or negative yields phase
        /// 1.
        /// </summary>
        private static int VoidlingPhase(CharacterBody body)
        {
            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
            if (bodyName.EndsWith("Phase1")) return 1;
            if (bodyName.EndsWith("Phase2")) return 2;
            if (bodyName.EndsWith("Phase3")) return 3;
            // The vanilla base body also appears during phases, so ask the soft-dep mission controller.
            try
            {
                if (fathomlessInstance != null && fathomlessGetPhase != null)
                {
                    object instance = fathomlessInstance.GetValue(null, null);
                    // The Unity null check treats a destroyed controller as absent.
                    if (instance is UnityEngine.Object unityObj && unityObj)
                    {
                        int p = Convert.ToInt32(fathomlessGetPhase.Invoke(instance, null));
                        if (p >= 0) return p + 1;
                    }
                }
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// With the setting off the armor is always allowed; otherwise it needs a KarmaManager with
        /// karma enabled and effective karma at least RequiredKarma, so karma 0 against the default
        /// 1 blocks it.
        /// </summary>
        private bool KarmaAllows()
        {
            if (!requireKarma.Value)
            {
                return true;
            }
            KarmaManager karma = KarmaManager.instance;
            if (!karma || !karma.IsKarmaEnabled())
            {
                return false;
            }
            return karma.GetEffectiveKarma() >= RequiredKarma;
        }

        /// <summary>
        /// Server only. Skips bodies with no rule, a disabled rule, no buff, failed karma, or the
        /// buff already active, so no loss accumulates while the armor is up.
        /// </summary>
        private static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo, out HitState __state)
        {
            __state = default(HitState);
            try
            {
                if (!NetworkServer.active || Instance == null || damageInfo == null || !__instance || !__instance.alive)
                {
                    return;
                }
                CharacterBody body = __instance.body;
                if (!body)
                {
                    return;
                }
                ArmorRule rule;
                if (!Instance.TryGetRule(body, out rule))
                {
                    return;
                }
                rule = Instance.ResolveRule(body, rule);
                if (!rule.enabled.Value || !ArmorBuff || !Instance.KarmaAllows())
                {
                    return;
                }
                if (body.HasBuff(ArmorBuff))
                {
                    return;
                }

                SuperArmorTracker tracker = body.GetComponent<SuperArmorTracker>();
                if (!tracker)
                {
                    // Added on the first tracked hit and kept on the body's object, so accumulated
                    // loss persists across hits.
                    tracker = body.gameObject.AddComponent<SuperArmorTracker>();
                }

                // Example: a 10% threshold and 10000 combined health give total 1000; with 700
                // already accumulated, allowed is 300.
                float total = rule.Threshold * __instance.fullCombinedHealth;
                __state.tracked = true;
                __state.allowed = Mathf.Max(0f, total - tracker.damageAccumulated);
                // Duration is floored at 0.05 seconds so a zero setting still applies the buff.
                __state.duration = Mathf.Max(0.05f, rule.duration.Value);
                __state.preHealth = __instance.health;
                __state.preShield = __instance.shield;
                __state.preBarrier = __instance.barrier;

                float pool = __state.preHealth + __state.preShield + __state.preBarrier;
                // Make the hit non-lethal when the remaining allowance is smaller than the whole health pool.
                if (__state.allowed < pool && (damageInfo.damageType.damageType & DamageType.NonLethal) != DamageType.NonLethal)
                {
                    // The hit then cannot kill, so the postfix can refund the overflow on a living
                    // body; the flag records that this code, not the caller, added NonLethal.
                    damageInfo.damageType.damageType |= DamageType.NonLethal;
                    __state.addedNonLethal = true;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e);
            }
        }

        /// <summary>
        /// Measures the real loss from the saved pre-hit values and either adds it to the tracker
        /// or triggers the armor.
        /// </summary>
        private static void TakeDamagePostfix(HealthComponent __instance, DamageInfo damageInfo, HitState __state)
        {
            if (!__state.tracked)
            {
                return;
            }
            try
            {
                if (__state.addedNonLethal)
                {
                    // Removes only the NonLethal flag the prefix added, leaving the damage type as
                    // it was before the hit.
                    damageInfo.damageType.damageType &= ~DamageType.NonLethal;
                }
                if (!__instance)
                {
                    return;
                }
                CharacterBody body = __instance.body;
                SuperArmorTracker tracker = body ? body.GetComponent<SuperArmorTracker>() : null;
                if (!tracker)
                {
                    return;
                }

                // Measured in health+shield+barrier, not just health, so shield and barrier damage count too.
                float healthLost = Mathf.Max(0f, __state.preHealth - __instance.health);
                float shieldLost = Mathf.Max(0f, __state.preShield - __instance.shield);
                float barrierLost = Mathf.Max(0f, __state.preBarrier - __instance.barrier);
                float dealt = healthLost + shieldLost + barrierLost;

                // A hit that removed nothing leaves the accumulated loss unchanged.
                if (dealt <= 0f)
                {
                    return;
                }

                // Below the allowance the loss just accumulates toward the threshold.
                if (dealt < __state.allowed)
                {
                    tracker.damageAccumulated += dealt;
                    return;
                }

                // Crossing the threshold: negate the overflow and trigger the armor.
                float overflow = dealt - __state.allowed;
                if (__instance.alive && overflow > 0f)
                {
                    float healthRestore = Mathf.Min(overflow, healthLost);
                    overflow -= healthRestore;
                    float shieldRestore = Mathf.Min(overflow, shieldLost);
                    overflow -= shieldRestore;
                    float barrierRestore = Mathf.Min(overflow, barrierLost);
                    if (healthRestore > 0f)
                    {
                        // The Network-prefixed setters change the synced values rather than only
                        // the local fields.
                        __instance.Networkhealth = __instance.health + healthRestore;
                    }
                    if (shieldRestore > 0f)
                    {
                        __instance.Networkshield = __instance.shield + shieldRestore;
                    }
                    if (barrierRestore > 0f)
                    {
                        __instance.Networkbarrier = __instance.barrier + barrierRestore;
                    }
                }

                // Reset on every crossing, even if the body died, so the next count starts from
                // zero.
                tracker.damageAccumulated = 0f;

                if (__instance.alive && body)
                {
                    // While this buff lasts the prefix returns early, so the next threshold count
                    // only begins after it expires.
                    body.AddTimedBuff(ArmorBuff, __state.duration);
                    if (ApplicationEffect)
                    {
                        // Effect is centred on the body, scaled by its radius and sent to clients.
                        EffectManager.SpawnEffect(ApplicationEffect, new EffectData
                        {
                            origin = body.corePosition,
                            rootObject = body.gameObject,
                            scale = body.radius,
                        }, true);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e);
            }
        }
    }

    /// <summary>
    /// Per-body store of combined health, shield and barrier lost since the last armor trigger; the
    /// postfix adds to it and resets it to zero each time the buff is applied.
    /// </summary>
    public class SuperArmorTracker : MonoBehaviour
    {
        public float damageAccumulated;
    }
}
