// The host's part, done outside the game: loads the plugin as the loader does and plays the fight
// typed on standard input, one command a line (see README.md).
using System;
using System.Globalization;
using System.Linq;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BossSuperArmor.Example
{
    public static class Program
    {
        /// <summary>
        /// Handed to every Mithrix controller by SetUpMithrixArmor; Describe and the tests read
        /// this buff's timer, and the effect's name is what the stub's EffectManager prints.
        /// </summary>
        public static readonly BuffDef SuperArmor = new BuffDef { name = "BrotherSuperArmor" };
        public static readonly GameObject ArmorEffect = new GameObject("SuperArmorEffect");
        public static BossSuperArmorPlugin Plugin;
        /// <summary>
        /// The state machine that the state command sets; it is created only after onLoad has run.
        /// </summary>
        public static EntityStateMachine Encounter;
        /// <summary>
        /// The body last spawned; hit, heal and the line printed after each command all act on it.
        /// </summary>
        public static CharacterBody Target;

        public static void Main(string[] args)
        {
            Load(args);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    // Empty words are dropped, so runs of spaces don't matter; a blank line leaves
                    // no words, words[0] throws, and the catch below reports it.
                    Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    Console.WriteLine(Describe(Target));
                }
                catch (Exception e)
                {
                    // Any failed command, such as a bad number or an unknown state name, is
                    // printed, and reading goes on with the next line.
                    Console.WriteLine("error: " + line + ": " + e.Message);
                }
            }
        }

        // The game's start-up, in its order: Mithrix's prefab and the body catalog, the plugin,
        // onLoad, then the first stage.
        public static void Load(params string[] bodyNames)
        {
            NetworkServer.active = true;
            GameObject brother = new GameObject("BrotherBody");
            SetUpMithrixArmor(brother.AddComponent<BrotherSuperArmorController>());
            // The prefab is in place at its address, with its armor controller set up, before the
            // plugin exists.
            Addressables.assets["RoR2/Base/Brother/BrotherBody.prefab"] = brother;
            foreach (string name in bodyNames)
            {
                BodyCatalog.Register(name);
            }
            // The plugin is created before onLoad is raised, so anything it attaches to onLoad
            // runs here, once.
            Plugin = new GameObject("BepInEx").AddComponent<BossSuperArmorPlugin>();
            RoR2Application.onLoad?.Invoke();
            Encounter = new GameObject("Encounter").AddComponent<EntityStateMachine>();
            NewStage();
        }

        private static void SetUpMithrixArmor(BrotherSuperArmorController controller)
        {
            Traverse t = Traverse.Create(controller);
            t.Field("buffToApply").SetValue(SuperArmor);
            t.Field("requiredKarma").SetValue(1);
            t.Field("applicationEffectPrefab").SetValue(ArmorEffect);
        }

        // The old stage's bodies go with it.
        public static void NewStage()
        {
            // readOnlyInstancesList builds a new list of live bodies on each call, so destroying
            // them while walking it leaves the loop's list unchanged.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                UnityEngine.Object.Destroy(body.gameObject);
            }
            Stage.onStageStartGlobal?.Invoke(new GameObject("Stage").AddComponent<Stage>());
        }

        public static void SetKarma(int karma)
        {
            // Replaces any earlier manager rather than changing it; a test that sets instance to
            // null has no manager until this is called again.
            KarmaManager.instance = new GameObject("Karma").AddComponent<KarmaManager>();
            KarmaManager.instance.karmaEnabled = true;
            KarmaManager.instance.effectiveKarma = karma;
        }

        // A monster-team body with its master and inventory; Mithrix's bodies carry his armor
        // controller as on the prefab.
        public static CharacterBody Spawn(string name, float health, float shield = 0f)
        {
            BodyIndex index = BodyCatalog.FindBodyIndex(name);
            CharacterMaster master = new GameObject(name + "Master").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<Inventory>();
            GameObject gameObject = new GameObject(name);
            gameObject.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            gameObject.AddComponent<HealthComponent>();
            Target = gameObject.AddComponent<CharacterBody>();
            // A name not yet in the catalog is registered here and gets the next index, since
            // indexes follow registration order.
            Target.bodyIndex = index == BodyIndex.None ? BodyCatalog.Register(name) : index;
            Target.master = master;
            Target.baseMaxHealth = health;
            Target.baseMaxShield = shield;
            if (name.StartsWith("Brother"))
            {
                SetUpMithrixArmor(gameObject.AddComponent<BrotherSuperArmorController>());
            }
            // Called last, once master, health and shield are set: its RecalculateStats raises
            // health from 0 by the new maximum, so a 1000 body starts at 1000, and shield is then
            // filled to its maximum.
            Target.Start();
            return Target;
        }

        public static DamageInfo Hit(float damage, DamageType type = DamageType.Generic)
        {
            DamageInfo damageInfo = new DamageInfo { damage = damage, damageType = new DamageTypeCombo { damageType = type } };
            Target.healthComponent.TakeDamageProcess(damageInfo);
            return damageInfo;
        }

        public static void Wait(float seconds)
        {
            // Rounded to whole fixed steps; at a 0.02 s step, 5.1 s is 255 steps, and zero or
            // negative seconds run none.
            for (int i = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); i > 0; i--)
            {
                Engine.FixedStep();
            }
        }

        public static void Run(string[] words)
        {
            // Parsed with the invariant culture, so 1.5 reads the same in every locale; a missing
            // word throws and Main reports it.
            float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                case "karma": SetKarma(int.Parse(words[1])); break;
                case "spawn": Spawn(words[1], Number(2), words.Length > 3 ? Number(3) : 0f); break;
                // The word bypass may come anywhere after the amount; it makes the hit skip armor.
                case "hit": Hit(Number(1), words.Contains("bypass") ? DamageType.BypassArmor : DamageType.Generic); break;
                case "heal": Target.healthComponent.Heal(Number(1)); break;
                // The word is a full type name looked up in the assembly that defines EntityState,
                // e.g. EntityStates.Missions.BrotherEncounter.Phase4; an unknown name throws
                // rather than giving null, and the state is made with its parameterless
                // constructor.
                case "state": Encounter.SetState((EntityState)Activator.CreateInstance(typeof(EntityState).Assembly.GetType(words[1], true))); break;
                case "wait": Wait(Number(1)); break;
                case "stage": NewStage(); break;
                default: throw new FormatException("unknown command");
            }
        }

        public static string Describe(CharacterBody body)
        {
            // Unity's object test: false for null and for a body destroyed by a new stage.
            if (!body)
            {
                return "no target";
            }
            HealthComponent health = body.healthComponent;
            body.buffTimers.TryGetValue(SuperArmor, out float armorLeft);
            return string.Format(CultureInfo.InvariantCulture,
                "{0}: health {1:0.##}/{2:0.##} shield {3:0.##} armor {4:0.##} super armor {5:0.##}s BoostHp {6} AdaptiveArmor {7} alive {8}",
                body.gameObject.name, health.health, body.maxHealth, health.shield, body.armor, armorLeft,
                body.inventory.GetItemCount(RoR2Content.Items.BoostHp), body.inventory.GetItemCount(RoR2Content.Items.AdaptiveArmor), health.alive);
        }
    }
}
