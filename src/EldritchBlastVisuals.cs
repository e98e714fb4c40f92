/*
 * Builds a projectile ghost for the blast and points projectiles at it. CreateGhost assembles a
 * temporary object from two spheres, a trail and a point light, and tints borrowed game materials
 * through EffectRecolor. It then turns the object into a prefab clone and destroys the temporary.
 * ForceGhost sets that prefab as a controller's ghost and blanks the other ghostPrefab fields, and
 * HideOriginalVisuals turns off what the projectile would otherwise draw itself. Materials load
 * synchronously, so CreateGhost blocks until both addressable loads finish.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace HexcasterMod.Survivors.Hexcaster
{
    //Hexcaster's Eldritch Blast visual - a projectile ghost built from primitives,
    //retinted game materials, a trail and a light
    public static class EldritchBlastVisuals
    {
        //build our own version of the laser orb ghost
        //the look is a couple of plain Renderers and a TrailRenderer
        public static GameObject CreateGhost()
        {
            // temporary build object, disposed once the prefab clone exists
            var buildObject = new GameObject("HexcasterEldritchBlastGhostTemp");
            // The ghost controller is added before cloning so that the prefab carries it.
            buildObject.AddComponent<RoR2.Projectile.ProjectileGhostController>();

            //used these to mimick
            var beamCore = LoadMaterial("RoR2/Base/Nullifier/matNullifierBeamCore.mat");
            // Either load can return null, and each use below checks for that and skips the
            // material.
            var trailMaterial = LoadMaterial("RoR2/Base/Common/VFX/matGenericTrail.mat");

            // the orb is a tiny dense sphere. same for the outer shell
            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // CreatePrimitive adds a collider. DestroyImmediate removes it at once, so it is
            // already gone when the prefab is cloned, whereas Destroy would wait until the end of
            // the frame.
            Object.DestroyImmediate(core.GetComponent<Collider>());
            core.name = "Core";
            core.transform.SetParent(buildObject.transform, false);
            // The 0.55 core sits inside the 0.9 shell.
            core.transform.localScale = Vector3.one * .55f;
            if (beamCore)
                core.GetComponent<MeshRenderer>().sharedMaterial = EffectRecolor.RecolorMaterial(beamCore);

            var shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.DestroyImmediate(shell.GetComponent<Collider>());
            shell.name = "Shell";
            shell.transform.SetParent(buildObject.transform, false);
            shell.transform.localScale = Vector3.one * .9f;
            if (beamCore) // shell uses the same material as Core
                shell.GetComponent<MeshRenderer>().sharedMaterial = EffectRecolor.RecolorMaterial(beamCore);

            //basically a duplicate of the laser orb's trail
            var trail = buildObject.AddComponent<TrailRenderer>();
            trail.time = 0.3f;
            trail.startWidth = 0.45f;
            trail.endWidth = 0f;
            // The trail lasts 0.3 seconds and narrows from 0.45 to zero width.
            trail.minVertexDistance = 0.1f;
            if (trailMaterial)
                trail.sharedMaterial = EffectRecolor.RecolorMaterial(trailMaterial);

            var gradient = new Gradient();
            gradient.SetKeys(
                new[] {
                    new GradientColorKey(new Color(0.8f, 1f, 0.75f), 0f),
                    new GradientColorKey(EffectRecolor.green, 0.4f),
                    new GradientColorKey(new Color(0.02f, 0.25f, 0.06f), 1f)
                },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            // Colour runs from pale to the tint at 40% and to dark green at the tail. Alpha drops
            // from 1 to 0.6 midway and to 0 at the end.
            trail.colorGradient = gradient;

            //glow, since it actually had one
            var light = buildObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = EffectRecolor.green;
            light.range = 7f;
            light.intensity = 4f;


            // The prefab copy gets its own name, after which the source object is no longer
            // needed.
            var ghost = R2API.PrefabAPI.InstantiateClone(buildObject, "HexcasterEldritchBlastGhost", false);

            // to destroy the now unused base
            Object.Destroy(buildObject);

            return ghost;
        }


        // switches off every renderer, particle emitter and light on the projectile
        public static void HideOriginalVisuals(GameObject projectile)
        {
            // Passing true includes inactive children, so parts that are enabled later are hidden
            // too.
            foreach (var r in projectile.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            foreach (var ps in projectile.GetComponentsInChildren<ParticleSystem>(true))
            {
                var e = ps.emission;
                // Only emission stops; particles that are already alive finish their lifetimes.
                e.enabled = false;
            }
            foreach (var l in projectile.GetComponentsInChildren<Light>(true))
                l.enabled = false;
        }


        //generalized setter to force the ghost
        //also clears any other ghostPrefab* fields, such as addressable references, so they can't override it
        public static void ForceGhost(RoR2.Projectile.ProjectileController controller, GameObject ghost)
        {
            controller.ghostPrefab = ghost;

            // Fields are matched by name across public and private instance fields. Every other
            // field starting with ghostPrefab is cleared, while ghostPrefab itself keeps the new
            // value.
            foreach (var f in typeof(RoR2.Projectile.ProjectileController).GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (!f.Name.StartsWith("ghostPrefab") || f.Name == "ghostPrefab")
                    continue;
                try
                {
                    // Strings become empty, AssetReference types are replaced by a new instance
                    // built from an empty string, other reference types become null, and value
                    // types are left alone.
                    if (f.FieldType == typeof(string))
                        f.SetValue(controller, string.Empty);
                    else if (typeof(AssetReference).IsAssignableFrom(f.FieldType))
                        f.SetValue(controller, System.Activator.CreateInstance(f.FieldType, string.Empty));
                    else if (!f.FieldType.IsValueType)
                        f.SetValue(controller, null);
                }
                catch (System.Exception e)
                {
                    // A failure on one field is logged and the loop moves on to the next field.
                    Log.Warning($"Couldn't clear {f.Name}: {e.Message}");
                }
            }
        }


        // loads synchronously by waiting on the addressable handle
        // returns null if the load fails
        static Material LoadMaterial(string address)
        {
            try
            {
                // WaitForCompletion blocks the calling thread until the load ends. Any exception,
                // such as one from a bad address, yields null.
                return Addressables.LoadAssetAsync<Material>(address).WaitForCompletion();
            }
            catch
            {
                return null;
            }
        }
    }
}
