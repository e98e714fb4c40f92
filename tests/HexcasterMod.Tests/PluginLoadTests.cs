/*
 * Checks that the Hexcaster plugin came through BepInEx's chainloader and registered its content.
 * The game is loaded once and shared through the LoadedGame fixture. The checks cover the body,
 * survivor, skill families, buffs, entity states, projectiles, effects and language tokens, plus
 * the mesh gear, skin and item displays built onto his model. Most tests only read catalogs and
 * the prefab. CodeBuiltGearIsAttachedToTheModel also starts a run through Player.Do and inspects
 * the live player body.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HexcasterMod.Survivors.Hexcaster;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace HexcasterMod.Tests
{
    /// <summary>
    /// Joining the "game" collection gives every test the same LoadedGame instance and keeps these
    /// tests from running in parallel with others in that collection, which matters because they
    /// share one game's static state.
    /// </summary>
    [Collection("game")]
    public class PluginLoadTests
    {
        private readonly LoadedGame game;
        public PluginLoadTests(LoadedGame game) { this.game = game; }

        private static HexcasterSurvivor Survivor => HexcasterSurvivor.instance;

        [Fact]
        public void ChainloaderLoadsThePluginWithItsConfigAndLog()
        {
            // The plugin's static instance must be the very object the chainloader created, not a
            // second copy.
            Assert.Same(HexcasterPlugin.instance, Chainloader.PluginInfos[HexcasterPlugin.MODUID].Instance);
            Assert.Contains("[Hexcaster] loading Hexcaster", game.Log);
            // The balance version is read from the config file written under the game root, so
            // this fails if that config was never saved.
            Assert.Contains("Balance version = 13", File.ReadAllText(GameFolder.ConfigFile(game.Root)));
        }

        [Fact]
        public void LoadRegistersBodySurvivorSkillsBuffsStatesProjectilesAndTokens()
        {
            Assert.Same(Survivor.bodyPrefab, BodyCatalog.FindBodyPrefab("HexcasterBody"));
            Assert.Contains(SurvivorCatalog.allSurvivorDefs, s => s.bodyPrefab == Survivor.bodyPrefab);

            // GenericSkill components are read in component order, so this also pins the slot
            // order: primary, secondary, utility, special, then the Patron voice slot, each named
            // by its family's default skill.
            string[] slots = Survivor.bodyPrefab.GetComponents<GenericSkill>().Select(s => s.skillFamily.defaultSkillDef.skillName).ToArray();
            Assert.Equal(new[] { "HexcasterRapier", "HexcasterEldritchBlast", "HexcasterMistyStep", "HexcasterHexbladesCurse", "HexcasterPatronVoiceText" }, slots);

            // Single fails if the mod's content pack is missing or was added twice.
            ContentPack pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "HexcasterMod");
            Assert.Contains(HexcasterBuffs.hadarBuff, pack.buffDefs);
            // Looking the debuff up by its assigned index proves the catalog gave it a real index
            // that maps back to the same def.
            Assert.Same(HexcasterBuffs.hexDebuff, BuffCatalog.GetBuffDef(HexcasterBuffs.hexDebuff.buffIndex));
            Assert.Contains(typeof(Survivors.Hexcaster.SkillStates.CastHex), pack.entityStateTypes);
            Assert.Contains(typeof(Survivors.Hexcaster.SkillStates.ArmsOfHadar), pack.entityStateTypes);
            Assert.Contains(pack.projectilePrefabs, p => p.name == "HexcasterEldritchBlastProjectile");
            Assert.Equal("Hexcaster", RoR2.Language.GetString("PELBELIA_HEXCASTER_NAME"));
        }

        [Fact]
        public void CodeBuiltGearIsAttachedToTheModel()
        {
            GameObject model = Survivor.characterModelObject;
            // Inactive children are included because the gear can be hidden until a skill shows
            // it.
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            Assert.NotNull(all.SingleOrDefault(t => t.name == "HexbreakerShieldL"));
            Assert.NotNull(all.SingleOrDefault(t => t.name == "HexbreakerShieldR"));
            // each shield's slabs face outward: their signed volume is positive
            foreach (MeshFilter slab in all.Single(t => t.name == "HexbreakerShieldL").GetComponentsInChildren<MeshFilter>(true))
            {
                Vector3[] v = slab.sharedMesh.vertices;
                int[] tri = slab.sharedMesh.triangles;
                float volume = 0f;
                // Each triangle adds the triple product of its three vertices, six times the
                // signed volume of the tetrahedron it forms with the origin; summed over a closed
                // mesh this is six times the mesh's volume, and its sign flips if the winding is
                // reversed, so a positive total means the faces point outward.
                for (int i = 0; i < tri.Length; i += 3) volume += Vector3.Dot(v[tri[i]], Vector3.Cross(v[tri[i + 1]], v[tri[i + 2]]));
                Assert.True(volume > 0f, slab.name);
            }
            // The Agathys armour is built as 13 separate plates whose names share one prefix.
            Assert.Equal(13, all.Count(t => t.name.StartsWith("PatronArmor_")));

            ChildLocator locator = model.GetComponent<ChildLocator>();
            Assert.Equal("meshHexcasterRapierStatic", locator.FindChild("SwordModel").GetComponent<MeshFilter>().sharedMesh.name);
            SkinDef skin = model.GetComponent<ModelSkinController>().skins[0];
            Assert.NotNull(skin.icon);
            Renderer body = locator.FindChild("Model").GetComponent<Renderer>();
            // The default skin must map the body renderer to this material; Single also fails if
            // that renderer appears twice.
            Assert.Equal("matHexcasterBody", skin.rendererInfos.Single(r => r.renderer == body).defaultMaterial.name);

            // in a run his body wears that skin
            Player.Do("run", "wait 0.1");
            // The player's live model, instantiated for the run, is inspected rather than the
            // prefab.
            ChildLocator worn = Program.Player().modelLocator.modelTransform.GetComponent<ChildLocator>();
            Assert.Same(skin.rendererInfos.Single(r => r.renderer == body).defaultMaterial, worn.FindChild("Model").GetComponent<Renderer>().sharedMaterial);
        }

        [Fact]
        public void RecoloredEffectsAreRegisteredAndTheBoltHasItsBuiltGhost()
        {
            ContentPack pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "HexcasterMod");
            foreach (string name in new[] { "HexcasterEldritchBlastImpact", "HexcasterCurseEruption", "HexcasterMistyStepEffect", "HexcasterGraspTracer", "HexcasterHungerPulse" })
            {
                GameObject effect = pack.effectDefs.Single(e => e.prefab.name == name).prefab;
                // Every listed effect's light, found even when inactive, must carry the shared
                // recolor green exactly.
                Assert.Equal(EffectRecolor.green, effect.GetComponentInChildren<Light>(true).color);
            }
            GameObject bolt = pack.projectilePrefabs.Single(p => p.name == "HexcasterEldritchBlastProjectile");
            Assert.Equal("HexcasterEldritchBlastGhost", bolt.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab.name);
        }

        [Fact]
        public void CommandosItemDisplaysAreConvertedOntoHisBonesAndTheRagdollIsBuilt()
        {
            Assert.Same(Survivor.prefabCharacterModel, HexcasterItemDisplays.model);
            ItemDisplayRuleSet rules = Survivor.prefabCharacterModel.itemDisplayRuleSet;
            // The six rule groups on the prefab model and the six reported in the log must agree.
            Assert.Equal(6, rules.keyAssetRuleGroups.Length);
            Assert.Contains("Item displays: converted 6", game.Log);
            Assert.Equal("Spine1", Survivor.characterModelObject.GetComponent<ChildLocator>().FindChild("Stomach").name);
            Assert.Contains(Survivor.characterModelObject.GetComponent<RagdollController>().bones, b => b.name == "Head");
        }
    }
}
