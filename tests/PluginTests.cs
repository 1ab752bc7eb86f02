/*
 * Checks the plugin's armor, soft-cap, adaptive-armor, health-boost and healing rules by driving
 * it through the host example's Program against the stub game. The static constructor writes a
 * config file as a user would have edited it and loads everything once; each test's constructor
 * then starts a new stage, destroying the previous test's bodies, and sets karma to 1. With binds
 * one setting, gives it a value for a single test body and puts the old value back. Most hits skip
 * armor, so every expected number can be traced by hand.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using EntityStates.Missions.ChampRush;
using FathomlessVoidling.Controllers;
using RoR2;
using UnityEngine;
using Xunit;
using static BossSuperArmor.Example.Program;

// The plugin's state is static and shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BossSuperArmor.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Armor-skipping damage reaches barrier, shield and health unchanged, which keeps expected
        /// health exact.
        /// </summary>
        private const DamageType Bypass = DamageType.BypassArmor;

        // Loaded once, as the host example loads it, after the user has edited the config file.
        static PluginTests()
        {
            Directory.CreateDirectory("BepInEx/config");
            // Beside BeetleQueen2Body the list holds an empty name and a lower-case spelling of a
            // built-in body; ExtraBodyNamesFromTheConfigFileNeverReplaceABuiltInBody expects the
            // built-in rule to stay.
            File.WriteAllText("BepInEx/config/custom.BossSuperArmor.cfg", "[Extra Bodies]\nExtraBodyNames = BeetleQueen2Body, , solusheartbody\n");
            // Only these three names are in the catalog when the plugin loads; other names are
            // registered at their first Spawn.
            Load("SolusHeartBody", "BeetleQueen2Body", "ProvBody");
        }

        public PluginTests()
        {
            NewStage();
            SetKarma(1);
        }

        private static void With<T>(string section, string key, T value, Action test)
        {
            // The test value is only the default: an entry the plugin has already bound is
            // returned as it is, so old holds its current value, and T must match the entry's type
            // or the cast fails.
            ConfigEntry<T> entry = Plugin.Config.Bind(section, key, value, "");
            T old = entry.Value;
            entry.Value = value;
            // Restored in finally, so a failed assertion doesn't leave the setting changed for
            // later tests.
            try { test(); }
            finally { entry.Value = old; }
        }

        private static float ArmorLeft(CharacterBody body)
        {
            return body.buffTimers.TryGetValue(SuperArmor, out float left) ? left : 0f;
        }

        private static float Health { get { return Target.healthComponent.health; } }

        // Two hits of 15% of the pool, just under the soft cap: armor starts for any threshold up
        // to 30%. Returns the seconds of armor the resolved rule gave.
        private static float ArmorFor(string name)
        {
            Spawn(name, 1000f);
            // The pool is read after Start, so bodies given BoostHp are measured at their raised
            // size: ProvBody's 4000 makes each hit 600.
            float part = 0.15f * Target.healthComponent.fullCombinedHealth;
            Hit(part, Bypass);
            Hit(part, Bypass);
            return ArmorLeft(Target);
        }

        private static int BoostHp(CharacterBody body) { return body.inventory.GetItemCount(RoR2Content.Items.BoostHp); }

        [Fact]
        public void CrossingTheThresholdRefundsTheOverflowAndArmorsForTheDuration()
        {
            CharacterBody boss = Spawn("SolusHeartBody", 1000f);
            Hit(100f, Bypass);
            Hit(140f, Bypass);
            Assert.Equal(760f, Health);
            Assert.False(boss.HasBuff(SuperArmor));
            // 340 of 1000 lost passes the 250 (25%) mark by 90, so health is held at 750 and the
            // 90 is given back.
            Hit(100f, Bypass);
            Assert.Equal(750f, Health);
            Assert.Equal(5f, ArmorLeft(boss));
            // Taken in full under armor, but left out of the count, which starts again after the
            // crossing.
            Hit(100f, Bypass);
            Assert.Equal(650f, Health);
            Wait(5.1f);
            Assert.False(boss.HasBuff(SuperArmor));
            // Had the armored hit counted, this one would reach the threshold.
            Hit(150f, Bypass);
            Assert.False(boss.HasBuff(SuperArmor));
        }

        [Fact]
        public void AHitBiggerThanThePoolLeavesTheBossAtTheThresholdWithItsOwnFlags()
        {
            Spawn("SolusHeartBody", 1000f);
            // 5000 on a 1000 body: health stops at the 750 mark, the body lives, and the hit's
            // damage type is left as given, NonLethal included below.
            DamageInfo hit = Hit(5000f, Bypass);
            Assert.True(Target.healthComponent.alive);
            Assert.Equal(750f, Health);
            Assert.Equal(Bypass, hit.damageType.damageType);

            Spawn("SolusHeartBody", 1000f);
            Assert.Equal(Bypass | DamageType.NonLethal, Hit(5000f, Bypass | DamageType.NonLethal).damageType.damageType);
        }

        [Fact]
        public void ShieldAndBarrierCountAndTakeTheRefundWhenHealthWasNotHit()
        {
            CharacterBody boss = Spawn("SolusHeartBody", 1000f, 1000f);
            boss.healthComponent.barrier = 100f;
            // 25% of 2000 is 500: 100 barrier and 400 shield, the 80 over refunded to shield.
            Hit(290f, Bypass);
            Hit(290f, Bypass);
            Assert.Equal(1000f, Health);
            Assert.Equal(600f, boss.healthComponent.shield);
            Assert.Equal(0f, boss.healthComponent.barrier);
            Assert.True(boss.HasBuff(SuperArmor));
        }

        [Fact]
        public void KarmaGatesArmorUnlessItIsNotRequired()
        {
            // No manager, karma 0 and disabled karma each give no armor; karma 1 gives 5 s, and
            // with RequireKarma off the body is armored even with no manager.
            KarmaManager.instance = null;
            Assert.Equal(0f, ArmorFor("SolusHeartBody"));
            SetKarma(0);
            Assert.Equal(0f, ArmorFor("SolusHeartBody"));
            SetKarma(1);
            KarmaManager.instance.karmaEnabled = false;
            Assert.Equal(0f, ArmorFor("SolusHeartBody"));
            SetKarma(1);
            Assert.Equal(5f, ArmorFor("SolusHeartBody"));
            KarmaManager.instance = null;
            With("General", "RequireKarma", false, () => Assert.Equal(5f, ArmorFor("SolusHeartBody")));
        }

        [Fact]
        public void MithrixPrefabGivesTheBuffAndTheEffect()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The stub's EffectManager prints its line, so standard output is captured here and
            // put back even if the hits fail.
            Console.SetOut(output);
            try { ArmorFor("SolusHeartBody"); }
            finally { Console.SetOut(console); }
            Assert.True(Target.HasBuff(SuperArmor));
            Assert.False(Target.HasBuff(DLC4Content.Buffs.DamageReduction));
            Assert.Contains("Effect SuperArmorEffect on SolusHeartBody", output.ToString());
        }

        [Fact]
        public void MithrixVanillaArmorRunsOnlyWhenHisPhaseRuleIsDisabled()
        {
            // 1% is under his 10% threshold: only the vanilla handler would armor him.
            Spawn("BrotherBody", 1000f);
            Hit(10f, Bypass);
            Assert.False(Target.HasBuff(SuperArmor));
            With("Mithrix Phase 1", "Enabled", false, () =>
            {
                Spawn("BrotherBody", 1000f);
                Hit(10f, Bypass);
                Assert.True(Target.HasBuff(SuperArmor));
            });
        }

        [Fact]
        public void ProvidencePhaseComesFromTheEncounterThenTheBodyAndWormsAlwaysUsePhase2()
        {
            // Expected seconds: 15 for ProvFinalBody, 1 for ProvBody until the encounter's Phase3,
            // then 5; the worm gets 2 either way, and a new stage brings ProvBody back to 1 though
            // the machine still holds Phase3.
            Assert.Equal(15f, ArmorFor("ProvFinalBody"));
            Assert.Equal(1f, ArmorFor("ProvBody"));
            Encounter.SetState(new EntityStates.Missions.ProvidenceBossEncounter.Phase3());
            Assert.Equal(5f, ArmorFor("ProvBody"));
            Assert.Equal(2f, ArmorFor("GildedWurmOrbBody"));
            NewStage();
            Assert.Equal(1f, ArmorFor("ProvBody"));
        }

        [Fact]
        public void MithrixAndFalseSonPhasesComeFromTheEncounterThenTheBody()
        {
            With("Mithrix Phase 4", "Duration", 8f, () =>
            {
                Assert.Equal(8f, ArmorFor("BrotherHurtBody"));
                Assert.Equal(5f, ArmorFor("BrotherBody"));
                Encounter.SetState(new EntityStates.Missions.BrotherEncounter.Phase4());
                Assert.Equal(8f, ArmorFor("BrotherBody"));
            });
            With("False Son Phase 3", "Duration", 3f, () =>
            {
                Assert.Equal(3f, ArmorFor("FalseSonBossBodyBrokenLunarShard"));
                Assert.Equal(1f, ArmorFor("FalseSonBossBody"));
                Encounter.SetState(new EntityStates.MeridianEvent.Phase3());
                Assert.Equal(3f, ArmorFor("FalseSonBossBody"));
            });
        }

        [Fact]
        public void VoidlingPhaseComesFromTheBodyNameElseTheMissionController()
        {
            With("Voidling Phase 3", "Duration", 4f, () =>
            {
                Assert.Equal(4f, ArmorFor("MiniVoidRaidCrabBodyPhase3"));
                Assert.Equal(2f, ArmorFor("VoidRaidCrabBody"));
                // With a mission controller at phase 2 the plain body gets the Phase 3 duration;
                // once the controller is destroyed it falls back to 2.
                FathomlessMissionController mission = new GameObject("Mission").AddComponent<FathomlessMissionController>();
                mission.phase = 2;
                Assert.Equal(4f, ArmorFor("VoidRaidCrabBody"));
                UnityEngine.Object.Destroy(mission.gameObject);
                Assert.Equal(2f, ArmorFor("VoidRaidCrabBody"));
            });
        }

        [Fact]
        public void ExtraBodyNamesFromTheConfigFileNeverReplaceABuiltInBody()
        {
            Assert.Equal(1f, ArmorFor("BeetleQueen2Body"));
            Assert.Equal(5f, ArmorFor("SolusHeartBody"));
        }

        [Fact]
        public void ABodyMissingFromTheCatalogAtLoadIsResolvedAtItsFirstHit()
        {
            // The name is missing when the plugin loads; Spawn registers it, and its hits still
            // get SolusHeartBody's 5 s.
            Assert.Equal(BodyIndex.None, BodyCatalog.FindBodyIndex("SolusHeartBody_Offering"));
            Assert.Equal(5f, ArmorFor("SolusHeartBody_Offering"));
        }

        [Fact]
        public void SoftCapHalvesThePostArmorExcessOfHostileTrackedBodies()
        {
            KarmaManager.instance = null;
            CharacterBody boss = Spawn("SolusWingBody", 10000f);
            boss.baseArmor = 100f;
            boss.RecalculateStats();
            // 7000 at armor 100 is 3500: 1500 + 2000 x 0.5.
            Hit(7000f);
            Assert.Equal(7500f, Health);

            boss = Spawn("SolusWingBody", 10000f);
            boss.baseArmor = -100f;
            boss.RecalculateStats();
            // 2000 at armor -100 is 3000: 1500 + 1500 x 0.5.
            Hit(2000f);
            Assert.Equal(7750f, Health);

            // A body on the player team is not capped: 3500 stays 3500, as it does for
            // SolusWingBody with Apply_SolusWing off.
            Spawn("SolusWingBody", 10000f).teamComponent.teamIndex = TeamIndex.Player;
            Hit(3500f, Bypass);
            Assert.Equal(6500f, Health);
            With("Stormbound Defenses", "Apply_SolusWing", false, () =>
            {
                Spawn("SolusWingBody", 10000f);
                Hit(3500f, Bypass);
                Assert.Equal(6500f, Health);
            });
        }

        [Fact]
        public void AdaptiveArmorGrowsWithHealthLostUpToItsCapAndDecays()
        {
            KarmaManager.instance = null;
            CharacterBody boss = Spawn("SolusWingBody", 1000f);
            Assert.Equal(1, boss.inventory.GetItemCount(RoR2Content.Items.AdaptiveArmor));
            boss.Start();
            Assert.Equal(1, boss.inventory.GetItemCount(RoR2Content.Items.AdaptiveArmor));
            // Expected armor: 150 after losing 5%, 400 (the cap) after 55%, then 356 to 364 a
            // second later and 0 after ten more.
            Hit(50f, Bypass);
            Assert.Equal(150f, boss.armor, 2);
            Hit(500f, Bypass);
            Assert.Equal(400f, boss.armor, 2);
            Wait(1f);
            Assert.InRange(boss.armor, 356f, 364f);
            Wait(10f);
            Assert.Equal(0f, boss.armor);
        }

        [Fact]
        public void EchoOfProvidenceBodiesGetTheirHpOncePerMaster()
        {
            CharacterBody prov = Spawn("ProvBody", 1000f);
            // 30 BoostHp items at 10% each give 1000 × (1 + 0.1 × 30) = 4000, and health rises
            // from 1000 to 4000 with the maximum; a second Start adds no more.
            Assert.Equal(30, BoostHp(prov));
            Assert.Equal(4000f, Health, 2);
            prov.Start();
            Assert.Equal(30, BoostHp(prov));
            Assert.Equal(30, BoostHp(Spawn("GildedWurmLaserBody", 1000f)));
        }

        [Fact]
        public void AnimaHarvesterPhase2BoostsHpAndBlocksHealingUntilItEnds()
        {
            KarmaManager.instance = null;
            CharacterBody reaper = Spawn("ReaperBossBody", 1000f);
            Hit(100f, Bypass);
            // Entering phase 2 gives 30 BoostHp; healing still works at once, and a
            // ReaperBossSoulBody spawned during the phase gets the items too.
            Encounter.SetState(new ReaperSpawnSecondPhase());
            Assert.Equal(30, BoostHp(reaper));
            Assert.Equal(10f, reaper.healthComponent.Heal(10f));
            Assert.Equal(30, BoostHp(Spawn("ReaperBossSoulBody", 1000f)));
            // 1.1 s into the phase healing adds nothing; with NoHealing off it adds 10 again.
            Wait(1.1f);
            Assert.Equal(0f, reaper.healthComponent.Heal(10f));
            With("Anima Harvester Phase 2", "NoHealing", false, () => Assert.Equal(10f, reaper.healthComponent.Heal(10f)));

            // After Finished a new ReaperBossMalachiteBody gets no items, nor does a
            // ReaperBossBody after a new stage, even with the machine back in phase 2.
            Encounter.SetState(new Finished());
            Assert.Equal(0, BoostHp(Spawn("ReaperBossMalachiteBody", 1000f)));
            Encounter.SetState(new ReaperSpawnSecondPhase());
            NewStage();
            Assert.Equal(0, BoostHp(Spawn("ReaperBossBody", 1000f)));
        }
    }
}
