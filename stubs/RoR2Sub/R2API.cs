// Stand-in for the R2API library (not available here): modded damage types, stat hooks, prefab clones, tokens.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class DamageAPI
    {
        public enum ModdedDamageType { }

        public class ModdedDamageTypeHolderComponent : MonoBehaviour
        {
            public ulong mask;

            public void Add(ModdedDamageType damageType) { mask |= 1UL << (int)damageType; }
        }

        private class Holder { public ulong mask; }

        private static int reserved;
        private static readonly ConditionalWeakTable<object, Holder> carried = new ConditionalWeakTable<object, Holder>();

        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)reserved++;

        public static void AddModdedDamageType(DamageInfo damageInfo, ModdedDamageType damageType) => Add(damageInfo, damageType);
        public static void AddModdedDamageType(BlastAttack blastAttack, ModdedDamageType damageType) => Add(blastAttack, damageType);
        public static void AddModdedDamageType(BulletAttack bulletAttack, ModdedDamageType damageType) => Add(bulletAttack, damageType);
        public static void AddModdedDamageType(OverlapAttack overlapAttack, ModdedDamageType damageType) => Add(overlapAttack, damageType);
        public static bool HasModdedDamageType(DamageInfo damageInfo, ModdedDamageType damageType) => (Mask(damageInfo) & (1UL << (int)damageType)) != 0;

        // The game's attacks and projectiles call this when they build a DamageInfo (or an attack) from
        // another attack or from a projectile carrying a ModdedDamageTypeHolderComponent.
        public static void CopyModdedDamageTypes(object from, object to) { carried.GetOrCreateValue(to).mask |= Mask(from); }

        private static void Add(object attack, ModdedDamageType damageType) { carried.GetOrCreateValue(attack).mask |= 1UL << (int)damageType; }
        private static ulong Mask(object from) => from is ModdedDamageTypeHolderComponent holder ? holder.mask : from != null && carried.TryGetValue(from, out Holder h) ? h.mask : 0;
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float healthMultAdd;
            public float damageMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        // CharacterBody.RecalculateStats calls this and applies the returned coefficients.
        public static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }

    public static class PrefabAPI
    {
        // The clone is an asset (a prefab): never live, so its components get no Awake or Update.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            var clone = (GameObject)Cloner.Clone(g, t => t.gameObject.isAsset = true);
            clone.name = nameToSet;
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) { Language.strings[key] = value; }
    }
}
