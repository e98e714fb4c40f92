// Stand-in for MonoMod's generated On.* hook classes (library not available here).
// Pattern: per hooked method, delegates orig_X (the method) and hook_X (orig, self, args) and a static
// event X. The game's method runs its hooks by calling On.<Type>.Call_X(original, self, args...), passing
// its own body as `original`; the hook added last runs first, each reaching the next through orig. E.g.
//   public void TakeDamageProcess(DamageInfo damageInfo) => On.RoR2.HealthComponent.Call_TakeDamageProcess((self, info) => self.TakeDamageBody(info), this, damageInfo);
using System;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess;

        public static void Call_TakeDamageProcess(orig_TakeDamageProcess original, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            foreach (hook_TakeDamageProcess hook in Hooks(TakeDamageProcess)) { orig_TakeDamageProcess next = original; original = (s, d) => hook(next, s, d); }
            original(self, damageInfo);
        }

        internal static Delegate[] Hooks(Delegate chain) => chain == null ? new Delegate[0] : chain.GetInvocationList();
    }

    public static class CharacterBody
    {
        public delegate void orig_OnBuffFirstStackGained(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);
        public delegate void hook_OnBuffFirstStackGained(orig_OnBuffFirstStackGained orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);
        public static event hook_OnBuffFirstStackGained OnBuffFirstStackGained;

        public static void Call_OnBuffFirstStackGained(orig_OnBuffFirstStackGained original, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef)
        {
            foreach (hook_OnBuffFirstStackGained hook in HealthComponent.Hooks(OnBuffFirstStackGained)) { orig_OnBuffFirstStackGained next = original; original = (s, b) => hook(next, s, b); }
            original(self, buffDef);
        }
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        public static event hook_Awake Awake;

        public static void Call_Awake(orig_Awake original, global::RoR2.UI.HUD self)
        {
            foreach (hook_Awake hook in HealthComponent.Hooks(Awake)) { orig_Awake next = original; original = s => hook(next, s); }
            original(self);
        }
    }
}
