/*
 * Gives chosen non-player boss bodies extra defenses on the server by hooking damage, stat
 * recalculation, healing and state changes through Harmony. Setup must run before Hook, since
 * every hook reads the config entries it binds and Applies depends on the name-to-toggle map it
 * fills. On each hit, Prefix shrinks the part of the post-armor damage above a share of full
 * combined health and passes the pre-hit health+shield+barrier to Postfix. Postfix turns the loss
 * into extra armor on a StormboundArmor component, which decays every physics step and is added
 * back in RecalcPostfix. Body start and state-machine hooks also give certain bosses BoostHp
 * stacks and, in the harvester's second phase, a marker that blocks Heal after one second.
 */
using System;
using System.Security;
using System.Security.Permissions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

[assembly: SecurityPermission(SecurityAction.RequestMinimum, SkipVerification = true)]
[assembly: System.Runtime.CompilerServices.IgnoresAccessChecksTo("Assembly-CSharp")]
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple is true so several assembly-level uses can each name one assembly; the runtime
    /// matches this attribute by its full name, which is why it is declared in this namespace.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { AssemblyName = assemblyName; }
        public string AssemblyName { get; }
    }
}

namespace BossSuperArmor
{
    // "Stormbound Defenses" - modeled on Stormbound False Son's defenses.
    internal static class Stormbound
    {
        /// <summary>
        /// These are all null until Setup binds them.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, SoftCap, Adaptive, GiveVanillaAdaptive;
        internal static ConfigEntry<float> CapPercent, ExcessMult, ExtraPerPercent, ExtraDecay, ExtraCap;
        internal static ConfigEntry<float> EchoHpMult;
        internal static ConfigEntry<float> AnimaP2HpMult;
        internal static ConfigEntry<bool> AnimaP2NoHeal;

        /// <summary>
        /// IndexOf compares these names exactly and case-sensitively, unlike the ignore-case lookup
        /// in nameToToggle.
        /// </summary>
        private static readonly string[] AnimaBodies = new[] { "ReaperBossBody", "ReaperBossMalachiteBody", "ReaperBossSoulBody" };

        /// <summary>
        /// Set by the first phase-2 state seen and cleared by the listed phase-1, start and end
        /// states and at every stage start; OnBodyStart reads it to treat bodies that spawn late.
        /// </summary>
        internal static bool harvesterPhase2;

        /// <summary>
        /// Each group pairs a display name with body names. A key such as "Big Boss" becomes the
        /// entry "Apply_BigBoss". A body name listed in two groups keeps the later group's toggle.
        /// This should run before any body is checked, because Applies caches misses for good.
        /// </summary>
        internal static void Setup(ConfigFile cfg, params System.Collections.Generic.KeyValuePair<string, string[]>[] groups)
        {
            Enabled = cfg.Bind("Stormbound Defenses", "Enabled", true, "Give the major bosses below Stormbound False Son's increased adaptive armor and soft damage cap.");
            SoftCap = cfg.Bind("Stormbound Defenses", "SoftDamageCap", true, "Soft damage cap: damage from a single hit above CapPercent of max HP is reduced.");
            CapPercent = cfg.Bind("Stormbound Defenses", "CapPercent", 15f, "Soft cap threshold, percent of max HP (Stormbound False Son: 15).");
            ExcessMult = cfg.Bind("Stormbound Defenses", "ExcessMultiplier", 0.5f, "Multiplier for the part of a hit above the cap (Stormbound False Son: 0.5 = halved).");
            Adaptive = cfg.Bind("Stormbound Defenses", "IncreasedAdaptiveArmor", true, "Increased adaptive armor (vanilla adaptive armor plus an extra adaptive layer).");
            GiveVanillaAdaptive = cfg.Bind("Stormbound Defenses", "GiveVanillaAdaptiveArmor", true, "Make sure the boss has the vanilla adaptive armor (+30 armor per 1% HP lost, -40/s, max 400).");
            ExtraPerPercent = cfg.Bind("Stormbound Defenses", "ExtraArmorPerPercentLost", 30f, "Extra adaptive armor gained per 1% of max HP lost.");
            ExtraDecay = cfg.Bind("Stormbound Defenses", "ExtraArmorDecayPerSecond", 40f, "Extra adaptive armor lost per second.");
            ExtraCap = cfg.Bind("Stormbound Defenses", "ExtraArmorCap", 400f, "Maximum extra adaptive armor (on top of the vanilla 400).");
            EchoHpMult = cfg.Bind("Echo of Providence HP", "HealthMultiplierV2", 4f, "Max HP multiplier for every phase of the Echo of Providence fight (Providence and both worms; not the phase 3 shadow clones). 1 = vanilla.");
            AnimaP2HpMult = cfg.Bind("Anima Harvester Phase 2", "HealthMultiplier", 4f, "Max HP multiplier for the Anima Harvester's second phase. 1 = vanilla.");
            AnimaP2NoHeal = cfg.Bind("Anima Harvester Phase 2", "NoHealing", true, "The second phase cannot recover HP by any means (healing, regen, lifesteal...).");
            foreach (var group in groups)
            {
                var t = cfg.Bind("Stormbound Defenses", "Apply_" + group.Key.Replace(" ", string.Empty), true, "Apply to " + group.Key + ".");
                foreach (var n in group.Value) { nameToToggle[n] = t; }
            }
        }

        internal static void Hook(Harmony h)
        {
            // TakeDamageProcess is preferred and TakeDamage with the same parameter is the
            // fallback. Priority.First puts this prefix ahead of other prefixes on the method, so
            // they see the capped damage.
            var td = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) }) ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) });
            h.Patch(td,
                prefix: new HarmonyMethod(typeof(Stormbound), "Prefix") { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(Stormbound), "Postfix"));
            // The extra armor is added after the game computes stats, so every recalculation puts
            // it back.
            h.Patch(AccessTools.Method(typeof(RoR2.CharacterBody), "RecalculateStats"),
                postfix: new HarmonyMethod(typeof(Stormbound), "RecalcPostfix"));
            RoR2.CharacterBody.onBodyStartGlobal += OnBodyStart;

            // Anima Harvester phase 2: detected when a state machine switches to a phase 2 state.
            h.Patch(AccessTools.Method(typeof(EntityStateMachine), "SetState", new[] { typeof(EntityStates.EntityState) }),
                postfix: new HarmonyMethod(typeof(Stormbound), "PhasePostfix"));

            h.Patch(AccessTools.Method(typeof(HealthComponent), "Heal"),
                prefix: new HarmonyMethod(typeof(Stormbound), "HealPrefix"));
            // Without this reset, a flag left on from an earlier stage would give phase-2
            // treatment to new bodies.
            Stage.onStageStartGlobal += s => { harvesterPhase2 = false; };
        }

        /// <summary>
        /// Bodies with no team component count as enemies here.
        /// </summary>
        private static bool IsAnima(CharacterBody b)
        {
            return b && Array.IndexOf(AnimaBodies, BodyCatalog.GetBodyName(b.bodyIndex)) >= 0
                   && (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player);
        }

        /// <summary>
        /// Matching on the full type name needs no compile-time reference to those state types. The
        /// first phase-2 state sets the flag and treats every live matching body, while later
        /// phase-2 states do nothing while the flag stays set.
        /// </summary>
        private static void PhasePostfix(EntityStates.EntityState newState)
        {
            if (newState == null || !NetworkServer.active) { return; }
            switch (newState.GetType().FullName)
            {
                case "EntityStates.Missions.ChampRush.ReaperSpawnSecondPhase":
                case "EntityStates.Missions.ChampRush.ReaperFightSecondPhase":
                case "EntityStates.ChampRushReaper.ReaperSecondPhaseSpawnTransition":
                case "EntityStates.ChampRushReaper.PhaseTransitionSpawnState":
                    if (!harvesterPhase2)
                    {
                        harvesterPhase2 = true;
                        BossSuperArmorPlugin.Log.LogInfo("Anima Harvester phase 2 started.");
                        foreach (var b in CharacterBody.readOnlyInstancesList)
                        {
                            if (IsAnima(b)) { ApplyAnimaP2(b); }
                        }
                    }
                    break;
                case "EntityStates.Missions.ChampRush.ReaperSpawn":
                case "EntityStates.Missions.ChampRush.ReaperFight":
                case "EntityStates.Missions.ChampRush.StartChampRush":
                case "EntityStates.Missions.ChampRush.Finished":
                case "EntityStates.Missions.ChampRush.FailChampRush":
                    harvesterPhase2 = false;
                    break;
            }
        }

        // Marks a phase 2 master or body; noHeal blocks healing.
        private class AnimaP2 : MonoBehaviour { public bool noHeal; }

        /// <summary>
        /// The marker sits on the master so it outlives the body. If the master is already marked,
        /// a new body only gets a copy of the marker with its current noHeal and receives no more
        /// items, so each master is boosted once.
        /// </summary>
        private static void ApplyAnimaP2(CharacterBody b)
        {
            if (!b || !b.master || !b.inventory) { return; }
            var existing = b.master.GetComponent<AnimaP2>();
            if (existing)
            {
                if (!b.GetComponent<AnimaP2>()) { b.gameObject.AddComponent<AnimaP2>().noHeal = existing.noHeal; }
                return;
            }
            var marker = b.master.gameObject.AddComponent<AnimaP2>();
            int count = Mathf.RoundToInt((AnimaP2HpMult.Value - 1f) * 10f); // 1 BoostHp item = +10% max HP
            // At the default of 4, count is (4-1)*10 = 30 stacks, or +300%. A multiplier of 1 or
            // less gives nothing, and 1.04 rounds to 0.
            if (count > 0) { b.inventory.GiveItem(RoR2Content.Items.BoostHp, count); }
            BossSuperArmorPlugin.Log.LogInfo("Anima Harvester phase 2: HP x" + AnimaP2HpMult.Value + " on " + BodyCatalog.GetBodyName(b.bodyIndex));

            // Lock healing after a short delay.
            if (BossSuperArmorPlugin.Instance)
            {
                // With no plugin instance no coroutine runs, so noHeal stays false and healing is
                // never blocked.
                BossSuperArmorPlugin.Instance.StartCoroutine(LockHealing(b, marker));
            }
        }

        /// <summary>
        /// If the master's marker has been destroyed within the second, nothing is locked.
        /// Otherwise both the master marker and the body marker get noHeal, and a body marker is
        /// created if the body has none.
        /// </summary>
        private static System.Collections.IEnumerator LockHealing(CharacterBody b, AnimaP2 marker)
        {
            yield return new WaitForSeconds(1f);
            if (!marker) { yield break; }
            marker.noHeal = true;
            if (b && !b.GetComponent<AnimaP2>()) { b.gameObject.AddComponent<AnimaP2>().noHeal = true; }
            else if (b) { b.GetComponent<AnimaP2>().noHeal = true; }
        }

        /// <summary>
        /// Returning false skips the original Heal, and setting __result to 0 reports that nothing
        /// was healed. The body's marker is checked first and the master's second.
        /// </summary>
        private static bool HealPrefix(HealthComponent __instance, ref float __result)
        {
            if (!AnimaP2NoHeal.Value || !__instance || !__instance.body) { return true; }
            var marker = __instance.body.GetComponent<AnimaP2>();
            // Fall back to the marker on the master.
            if (!marker && __instance.body.master) { marker = __instance.body.master.GetComponent<AnimaP2>(); }
            if (marker && marker.noHeal) { __result = 0f; return false; }
            return true;
        }

        // Body names mapped to the toggle of their boss group.
        private static readonly System.Collections.Generic.Dictionary<string, ConfigEntry<bool>> nameToToggle =
            new System.Collections.Generic.Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches only the hits; checkedIdx records every index that has been looked up, so
        /// unmatched names are not looked up again. Neither set is ever cleared.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<BodyIndex, ConfigEntry<bool>> indexToToggle = new System.Collections.Generic.Dictionary<BodyIndex, ConfigEntry<bool>>();
        private static readonly System.Collections.Generic.HashSet<BodyIndex> checkedIdx = new System.Collections.Generic.HashSet<BodyIndex>();

        /// <summary>
        /// The toggle's Value is read on every call, so turning a group or the whole feature off
        /// takes effect on the next hit. Player-team bodies never qualify.
        /// </summary>
        internal static bool Applies(CharacterBody b)
        {
            // A body with no catalog entry gets nothing.
            if (!Enabled.Value || !b || b.bodyIndex == BodyIndex.None)
            {
                return false;
            }
            ConfigEntry<bool> t;
            if (!indexToToggle.TryGetValue(b.bodyIndex, out t))
            {
                if (checkedIdx.Contains(b.bodyIndex))
                {
                    return false;
                }
                checkedIdx.Add(b.bodyIndex);
                string n = BodyCatalog.GetBodyName(b.bodyIndex);
                if (n == null || !nameToToggle.TryGetValue(n, out t))
                {
                    return false;
                }
                indexToToggle[b.bodyIndex] = t;
            }
            return t.Value && (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player);
        }

        /// <summary>
        /// Each of the three parts has its own try block, so a failure in one does not skip the
        /// others.
        /// </summary>
        private static void OnBodyStart(CharacterBody b)
        {
            // Bodies spawned while phase 2 is active get the phase 2 treatment too.
            try
            {
                if (NetworkServer.active && harvesterPhase2 && IsAnima(b)) { ApplyAnimaP2(b); }
            }
            catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Anima P2: " + e.Message); }

            // Echo of Providence fight: give Providence and both worms HP.
            try
            {
                // EchoHpGiven on the master keeps a body that spawns again under the same master
                // from stacking more BoostHp. The marker is only added when count is above zero.
                if (NetworkServer.active && b && b.master && b.inventory && Array.IndexOf(EchoHpBodies, BodyCatalog.GetBodyName(b.bodyIndex)) >= 0
                    && (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player) && !b.master.GetComponent<EchoHpGiven>())
                {
                    int count = Mathf.RoundToInt((EchoHpMult.Value - 1f) * 10f); // 1 BoostHp item = +10% max HP
                    if (count > 0)
                    {
                        b.master.gameObject.AddComponent<EchoHpGiven>();
                        b.inventory.GiveItem(RoR2Content.Items.BoostHp, count);
                        BossSuperArmorPlugin.Log.LogInfo("Echo of Providence HP x" + EchoHpMult.Value + " for " + BodyCatalog.GetBodyName(b.bodyIndex));
                    }
                }
            }
            catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Echo HP: " + e.Message); }

            try
            {
                // StormboundArmor is only attached at spawn, so a body that spawns while Adaptive
                // is off never gets the extra layer.
                if (!NetworkServer.active || !Applies(b) || !Adaptive.Value)
                {
                    return;
                }
                if (!b.GetComponent<StormboundArmor>()) { b.gameObject.AddComponent<StormboundArmor>(); }
                if (GiveVanillaAdaptive.Value && b.inventory && RoR2Content.Items.AdaptiveArmor
                    && b.inventory.GetItemCount(RoR2Content.Items.AdaptiveArmor) <= 0)
                {
                    // Given only when the body holds no AdaptiveArmor, so the vanilla stack is
                    // never doubled.
                    b.inventory.GiveItem(RoR2Content.Items.AdaptiveArmor, 1);
                }
            }
            catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Stormbound setup: " + e.Message); }
        }

        private class EchoHpGiven : MonoBehaviour { }

        private static readonly string[] EchoHpBodies =
        {
            "ProvBody", "ProvDesperationBody", "ProvFinalBody", "ProvStationaryBody", // Providence
            "GildedWurmLaserBody", "GildedWurmOrbBody", // both worms
        };

        private static void Prefix(HealthComponent __instance, DamageInfo damageInfo, out float __state)
        {
            // -1 tells Postfix to skip. It stays -1 for bodies Applies rejects and when the try
            // block throws before the pool is recorded.
            __state = -1f;
            try
            {
                if (!NetworkServer.active || damageInfo == null || damageInfo.rejected || !__instance || !__instance.alive)
                {
                    return;
                }
                CharacterBody b = __instance.body;
                if (!Applies(b))
                {
                    return;
                }
                // The pool is recorded even when the soft cap is off, so the adaptive layer still
                // grows.
                __state = __instance.health + __instance.shield + __instance.barrier;
                if (!SoftCap.Value || damageInfo.damage <= 0f)
                {
                    return;
                }
                // Compare the effective (post-armor) hit against the cap.
                float effMult = 1f;
                if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
                {
                    float arm = b.armor + __instance.adaptiveArmorValue;
                    // Armor 100 gives 0.5 and armor -100 gives 2 - 0.5 = 1.5, so negative armor
                    // raises damage, toward a limit of 2.
                    effMult = arm >= 0 ? 100f / (100f + arm) : 2f - 100f / (100f - arm);
                }
                float effective = damageInfo.damage * effMult;
                // For a fullCombinedHealth of 10000 at 15%, cap = 1500. A 4000 hit at armor 100
                // has effMult 0.5, so effective is 2000. Capped is then 1500 + 500*0.5 = 1750, and
                // the damage becomes 1750/0.5 = 3500.
                float cap = __instance.fullCombinedHealth * Mathf.Max(0f, CapPercent.Value) / 100f;
                // The effMult check keeps the division below from dividing by zero.
                if (cap <= 0f || effective <= cap || effMult <= 0f)
                {
                    return;
                }
                float capped = cap + (effective - cap) * Mathf.Clamp01(ExcessMult.Value);
                damageInfo.damage = capped / effMult;
            }
            catch
            {
                // A failed cap must not break damage.
            }
        }

        private static void Postfix(HealthComponent __instance, float __state)
        {
            if (__state < 0f || !__instance || !Adaptive.Value)
            {
                return;
            }
            try
            {
                // This counts every loss during the call, not just the capped hit.
                float lost = __state - (__instance.health + __instance.shield + __instance.barrier);
                if (lost <= 0f || __instance.fullCombinedHealth <= 0f)
                {
                    return;
                }
                StormboundArmor sa = __instance.body ? __instance.body.GetComponent<StormboundArmor>() : null;
                if (sa)
                {
                    // For a fullCombinedHealth of 10000, a loss of 500 is 5%, which at 30 per
                    // percent adds 150 armor before the cap.
                    sa.Add(lost / __instance.fullCombinedHealth * 100f * ExtraPerPercent.Value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs after every stat recalculation, including the ones Refresh triggers, so the current
        /// extra is never lost.
        /// </summary>
        private static void RecalcPostfix(CharacterBody __instance)
        {
            if (!__instance)
            {
                return;
            }
            StormboundArmor sa = __instance.GetComponent<StormboundArmor>();
            if (sa && sa.extra > 0f)
            {
                __instance.armor += sa.extra;
            }
        }
    }

    /// <summary>
    /// Holds the extra adaptive armor for one body; it is attached only by OnBodyStart.
    /// </summary>
    public class StormboundArmor : MonoBehaviour
    {
        /// <summary>
        /// Clamped to ExtraCap when added and to 0 as it decays.
        /// </summary>
        public float extra;
        /// <summary>
        /// The extra value last pushed into stats through RecalculateStats.
        /// </summary>
        private float applied;
        private CharacterBody body;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        public void Add(float v)
        {
            // v is a fraction of health lost, so it is never negative, and extra only shrinks
            // through decay.
            extra = Mathf.Min(Stormbound.ExtraCap.Value, extra + v);
            Refresh();
        }

        /// <summary>
        /// Decay runs every physics step, but stats are recalculated only when extra has drifted 4
        /// or more from applied or has reached 0. At 40 per second and a 0.02 s step, extra falls
        /// 0.8 per step, so stats update about every fifth step.
        /// </summary>
        private void FixedUpdate()
        {
            if (extra <= 0f)
            {
                // This catches extra hitting 0 between refreshes so the last armor bonus is
                // removed.
                if (applied != 0f) { Refresh(); }
                return;
            }
            extra = Mathf.Max(0f, extra - Stormbound.ExtraDecay.Value * Time.fixedDeltaTime);
            if (Mathf.Abs(extra - applied) >= 4f || extra == 0f) { Refresh(); }
        }

        private void Refresh()
        {
            // applied is set before RecalculateStats, so RecalcPostfix reads the same extra that
            // this records.
            applied = extra;
            if (body)
            {
                body.RecalculateStats();
            }
        }
    }
}
