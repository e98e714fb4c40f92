/*
 * Runs an automated in-game check of the Hexcaster survivor and then quits, but only when a flag
 * file exists at startup. TryStart creates a persistent runner whose Start coroutine walks through
 * the lobby, the run start and a fixed sequence of tests, each wrapped by Step and Guard so that
 * an exception fails that test instead of ending the sequence. The tests share the player body,
 * the list of spawned dummies and the pass/fail counters, and many rely on state left by earlier
 * ones, such as hexed enemies, the Patron being out or the Hexbreaker override. Check records
 * results, Shot saves PNG frames from a temporary camera, and the totals go to the log and to
 * result.txt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HexcasterMod.Survivors.Hexcaster.SkillStates;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // Self-test: drop an empty file named hexcaster_autotest.flag into the BepInEx config folder and start the game.
    // The test opens a lobby, starts a run as the Hexcaster, plays his skills against test enemies, logs PASS/FAIL
    // and saves screenshots taken from a Camera that's never added to the scene.
    public class HexcasterAutoTest : MonoBehaviour
    {
        /// <summary>
        /// File name looked for in BepInEx's config folder. Its text, trimmed, selects the mode:
        /// "looks" runs only the visual tests, and anything else runs the full suite.
        /// </summary>
        public const string flagName = "hexcaster_autotest.flag";

        /// <summary>
        /// Per-run output folder, set once in Start, where screenshots and result.txt are written.
        /// </summary>
        private string outDir;
        /// <summary>
        /// Static because TryStart reads the flag before any instance exists.
        /// </summary>
        private static bool onlyLooks;
        /// <summary>
        /// Tallies kept by Check. A test that throws adds one extra failure through Guard.
        /// </summary>
        private int passed;
        private int failed;
        /// <summary>
        /// The local player's Hexcaster body, filled in by StartRunAndWaitForBody. Every test after
        /// that assumes it is set.
        /// </summary>
        private CharacterBody body;
        /// <summary>
        /// Field of view used by Shot only when a pose is given. LookShotsInner lowers it to 35 for
        /// close framing and then puts it back to 60.
        /// </summary>
        private float shotFov = 60f;
        /// <summary>
        /// Dummies spawned by SpawnEnemies and cleared by ClearEnemies. Entries can die or be
        /// destroyed, so readers check each one.
        /// </summary>
        private readonly List<CharacterBody> enemies = new List<CharacterBody>();

        public static void TryStart()
        {
            try
            {
                // The flag is deleted once read, so the next launch plays normally unless the file
                // is placed again.
                var flag = Path.Combine(Paths.ConfigPath, flagName);
                if (!File.Exists(flag)) return;
                // 'looks' skips the combat checks and only frames the model.
                onlyLooks = File.ReadAllText(flag).Trim() == "looks";
                File.Delete(flag);
                // The runner survives scene loads because the test moves from the title screen to
                // the lobby and then into a stage.
                var runner = new GameObject("HexcasterAutoTest");
                DontDestroyOnLoad(runner);
                runner.AddComponent<HexcasterAutoTest>();
                Log.Info("[AutoTest] flag found; the self test will run");
            }
            catch (Exception e) { Log.Warning("[AutoTest] couldn't start: " + e.Message); }
        }

        private IEnumerator Start()
        {
            // A timestamped subfolder keeps each run's shots apart from earlier ones.
            outDir = Path.Combine(Paths.BepInExRootPath, "HexcasterAutotest", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(outDir);
            Log.Info("[AutoTest] start; screenshots in " + outDir);

            // Each Step returns a Coroutine, and yielding it makes Start wait, so the tests run
            // strictly one after another.
            yield return Step("lobby", Lobby());
            yield return Step("run", StartRunAndWaitForBody());
            // With no body the run never began, so every test is skipped and only the lobby and
            // run results are written out.
            if (body && onlyLooks)
            {
                // Looks mode runs only the visual checks, after the same quiet-ground setup.
                yield return Step("setup", Setup());
                yield return Step("patron's armour", TestPatronArmor());
                yield return Step("item displays", TestItemDisplays());
            }
            else if (body)
            {
                yield return Step("setup", Setup());
                // The order matters. Specter needs an enemy that Hexblade has hexed, Hexbreaker
                // expects the Patron that TestPatron summoned, Misty Step aims at the dummy left
                // by Eldritch Blast, and Death must come last because it kills him.
                yield return Step("hexblade", TestHexblade());
                yield return Step("specter", TestSpecter());
                yield return Step("patron", TestPatron());
                yield return Step("hexbreaker", TestHexbreaker());
                yield return Step("eldritch blast", TestEldritchBlast());
                yield return Step("misty step", TestMistyStep());
                yield return Step("special", TestSpecial());
                yield return Step("scepter", TestScepter());
                yield return Step("patron's voice", TestPatronVoice());
                yield return Step("hex heal", TestHexHeal());
                yield return Step("ally lines", TestAllyLines());
                yield return Step("patron's armour", TestPatronArmor());
                yield return Step("item displays", TestItemDisplays());
                yield return Step("death", TestDeath());
            }
            Log.Info(string.Format("[AutoTest] RESULT {0} passed, {1} failed", passed, failed));
            File.WriteAllText(Path.Combine(outDir, "result.txt"), string.Format("{0} passed, {1} failed\n", passed, failed));
            // Leaves time for the log to flush before the game exits.
            yield return new WaitForSeconds(2f);
            Application.Quit();
        }

        // One test's failure shouldn't end the rest.
        private Coroutine Step(string name, IEnumerator test) { return StartCoroutine(Guard(name, test)); }

        /// <summary>
        /// Steps the test by hand because C# doesn't allow a yield inside a try that has a catch.
        /// Only exceptions thrown by the test's own code between yields are caught here. Yielded
        /// values, including nested IEnumerators and wait objects, are passed on to Unity
        /// unchanged.
        /// </summary>
        private IEnumerator Guard(string name, IEnumerator test)
        {
            while (true)
            {
                object current;
                try
                {
                    // When the test finishes, Guard ends without recording anything. Tests report
                    // their own results through Check.
                    if (!test.MoveNext()) yield break;
                    current = test.Current;
                }
                catch (Exception e)
                {
                    Check(name, false, "exception: " + e);
                    yield break;
                }
                yield return current;
            }
        }

        /// <summary>
        /// Each call counts as exactly one pass or one fail and logs a single line, which is the
        /// format the final RESULT totals summarize.
        /// </summary>
        private void Check(string name, bool ok, string detail)
        {
            if (ok) passed++; else failed++;
            Log.Info("[AutoTest] " + (ok ? "PASS" : "FAIL") + " " + name + " - " + detail);
        }

        /// <summary>
        /// Returns either when the condition holds or when the timeout runs out, without saying
        /// which, so callers check again afterwards. Real time is used, so a changed timeScale
        /// doesn't stretch the wait.
        /// </summary>
        private static IEnumerator WaitUntil(Func<bool> condition, float timeout)
        {
            var end = Time.realtimeSinceStartup + timeout;
            while (!condition() && Time.realtimeSinceStartup < end) yield return null;
        }

        // From the title screen into a lobby, then picks him there so his portal intro plays.
        private IEnumerator Lobby()
        {
            // Waits up to four minutes for the title scene and the console, which covers a slow
            // first load.
            yield return WaitUntil(() => SceneManager.GetActiveScene().name == "title" && RoR2.Console.instance, 240f);
            yield return new WaitForSeconds(3f);
            // Hosts a single-player classic run lobby through the console, just as a typed command
            // would.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
            // Waits for both the pregame controller and the local network user, because the body
            // preference calls below go through that user.
            yield return WaitUntil(() => PreGameController.instance && LocalUserManager.GetFirstLocalUser()?.currentNetworkUser, 90f);
            Check("lobby opens", PreGameController.instance, "scene " + SceneManager.GetActiveScene().name);
            if (!PreGameController.instance) yield break;
            yield return new WaitForSeconds(2f);

            var user = LocalUserManager.GetFirstLocalUser().currentNetworkUser;
            // Another survivor first, so picking him afterwards starts a fresh intro.
            user.CallCmdSetBodyPreference(BodyCatalog.FindBodyIndex("CommandoBody"));
            // Lets any portal intro still running finish or be removed before switching to him.
            yield return WaitUntil(() => !FindObjectOfType<HexPortalIntro>(), 10f);
            yield return new WaitForSeconds(1.5f);
            user.CallCmdSetBodyPreference(BodyCatalog.FindBodyIndex("HexcasterBody"));
            HexPortalIntro intro = null;
            // The assignment inside the lambda keeps the found intro for the checks that follow.
            yield return WaitUntil(() => (intro = FindObjectOfType<HexPortalIntro>()) && intro.isActiveAndEnabled, 10f);
            Check("lobby intro starts", intro, intro ? string.Format("found {0:0.00}s in", intro.Age) : "no HexPortalIntro in the lobby");
            if (!intro) yield break;

            // Records whether he was hidden at the first moment the intro was found. A late find
            // gives a larger Age, which the detail text reports.
            var hiddenEarly = intro.HiddenNow;
            var hiddenAt = intro.Age;
            // Converts the intro's Age into the Time.time at which it started, so shot offsets are
            // measured from the intro's start rather than from when it was found. Offsets that
            // have already passed are shot at once.
            var startedAt = Time.time - intro.Age;
            foreach (var at in new[] { 0.05f, 0.2f, 0.35f, 0.5f, 0.65f, 0.8f, 1f, 1.3f, 1.7f })
            {
                while (Time.time - startedAt < at) yield return null;
                // Waiting for the end of the frame means the shot shows a fully updated scene.
                yield return new WaitForEndOfFrame();
                Shot(string.Format("lobby_portal_{0:0.00}s", at), null);
            }
            Check("portal hides him before he steps through", hiddenEarly, string.Format("hidden {0:0.00}s into the intro: {1}", hiddenAt, hiddenEarly));
            // An intro that has already been destroyed counts as having revealed him.
            Check("portal reveals him", !intro || !intro.HiddenNow, "hidden at the end: " + (intro && intro.HiddenNow));
        }

        private IEnumerator StartRunAndWaitForBody()
        {
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            RoR2.Console.instance.SubmitCmd(user, "pregame_start_run", false);
            // The lambda assigns body as it polls, so body holds the player's body once the run
            // exists, or null after two minutes.
            yield return WaitUntil(() => Run.instance && (body = user ? user.GetCurrentBody() : null), 120f);
            Check("run starts as Hexcaster", body && body.baseNameToken.Contains("HEXCASTER"), body ? body.name : "no body");
            if (!body) yield break;
            // Wait until he stands on the ground before testing.
            yield return WaitUntil(() => body && !body.currentVehicle && body.characterMotor && body.characterMotor.isGrounded, 60f);
            yield return new WaitForSeconds(1.5f);
        }

        // Quiet test ground: no directors, no player input, no monsters.
        private IEnumerator Setup()
        {
            // God mode keeps him alive through every test until TestDeath turns it off.
            body.healthComponent.godMode = true;
            // Disabling the combat directors stops new monsters from spawning during the tests.
            foreach (var director in FindObjectsOfType<CombatDirector>()) director.enabled = false;
            var playerController = body.master ? body.master.GetComponent<PlayerCharacterMasterController>() : null;
            // Turning off the player master controller keeps real input from overwriting the aim
            // that AimAt sets.
            if (playerController) playerController.enabled = false;
            // Clear the monsters already in the stage.
            foreach (var e in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
                if (e && e.teamComponent && e.teamComponent.teamIndex == TeamIndex.Monster && e.healthComponent)
                    e.healthComponent.Suicide(null, null, default(DamageTypeCombo));

            // The skeleton's root scale should be uniform.
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var sm = model ? model.GetComponentInChildren<SkinnedMeshRenderer>() : null;
            var rootBone = sm ? sm.rootBone : null;
            while (rootBone && rootBone.parent && rootBone.parent != model) rootBone = rootBone.parent;
            var yScale = rootBone ? rootBone.localScale.y : 0f;
            // Passes when the y/x scale ratio is within 1% of 1 and y is positive. For example,
            // (1.2, 1.2, 1.2) gives a ratio of 1 and passes, while (1, 1.05, 1) gives 0.05 and
            // fails. The Max guard avoids dividing by zero when x is 0.
            Check("size", rootBone
                && Mathf.Abs(yScale / Mathf.Max(0.0001f, rootBone.localScale.x) - 1f) < 0.01f
                && yScale > 0f,
                string.Format("skeleton scale {0:0.000} (config Size {1})", yScale, HexcasterStaticValues.modelSize));

            yield return new WaitForSeconds(1f);
            Shot("start", Front(4f));
        }

        // A few inert test dummies in a row directly in front, facing him.
        private void SpawnEnemies(int count, float distance)
        {
            var prefab = MasterCatalog.FindMasterPrefab("LemurianMaster");
            // Uses his flattened facing so the row stays level even if he is looking up or down.
            var forward = Flat(body.characterDirection ? body.characterDirection.forward : body.transform.forward);
            var right = Vector3.Cross(Vector3.up, forward);
            for (int i = 0; i < count; i++)
            {
                // Centers the row on his facing line with 2 m between dummies. For count 3 the
                // offsets are -2, 0 and 2 m, and for count 1 the offset is 0. Each dummy is placed
                // half a metre above his foot height.
                var position = body.footPosition + forward * distance + right * ((i - (count - 1) * 0.5f) * 2f) + Vector3.up * 0.5f;
                var master = new MasterSummon
                {
                    masterPrefab = prefab,
                    position = position,
                    rotation = Quaternion.LookRotation(-forward),
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true,
                }.Perform();
                // A failed summon is skipped, so fewer than count dummies may be tracked.
                if (!master) continue;
                // Inert dummies: no AI, and extra health so they last through the tests.
                foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
                // Gives 40 stacks of BoostHp to raise the dummies' health.
                if (master.inventory) master.inventory.GiveItem(RoR2Content.Items.BoostHp, 40);
                var enemy = master.GetBody();
                if (enemy) enemies.Add(enemy);
            }
        }

        private void ClearEnemies()
        {
            // Kills only the dummies that are still alive, then forgets all of them, including any
            // that are already dead.
            foreach (var enemy in enemies)
                if (enemy && enemy.healthComponent && enemy.healthComponent.alive)
                    enemy.healthComponent.Suicide(null, null, default(DamageTypeCombo));
            enemies.Clear();
            // Also removes the living bodies that PatronController.OwnsSpecter reports for him, so
            // specters raised in one test don't fight in the next.
            var patron = body ? body.GetComponent<PatronController>() : null;
            if (patron)
                foreach (var b in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
                    if (b && patron.OwnsSpecter(b) && b.healthComponent && b.healthComponent.alive)
                        b.healthComponent.Suicide(null, null, default(DamageTypeCombo));
        }

        /// <summary>
        /// Returns the closest living tracked dummy, or null when none is left. Squared distances
        /// are enough for the comparison.
        /// </summary>
        private CharacterBody NearestEnemy()
        {
            CharacterBody best = null;
            var bestDistance = float.MaxValue;
            foreach (var enemy in enemies)
            {
                if (!enemy || !enemy.healthComponent || !enemy.healthComponent.alive) continue;
                var d = (enemy.corePosition - body.corePosition).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = enemy; }
            }
            return best;
        }

        private void AimAt(CharacterBody target)
        {
            if (!target || !body.inputBank) return;
            // The aim is measured from the aim origin, not the body center, so skills fire
            // straight at the target's core.
            var direction = (target.corePosition - body.inputBank.aimOrigin).normalized;
            body.inputBank.aimDirection = direction;
            // Only the flattened direction turns his body, so he turns around the vertical axis
            // without tilting.
            if (body.characterDirection) body.characterDirection.forward = Flat(direction);
        }

        // Keeps pressing the skill, aimed at the nearest enemy, for a while.
        private IEnumerator Press(GenericSkill skill, float seconds)
        {
            // Uses scaled Time.time. ExecuteIfReady is retried every 0.05 s, so a skill on
            // cooldown simply fires again once it is ready within the window.
            var end = Time.time + seconds;
            while (Time.time < end)
            {
                AimAt(NearestEnemy());
                if (skill) skill.ExecuteIfReady();
                yield return new WaitForSeconds(0.05f);
            }
        }

        /// <summary>
        /// Counts tracked dummies that have the hex debuff. Dead but still existing bodies count if
        /// they kept the buff.
        /// </summary>
        private int CountHexed()
        {
            var count = 0;
            foreach (var enemy in enemies)
                if (enemy && enemy.HasBuff(HexcasterBuffs.hexDebuff)) count++;
            return count;
        }

        /// <summary>
        /// Drops the vertical part and normalizes. A vector that is almost vertical or zero falls
        /// back to world forward so LookRotation never gets zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// A fixed world-space offset of 3.5 m along x and z and 2 m up, looking back at the
        /// target. Returns null for a missing target, and Shot then keeps the live camera view.
        /// </summary>
        private static Pose? Around(Transform target)
        {
            if (!target) return null;
            var position = target.position + new Vector3(3.5f, 2f, 3.5f);
            return new Pose(position, Quaternion.LookRotation(target.position - position));
        }

        private Pose? Front(float distance)
        {
            if (!body) return null;
            var forward = Flat(body.characterDirection ? body.characterDirection.forward : body.transform.forward);
            var right = Vector3.Cross(Vector3.up, forward);
            // Places the camera ahead of him and off to his right by half the distance, 1.2 m up.
            // For distance 4, that is 4 m ahead and 2 m to the right.
            var position = body.corePosition + forward * distance + right * (distance * 0.5f) + Vector3.up * 1.2f;
            return new Pose(position, Quaternion.LookRotation(body.corePosition - position));
        }

        // A camera circling him at the given angle from his facing.
        private Pose? Orbit(float yaw, float distance, float height = 0.2f)
        {
            if (!body) return null;
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            // The yaw is taken from the model's facing, so 0 is a front view and 180 is a back
            // view. The camera sits 0.3 m above the raised focus point and looks down at it.
            var forward = Flat(model ? model.forward : body.transform.forward);
            var direction = Quaternion.AngleAxis(yaw, Vector3.up) * forward;
            var focus = body.corePosition + Vector3.up * height;
            var position = focus + direction * distance + Vector3.up * 0.3f;
            return new Pose(position, Quaternion.LookRotation(focus - position));
        }

        // One frame, from a camera that is never part of the scene.
        private void Shot(string name, Pose? pose)
        {
            // Copying the live camera keeps its culling and rendering settings. With no pose, its
            // position is kept too, which gives the player's current view.
            var live = Camera.main;
            var go = new GameObject("HexAutoTestCamera");
            RenderTexture target = null;
            Texture2D tex = null;
            try
            {
                var cam = go.AddComponent<Camera>();
                if (live) cam.CopyFrom(live);
                if (pose.HasValue)
                {
                    cam.transform.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
                    cam.fieldOfView = shotFov;
                }
                // A 1280x720 target with a 24-bit depth buffer. ReadPixels then reads back the
                // same rectangle from RenderTexture.active.
                target = new RenderTexture(1280, 720, 24);
                cam.targetTexture = target;
                // Render runs immediately, so the frame reflects the scene at the moment of this
                // call, including any renderers LookShots has just hidden.
                cam.Render();
                RenderTexture.active = target;
                tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                tex.Apply();
                File.WriteAllBytes(Path.Combine(outDir, name + ".png"), tex.EncodeToPNG());
            }
            catch (Exception e) { Log.Warning("[AutoTest] screenshot " + name + " failed: " + e.Message); }
            finally
            {
                // Clearing the active target and removing the temporary camera and textures happen
                // even when encoding or writing fails, so later frames render normally.
                RenderTexture.active = null;
                if (target) { target.Release(); Destroy(target); }
                if (tex) Destroy(tex);
                Destroy(go);
            }
        }

        // Only he stays: every other body and leftover model goes.
        private void ClearScene()
        {
            // Clears the dummies and his specters first, then every other living body. Finally it
            // destroys each CharacterModel not tied to his body or model, which takes out leftover
            // models of the dead.
            ClearEnemies();
            foreach (var b in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
                if (b && b != body && b.healthComponent && b.healthComponent.alive)
                    b.healthComponent.Suicide(null, null, default(DamageTypeCombo));
            foreach (var model in FindObjectsOfType<CharacterModel>())
                if (model && model.body != body && (!body.modelLocator || model.transform != body.modelLocator.modelTransform))
                    Destroy(model.gameObject);
        }

        // Shots of him alone: everything else that renders, terrain too, is hidden for the moment.
        private void LookShots(string prefix)
        {
            // Hides every enabled renderer outside his model hierarchy and all terrain drawing,
            // and records exactly which ones were changed.
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var hidden = new List<Renderer>();
            foreach (var renderer in FindObjectsOfType<Renderer>())
                if (renderer && renderer.enabled && (!model || !renderer.transform.IsChildOf(model)))
                {
                    renderer.enabled = false;
                    hidden.Add(renderer);
                }
            var terrains = new List<Terrain>();
            foreach (var terrain in Terrain.activeTerrains)
                if (terrain && terrain.drawHeightmap)
                {
                    terrain.drawHeightmap = false;
                    terrains.Add(terrain);
                }
            // Shot is synchronous, so the hidden world never shows in a displayed frame. The
            // finally block brings back only the renderers and terrains this method turned off,
            // even if a shot throws.
            try
            {
                LookShotsInner(prefix);
            }
            finally
            {
                foreach (var renderer in hidden)
                    if (renderer) renderer.enabled = true;
                foreach (var terrain in terrains)
                    if (terrain) terrain.drawHeightmap = true;
            }
        }

        private void LookShotsInner(string prefix)
        {
            shotFov = 35f;
            // Five full-body views at 5.2 m from around him, then three closer views of the head
            // and torso.
            Shot(prefix + "_front", Orbit(0f, 5.2f, 0.2f));
            Shot(prefix + "_34", Orbit(45f, 5.2f, 0.2f));
            Shot(prefix + "_side", Orbit(90f, 5.2f, 0.2f));
            Shot(prefix + "_back", Orbit(180f, 5.2f, 0.2f));
            Shot(prefix + "_otherside", Orbit(-90f, 5.2f, 0.2f));
            Shot(prefix + "_head", Orbit(30f, 2.2f, 0.75f));
            Shot(prefix + "_headback", Orbit(200f, 2.2f, 0.75f));
            Shot(prefix + "_torso", Orbit(-30f, 2.6f, 0.3f));
            shotFov = 60f;
        }

        private IEnumerator TestHexblade()
        {
            // Three dummies 4 m ahead, then one second for them to settle before swinging.
            SpawnEnemies(3, 4f);
            yield return new WaitForSeconds(1f);
            yield return Press(body.skillLocator.primary, 3f);
            Check("Hexblade sweep Hexes", CountHexed() > 0, string.Format("{0} of {1} enemies hexed", CountHexed(), enemies.Count));
            // Patron's Favor is read as the stack count of favorBuff on him.
            var favor = body.GetBuffCount(HexcasterBuffs.favorBuff);
            Check("Patron's Favor fills", favor > 0, "Favor " + favor);
            Shot("hexblade", Front(5f));
        }

        private IEnumerator TestSpecter()
        {
            // Needs a dummy left hexed by TestHexblade. Without one this test fails at once.
            CharacterBody victim = null;
            foreach (var enemy in enemies)
                if (enemy && enemy.HasBuff(HexcasterBuffs.hexDebuff)) { victim = enemy; break; }
            if (!victim) { Check("specter rises", false, "no hexed enemy to kill"); yield break; }

            // Passing his game object as the attacker credits the kill to him, which the specter
            // depends on.
            victim.healthComponent.Suicide(body.gameObject, null, default(DamageTypeCombo));
            CharacterBody specter = null;
            yield return WaitUntil(() =>
            {
                // Takes any body carrying specterBuff as the risen specter.
                foreach (var b in CharacterBody.readOnlyInstancesList)
                    if (b && b.HasBuff(HexcasterBuffs.specterBuff)) { specter = b; return true; }
                return false;
            }, 5f);
            Check("specter rises", specter, specter ? specter.name : "none within 5s");
            if (!specter) yield break;

            // Give the character model a moment to come over.
            yield return new WaitForSeconds(0.5f);
            var model = specter.modelLocator ? specter.modelLocator.modelTransform : null;
            var hasLook = false;
            if (model)
                foreach (var behaviour in model.GetComponents<MonoBehaviour>())
                    if (behaviour && behaviour.GetType().Name == "SpecterLook") hasLook = true;
            var renderer = model ? model.GetComponentInChildren<SkinnedMeshRenderer>() : null;
            var material = renderer && renderer.sharedMaterial ? renderer.sharedMaterial.name : "none";
            Check("specter looks ghostly", hasLook && material.Contains("Specter"),
                "SpecterLook " + hasLook + ", material " + material);
            // The camera sits 4 m from the specter toward him and 1.5 m up, looking at the
            // specter.
            var position = specter.corePosition + Vector3.up * 1.5f + Flat(body.corePosition - specter.corePosition) * 4f;
            Shot("specter", new Pose(position, Quaternion.LookRotation(specter.corePosition - position)));
        }

        private IEnumerator TestPatron()
        {
            var patron = body.GetComponent<PatronController>();
            // Patron's stage greeting comes seconds into the stage.
            yield return WaitUntil(() => PatronWhispers.linesSaid.Exists(l => l.StartsWith("stage_")), 50f);
            Check("Patron greets the stage", PatronWhispers.linesSaid.Exists(l => l.StartsWith("stage_")),
                "said " + string.Join(", ", PatronWhispers.linesSaid));

            var gap = HexcasterStaticValues.whisperMinGap;
            // The minimum whisper gap is set to zero for a moment so the arrival line isn't
            // suppressed by the greeting just said, then it is restored after one second.
            HexcasterStaticValues.whisperMinGap = 0f;
            var whispers = PatronWhispers.whispersSent;
            // Adds 200 Favor, which this check expects to be enough to make the Patron appear.
            patron.AddFavor(200f);
            yield return WaitUntil(() => patron.PatronActive, 3f);
            Check("Patron manifests at full Favor", patron.PatronActive,
                "Patron buff " + patron.PatronActive);
            yield return new WaitForSeconds(1f);
            HexcasterStaticValues.whisperMinGap = gap;
            Check("Patron whispers on arrival", PatronWhispers.whispersSent > whispers && PatronWhispers.lastLineId.StartsWith("arrive_"),
                string.Format("whispers {0} -> {1}, last {2}", whispers, PatronWhispers.whispersSent, PatronWhispers.lastLineId));

            // SwordGlow is looked for anywhere under his model. Burning should be true while the
            // Patron is active.
            var swordFire = body.modelLocator ? body.modelLocator.modelTransform.GetComponentInChildren<SwordGlow>() : null;
            Check("sword burns while the Patron is out", swordFire && swordFire.Burning,
                swordFire ? "Burning " + swordFire.Burning : "no SwordGlow");
            Shot("patron_sword_fire", Front(3f));

            ClearEnemies();
            SpawnEnemies(3, 3.5f);
            yield return new WaitForSeconds(1f);
            // patronArcsReleased is a running total, so this check compares it before and after
            // pressing.
            var arcs = HexcasterSurvivor.patronArcsReleased;
            yield return Press(body.skillLocator.primary, 3f);
            Check("Hexblade Patron arcs fire", HexcasterSurvivor.patronArcsReleased > arcs,
                string.Format("{0} arcs", HexcasterSurvivor.patronArcsReleased - arcs));
            Shot("patron_arcs", Front(6f));

            ClearEnemies();
            SpawnEnemies(1, 7f);
            yield return new WaitForSeconds(1f);
            var cuts = SkillStates.MistyStep.patronCuts;
            var stepped = false;
            // Retries the utility skill every 0.1 s for about 3 s until ExecuteIfReady reports
            // that it fired.
            for (float t = 0f; t < 3f && !stepped; t += 0.1f)
            {
                AimAt(NearestEnemy());
                stepped = body.skillLocator.utility.ExecuteIfReady();
                if (!stepped) yield return new WaitForSeconds(0.1f);
            }
            // Whether the Patron was still out right after the step is logged for diagnosis only.
            var patronOut = body.HasBuff(HexcasterBuffs.patronBuff);
            yield return new WaitForSeconds(1f);
            Check("Veil Step cuts through enemies with the Patron", SkillStates.MistyStep.patronCuts > cuts && CountHexed() > 0,
                string.Format("stepped {0}, Patron out {1}, cuts {2}, {3} hexed", stepped, patronOut, SkillStates.MistyStep.patronCuts - cuts, CountHexed()));
        }

        private IEnumerator TestHexbreaker()
        {
            var hexbreaker = HexbreakerShields.hexbreakerSkillDef;
            var primary = body.skillLocator.primary;
            // Replaces the primary with the Hexbreaker definition, owned by this component. The
            // unset at the end must use the same source, definition and priority.
            primary.SetSkillOverride(this, hexbreaker, GenericSkill.SkillOverridePriority.Replacement);
            yield return new WaitForSeconds(0.5f);

            // Clearing the static record first means a value left by an earlier swing can't
            // satisfy the check.
            SkillStates.Hexbreaker.lastThirdHit = null;
            yield return Press(primary, 2.5f);
            Check("Hexbreaker slams with the Patron", SkillStates.Hexbreaker.lastThirdHit == "slam",
                "third hit " + (SkillStates.Hexbreaker.lastThirdHit ?? "none"));
            Shot("hexbreaker_slam", Front(6f));

            // Removing the Patron buff tests the third hit without the Patron. It expects the
            // Patron to have been present during the first run of presses.
            body.ClearTimedBuffs(HexcasterBuffs.patronBuff);
            yield return new WaitForSeconds(1f);
            SkillStates.Hexbreaker.lastThirdHit = null;
            yield return Press(primary, 2.5f);
            Check("Hexbreaker bashes without the Patron", SkillStates.Hexbreaker.lastThirdHit == "bash",
                "third hit " + (SkillStates.Hexbreaker.lastThirdHit ?? "none"));
            primary.UnsetSkillOverride(this, hexbreaker, GenericSkill.SkillOverridePriority.Replacement);
            yield return new WaitForSeconds(0.5f);
        }

        private IEnumerator TestEldritchBlast()
        {
            // A single dummy 10 m away keeps the hex count from depending on melee hits.
            ClearEnemies();
            SpawnEnemies(1, 10f);
            yield return new WaitForSeconds(1f);
            yield return Press(body.skillLocator.secondary, 0.3f);
            // Gives the blast time to reach the target and apply its effect before the count is
            // taken.
            yield return new WaitForSeconds(1.5f);
            Check("Eldritch Blast Hexes", CountHexed() > 0, string.Format("{0} hexed", CountHexed()));
        }

        private IEnumerator TestMistyStep()
        {
            // Expects the dummy left by TestEldritchBlast as the aim target. The pass threshold is
            // more than 4 m of foot movement after 0.6 s.
            var before = body.footPosition;
            AimAt(NearestEnemy());
            body.skillLocator.utility.ExecuteIfReady();
            yield return new WaitForSeconds(0.6f);
            var moved = Vector3.Distance(before, body.footPosition);
            Check("Misty Step moves him", moved > 4f, string.Format("moved {0:0.0}m", moved));
        }

        private IEnumerator TestSpecial()
        {
            ClearEnemies();
            SpawnEnemies(3, 6f);
            yield return new WaitForSeconds(1f);
            body.skillLocator.special.ExecuteIfReady();
            yield return new WaitForSeconds(1f);
            // Checks the Cursebrand buff on him and at least one hexed dummy out of three at 6 m.
            Check("Hexblade's Influence brands him", body.HasBuff(HexcasterBuffs.cursebrandBuff),
                "Cursebrand " + body.HasBuff(HexcasterBuffs.cursebrandBuff));
            Check("Hexblade's Influence Hexes", CountHexed() > 0, string.Format("{0} of {1} hexed", CountHexed(), enemies.Count));
            Shot("influence", Front(8f));
        }

        /// <summary>
        /// Returns the name of the skill's icon texture, or "none" when there is no definition or
        /// icon.
        /// </summary>
        internal static string IconName(GenericSkill s)
        {
            return s.skillDef && s.skillDef.icon ? s.skillDef.icon.texture.name : "none";
        }

        private IEnumerator TestScepter()
        {
            // Skips without a result when the Ancient Scepter plugin isn't loaded, so the totals
            // leave out these checks.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.DestroyedClone.AncientScepter"))
            {
                Log.Info("[AutoTest] SKIP Ancient Scepter - the mod isn't installed");
                yield break;
            }
            body.inventory.GiveItem(ScepterCompat.ScepterItem(), 1);
            yield return new WaitForSeconds(1f);
            var special = body.skillLocator.special.skillDef ? body.skillLocator.special.skillDef.skillName : "none";
            Check("Ancient Scepter upgrades the special", special == "HexcasterHexbladesDominion", "special is " + special);
            Check("painted skill icons load",
                IconName(body.skillLocator.primary) == "texHexPrimary" && IconName(body.skillLocator.special) == "texHexSpecialScepter",
                "primary " + IconName(body.skillLocator.primary) + ", special " + IconName(body.skillLocator.special));

            // Clears the old Cursebrand and refills the special's stock, so the upgraded cast
            // applies a fresh brand.
            body.ClearTimedBuffs(HexcasterBuffs.cursebrandBuff);
            body.skillLocator.special.RestockSteplike();
            body.skillLocator.special.ExecuteIfReady();
            yield return new WaitForSeconds(0.8f);
            var left = 0f;
            // Reads the remaining timer of Cursebrand from his timed buffs. If there are several
            // entries, the last one wins.
            foreach (var timedBuff in body.timedBuffs)
                if (timedBuff.buffIndex == HexcasterBuffs.cursebrandBuff.buffIndex) left = timedBuff.timer;
            // After 0.8 s, the time left still has to exceed the base curseBrandDuration, which
            // shows the upgraded brand lasts longer.
            Check("Hexblade's Dominion brands longer", left > HexcasterStaticValues.curseBrandDuration, string.Format("Cursebrand {0:0.0}s left", left));
        }

        // The loadout option, its default, and a recording played in Voice mode.
        private IEnumerator TestPatronVoice()
        {
            GenericSkill voice = null;
            // Finds the extra GenericSkill slot whose skillName is "PatronVoice". The last match
            // wins.
            foreach (var skill in body.GetComponents<GenericSkill>())
                if (skill.skillName == "PatronVoice") voice = skill;
            var options = voice && voice.skillFamily ? voice.skillFamily.variants.Length : 0;
            Check("Patron's Voice loadout option", options == 3 && !voice.hideInCharacterSelect,
                string.Format("{0} options, mode {1}", options, PatronWhispers.ModeOf(body)));
            Check("Patron's Voice defaults to text", PatronWhispers.ModeOf(body) == PatronWhispers.Mode.Text,
                "mode " + PatronWhispers.ModeOf(body));

            var dir = PatronVoice.Folder;
            // Remembers whether the voice folder already existed, so cleanup removes the folder
            // only if this test created it.
            var madeDir = !Directory.Exists(dir);
            Directory.CreateDirectory(dir);
            var wav = Path.Combine(dir, "autotest_01.wav");
            // Writes a short generated tone as a temporary recording named autotest_01.
            File.WriteAllBytes(wav, ToneWav(0.6f));
            var found = PatronVoice.TryPlay("autotest_01");
            yield return WaitUntil(() => PatronVoice.IsPlaying, 3f);
            var playing = PatronVoice.IsPlaying;
            // Both values are plain booleans, so the non-short-circuit & gives the same result as
            // &&.
            Check("Voice mode plays a recording", found & playing,
                string.Format("file found {0}, playing {1} (through winmm; Unity audio sample rate is {2})", found, playing, AudioSettings.outputSampleRate));
            yield return new WaitForSeconds(0.8f);
            try
            {
                File.Delete(wav);
                // Directory.Delete without recursion fails on a folder that isn't empty, and the
                // empty catch swallows that and any other cleanup error.
                if (madeDir) Directory.Delete(dir);
            }
            catch { }
        }

        // A 440 Hz tone as a 16-bit mono 22 kHz WAV.
        private static byte[] ToneWav(float seconds)
        {
            // For example, 0.6 s gives 13230 samples. The data chunk is then 26460 bytes and the
            // RIFF size is 36 more, 26496.
            var samples = (int)(22050f * seconds);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + samples * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // The fmt chunk is 16 bytes: PCM format 1, one channel, 22050 samples per second,
                // a byte rate of 44100 (22050 × 2 bytes), a block alignment of 2 and 16 bits per
                // sample.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(22050);
                writer.Write(44100);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples * 2);
                for (int i = 0; i < samples; i++)
                    writer.Write((short)(Mathf.Sin(i * 2f * Mathf.PI * 440f / 22050f) * 3000f));
                return stream.ToArray();
            }
        }

        private IEnumerator TestHexHeal()
        {
            ClearEnemies();
            SpawnEnemies(1, 4f);
            yield return new WaitForSeconds(0.5f);
            var target = NearestEnemy();
            if (!target) { Check("hexed deaths heal", false, "no test enemy"); yield break; }

            HexcasterSurvivor.ApplyHex(target);
            var hc = body.healthComponent;
            // Dropping him to half health leaves room for the heal, which a full health bar would
            // cap.
            hc.health = hc.fullHealth * 0.5f;
            yield return new WaitForSeconds(0.1f);
            var before = hc.health;
            // He is credited as both attacker and inflictor so the kill counts as his hexed kill.
            target.healthComponent.Suicide(body.gameObject, body.gameObject, DamageType.Generic);
            yield return new WaitForSeconds(0.3f);
            // The heal is expressed as a fraction of max health. For example, with 200 max health,
            // a rise from 100 to 106 is 0.03, which passes when the configured fraction is 0.03,
            // since the pass mark is 95% of it, 0.0285.
            var healed = (hc.health - before) / hc.fullHealth;
            Check("hexed deaths heal 3%",
                healed >= HexcasterStaticValues.hexKillHealFraction * 0.95f && HexcasterStaticValues.hexKillHealFraction >= 0.029f,
                string.Format("healed {0:0.0}% of max health (config {1:0.#}%)", healed * 100f, HexcasterStaticValues.hexKillHealFraction * 100f));
            // Restores full health so later tests start from the same state.
            hc.health = hc.fullHealth;
        }

        // Patron comments on allies, and some modded survivors get lines of their own.
        private IEnumerator TestAllyLines()
        {
            ClearEnemies();
            // Spawns the Commando monster master on his team 3 m ahead with its AI off, so it
            // stays as a passive ally the Patron can comment on.
            var commando = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster");
            var forward = Flat(body.characterDirection ? body.characterDirection.forward : body.transform.forward);
            var ally = commando ? new MasterSummon
            {
                masterPrefab = commando,
                position = body.footPosition + forward * 3f + Vector3.up * 0.5f,
                rotation = Quaternion.LookRotation(-forward),
                teamIndexOverride = body.teamComponent.teamIndex,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
            }.Perform() : null;
            if (ally)
                foreach (var ai in ally.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;

            var gap = HexcasterStaticValues.whisperMinGap;
            HexcasterStaticValues.whisperMinGap = 0f;
            // Waits up to 6 s for any ally line with the whisper gap lifted, then requires that
            // line to be the Commando-specific one.
            yield return WaitUntil(() => PatronWhispers.lastLineId != null && PatronWhispers.lastLineId.StartsWith("ally_"), 6f);
            HexcasterStaticValues.whisperMinGap = gap;
            Check("Patron talks about a Commando ally", PatronWhispers.lastLineId != null && PatronWhispers.lastLineId.StartsWith("ally_commando_"), "last line " + PatronWhispers.lastLineId);
            if (ally && ally.GetBody())
                ally.GetBody().healthComponent.Suicide(null, null, default(DamageTypeCombo));

            // A second survivor is tested only if its body prefab is present. The check calls
            // PatronAllyLines.KeyOf with his body index and expects the key named in the check.
            var pepsiman = BodyCatalog.FindBodyPrefab("PepsimanBody");
            if (!pepsiman)
            {
                Log.Info("[AutoTest] SKIP Pepsiman lines - Pepsiman isn't installed");
            }
            else
            {
                var key = PatronAllyLines.KeyOf(pepsiman.GetComponent<CharacterBody>(), (int)body.bodyIndex);
                Check("Pepsiman gets his own lines", key == "pepsiman",
                    "token " + pepsiman.GetComponent<CharacterBody>().baseNameToken + " -> " + key);
            }
        }

        private IEnumerator TestPatronArmor()
        {
            ClearScene();
            yield return new WaitForSeconds(0.5f);
            var armor = body.GetComponent<PatronArmor>();
            // A five-second Agathys buff should bring the Patron's armour up.
            body.AddTimedBuff(HexcasterBuffs.agathysBuff, 5f);
            yield return new WaitForSeconds(0.6f);
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var plates = 0;
            // GetComponentsInChildren without includeInactive skips inactive objects, so only
            // active plates are counted. That is why the count should drop to zero once the buff
            // ends.
            if (model)
                foreach (var part in model.GetComponentsInChildren<Transform>())
                    if (part.name.StartsWith("PatronArmor_")) plates++;
            Check("Patron's armour appears with the Aegis", armor && armor.Shown && plates >= 10,
                string.Format("shown {0}, {1} plates active", armor && armor.Shown, plates));
            LookShots("armor");

            body.ClearTimedBuffs(HexcasterBuffs.agathysBuff);
            yield return new WaitForSeconds(0.6f);
            var left = 0;
            if (model)
                foreach (var part in model.GetComponentsInChildren<Transform>())
                    if (part.name.StartsWith("PatronArmor_")) left++;
            Check("Patron's armour goes when the Aegis ends", armor && !armor.Shown && left == 0,
                string.Format("{0} plates still active", left));
        }

        // Vanilla items in batches, each given, framed and taken back.
        private static readonly string[][] itemBatches =
        {
            new[] { "Syringe", "Hoof", "Crowbar", "Bear", "Medkit", "Behemoth", "Missile", "Feather", "Infusion", "Clover", "Tooth", "Bandolier" },
            new[] { "Mushroom", "FireRing", "IceRing", "SprintBonus", "Dagger", "Seed", "BleedOnHit", "StickyBomb", "WardOnLevel", "AlienHead", "Knurl", "Talisman" },
            new[] { "ArmorPlate", "CritGlasses", "Firework", "HealWhileSafe", "PersonalShield", "SecondarySkillMagazine", "FlatHealth", "JumpBoost", "Phasing", "IncreaseHealing", "ShockNearby", "NovaOnHeal" },
            new[] { "BounceNearby", "Thorns", "FallBoots", "LaserTurbine", "Icicle", "GhostOnKill", "UtilitySkillMagazine", "EquipmentMagazine", "Squid", "Plant", "ExtraLife", "SlowOnHit", "ChainLightning", "AttackSpeedOnCrit", "BarrierOnKill", "NearbyDamageBonus" },
        };

        private IEnumerator TestItemDisplays()
        {
            ClearScene();
            var characterModel = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            var shown = 0;
            var given = 0;
            // Each batch gives one of each item, waits 1.2 s for displays to appear, counts how
            // many of them CharacterModel enabled, takes isolated shots and then removes the items
            // again.
            for (var batch = 0; batch < itemBatches.Length; batch++)
            {
                var gave = new List<ItemIndex>();
                foreach (var itemName in itemBatches[batch])
                {
                    var index = ItemCatalog.FindItemIndex(itemName);
                    if (index != ItemIndex.None)
                    {
                        body.inventory.GiveItem(index, 1);
                        gave.Add(index);
                    }
                }
                given += gave.Count;
                yield return new WaitForSeconds(1.2f);
                foreach (var index in gave)
                    if (characterModel && characterModel.enabledItemDisplays.Contains(index)) shown++;
                LookShots(string.Format("items{0}", batch + 1));
                foreach (var index in gave) body.inventory.RemoveItem(index, 1);
                yield return new WaitForSeconds(0.3f);
            }
            // At least 80% of the resolved items must show a display. If all 52 listed names
            // resolve, that means 42 or more, since 52 × 0.8 = 41.6.
            Check("item displays show", given > 0 && shown >= given * 0.8f,
                string.Format("{0} of {1} test items have a display on him", shown, given));
        }

        private IEnumerator TestDeath()
        {
            ClearEnemies();
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var ragdoll = model ? model.GetComponent<RagdollController>() : null;
            // Needs a RagdollController with at least six bones. The first bone is treated as the
            // hips for the drop test.
            Check("he has a ragdoll", ragdoll && ragdoll.bones != null && ragdoll.bones.Length >= 6,
                ragdoll ? string.Format("{0} bones", ragdoll.bones.Length) : "no RagdollController");
            if (!ragdoll) yield break;

            var hips = ragdoll.bones[0] ? ragdoll.bones[0].GetComponent<Rigidbody>() : null;
            var hipsBefore = ragdoll.bones[0].position.y;
            // God mode was on since Setup, so it is turned off before the kill. This must be the
            // last test because he is dead afterwards.
            body.healthComponent.godMode = false;
            body.healthComponent.Suicide(null, null, DamageType.Generic);
            yield return new WaitForSeconds(0.3f);
            Shot("death_0.3s", Around(ragdoll.bones[0]));
            yield return new WaitForSeconds(1.2f);
            // Passes when the hips rigidbody is no longer kinematic and the hips have fallen more
            // than 0.3 m within about 1.5 s of death.
            var physics = hips && !hips.isKinematic;
            var dropped = ragdoll.bones[0] && ragdoll.bones[0].position.y < hipsBefore - 0.3f;
            Check("he ragdolls when he dies", physics & dropped,
                string.Format("hips physics {0}, hips dropped {1:0.00}m", physics, ragdoll.bones[0] ? hipsBefore - ragdoll.bones[0].position.y : 0f));
            Shot("death_1.5s", Around(ragdoll.bones[0]));
        }
    }
}
