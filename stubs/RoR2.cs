// Stand-in for the game's own code (assembly Assembly-CSharp, namespaces RoR2 and EntityStates):
// the plain host behaviour that the plugin's patches and handlers rest on, and no more.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public enum TeamIndex { Player, Monster }

    [Flags]
    public enum DamageType { Generic = 0, NonLethal = 1, BypassArmor = 2 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
    }

    public class DamageInfo
    {
        public float damage;
        public DamageTypeCombo damageType;
        public bool rejected;
    }

    public class BuffDef : UnityEngine.Object { }

    public class ItemDef : UnityEngine.Object { }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef BoostHp = new ItemDef { name = "BoostHp" };
            public static ItemDef AdaptiveArmor = new ItemDef { name = "AdaptiveArmor" };
        }
    }

    public static class DLC4Content
    {
        public static class Buffs
        {
            public static BuffDef DamageReduction = new BuffDef { name = "DamageReduction" };
        }
    }

    public static class BodyCatalog
    {
        private static readonly List<string> names = new List<string>();

        // Called by the host for each body it has; the index is the order of registration.
        public static BodyIndex Register(string name)
        {
            names.Add(name);
            return (BodyIndex)(names.Count - 1);
        }

        public static BodyIndex FindBodyIndex(string name) { return (BodyIndex)names.IndexOf(name); }

        public static string GetBodyName(BodyIndex index) { return index >= 0 && (int)index < names.Count ? names[(int)index] : null; }
    }

    public static class RoR2Application
    {
        // Raised by the host once its catalogs are built.
        public static Action onLoad;
    }

    public class Stage : MonoBehaviour
    {
        // Raised by the host when a stage starts.
        public static Action<Stage> onStageStartGlobal;
    }

    public class KarmaManager : MonoBehaviour
    {
        // Set by the host for a run that has one.
        public static KarmaManager instance;
        public bool karmaEnabled;
        public int effectiveKarma;

        public bool IsKarmaEnabled() { return karmaEnabled; }
        public int GetEffectiveKarma() { return effectiveKarma; }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();
        public event Action onInventoryChanged;

        public void GiveItem(ItemDef item, int count)
        {
            items[item] = GetItemCount(item) + count;
            onInventoryChanged?.Invoke();
        }

        public int GetItemCount(ItemDef item) { return items.TryGetValue(item, out int count) ? count : 0; }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory { get { return GetComponent<Inventory>(); } }
    }

    public class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList { get { return instances.FindAll(b => b); } }

        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;
        public float baseMaxHealth;
        public float baseMaxShield;
        public float baseArmor;
        public float maxHealth;
        public float maxShield;
        public float armor;
        public Vector3 corePosition;
        public float radius = 1f;
        // Seconds left on each timed buff.
        public readonly Dictionary<BuffDef, float> buffTimers = new Dictionary<BuffDef, float>();

        public Inventory inventory { get { return master ? master.inventory : null; } }
        public TeamComponent teamComponent { get { return GetComponent<TeamComponent>(); } }
        public HealthComponent healthComponent { get { return GetComponent<HealthComponent>(); } }

        private void Awake() { instances.Add(this); }

        // Called by the host once the body is set up, as Unity calls Start; the body starts at
        // full shield, and at full health through its first RecalculateStats.
        public void Start()
        {
            if (inventory) { inventory.onInventoryChanged += RecalculateStats; }
            RecalculateStats();
            healthComponent.shield = maxShield;
            onBodyStartGlobal?.Invoke(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            float oldMaxHealth = maxHealth;
            // Each BoostHp item adds 10% of base health.
            maxHealth = baseMaxHealth * (1f + 0.1f * (inventory ? inventory.GetItemCount(RoR2Content.Items.BoostHp) : 0));
            maxShield = baseMaxShield;
            armor = baseArmor;
            // Health rises with a raised maximum.
            if (maxHealth > oldMaxHealth) { healthComponent.health += maxHealth - oldMaxHealth; }
        }

        public bool HasBuff(BuffDef buff) { return buffTimers.ContainsKey(buff); }

        public void AddTimedBuff(BuffDef buff, float duration)
        {
            buffTimers[buff] = Mathf.Max(duration, buffTimers.TryGetValue(buff, out float left) ? left : 0f);
        }

        private void FixedUpdate()
        {
            foreach (BuffDef buff in new List<BuffDef>(buffTimers.Keys))
            {
                if ((buffTimers[buff] -= Time.fixedDeltaTime) <= 0f) { buffTimers.Remove(buff); }
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public float shield;
        public float barrier;
        public float adaptiveArmorValue;

        public CharacterBody body { get { return GetComponent<CharacterBody>(); } }
        public bool alive { get { return health > 0f; } }
        public float fullCombinedHealth { get { return body.maxHealth + body.maxShield; } }
        /// <summary>
        /// Plain pass-throughs here; in the game these setters also mark the value for network
        /// sync.
        /// </summary>
        public float Networkhealth { get { return health; } set { health = value; } }
        public float Networkshield { get { return shield; } set { shield = value; } }
        public float Networkbarrier { get { return barrier; } set { barrier = value; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo.rejected)
            {
                return;
            }
            float damage = damageInfo.damage;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = body.armor + adaptiveArmorValue;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            // Barrier is taken first, then shield, then health.
            float taken = Mathf.Min(barrier, damage);
            barrier -= taken;
            damage -= taken;
            taken = Mathf.Min(shield, damage);
            shield -= taken;
            health = Mathf.Max(0f, health - (damage - taken));
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && health < 1f)
            {
                health = 1f;
            }
            BrotherSuperArmorController controller = GetComponent<BrotherSuperArmorController>();
            if (controller)
            {
                controller.OnDamageDealtServer(damageInfo);
            }
        }

        // Adds up to full health and returns what it added.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Heal(float amount)
        {
            float added = Mathf.Max(0f, Mathf.Min(amount, body.maxHealth - health));
            health += added;
            return added;
        }
    }

    // Mithrix's own super armor; its private fields are set on the prefab by the host.
    public class BrotherSuperArmorController : MonoBehaviour
    {
        private BuffDef buffToApply;
        private int requiredKarma;
        private GameObject applicationEffectPrefab;
        private CharacterBody body;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDamageDealtServer(DamageInfo damageInfo)
        {
            if (body) { body.AddTimedBuff(buffToApply, 1f); }
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public GameObject rootObject;
        public float scale;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // Only prints a line; the game creates the effect and, when transmit is set, sends it
            // to clients.
            Console.WriteLine("Effect " + effectPrefab.name + " on " + effectData.rootObject.name + " scale " + effectData.scale);
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityState state;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(EntityState newState) { state = newState; }
    }
}

namespace EntityStates
{
    public class EntityState { }
}

// The encounter states that the host example and tests enter, under the names the plugin matches.
namespace EntityStates.Missions.BrotherEncounter
{
    public class Phase4 : EntityState { }
}

namespace EntityStates.MeridianEvent
{
    public class Phase3 : EntityState { }
}

namespace EntityStates.Missions.ProvidenceBossEncounter
{
    public class Phase3 : EntityState { }
}

namespace EntityStates.Missions.ChampRush
{
    public class ReaperSpawnSecondPhase : EntityState { }
    public class Finished : EntityState { }
}
