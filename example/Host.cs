/*
 * Drives the game and its loaded plug-ins from text commands, printing what each one does. The
 * constructor loads the plug-ins and content once. Execute then splits each line into words and
 * hands them to Run, whose cases act on objects registered by name in the named map, so spawn or
 * display must come before any command that refers to a name. Tick advances frames and records
 * landing speeds that Show later prints. Show, Children, Runs and Describe together print a body's
 * stats, skills and state machines, and a folded tree of what its model renders.
 */
using System;
using Console = System.Console;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace Example
{
    /// <summary>
    /// Does the host's part: the loader loads the plug-ins, the game loads its content and puts up a
    /// camera rig, and each command stands for what the game or a player would do.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Maps the names given in spawn commands, plus "display", to their objects. Names match
        /// case-insensitively, so "Sven" and "sven" are one entry. A reused name replaces the
        /// entry, while the old object stays in the scene.
        /// </summary>
        private readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the speed each named body had in the frame before it last went from airborne to
        /// grounded. Tick fills it and Show reads it, and a later landing overwrites the value.
        /// </summary>
        private readonly Dictionary<GameObject, float> landingSpeed = new Dictionary<GameObject, float>();
        private CameraRigController rig;
        /// <summary>
        /// Counts how many entries of the sent-message list the messages command has already
        /// printed, so each call prints only the new ones.
        /// </summary>
        private int messagesShown;

        public Host(bool lookingGlass = false, bool batchMode = false)
        {
            // Set before anything loads; the same flag later decides whether a camera rig is made.
            Engine.batchMode = batchMode;
            // Created before the plug-ins load so that one exists from the start; the convar
            // command reaches it through RoR2.Console.instance.
            new GameObject("Console").AddComponent<RoR2.Console>();
            // This list order is not the load order, because Chainloader.Load sorts the plug-ins
            // by their dependencies. LookingGlass is added only when asked for.
            var plugins = new List<Type> { typeof(R2API.R2APIPlugin), typeof(SvenMod.SvenPlugin) };
            if (lookingGlass) plugins.Add(typeof(LookingGlass.LookingGlassPlugin));
            Chainloader.Load(plugins.ToArray());
            // Runs after the plug-ins load, so any content pack provider they register on
            // ContentManager's collection event is already subscribed when the packs are gathered.
            ContentManager.LoadContentPacks();
            // Prints every damage event the server reports. A victim without a body, or a missing
            // attacker, shows as "nobody" through Name.
            GlobalEventManager.onServerDamageDealt += report => Console.WriteLine(
                $"damage: {Name(report.victimBody ? report.victimBody.gameObject : null)} took {F(report.damageDealt)}" +
                $"{(report.damageInfo.crit ? " (crit)" : "")} from {Name(report.damageInfo.attacker)}");
            // In batch mode no camera or rig is made and rig stays null, which the spawn command's
            // check on rig relies on.
            if (!batchMode)
            {
                var camera = new GameObject("Main Camera").AddComponent<Camera>();
                rig = new GameObject("Camera Rig").AddComponent<CameraRigController>();
                rig.sceneCam = camera;
            }
            Engine.Frame();
        }

        /// <summary>
        /// Formats with at most two decimals and a point whatever the machine's culture, so 3.14159
        /// gives "3.14" and 2 gives "2".
        /// </summary>
        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        private static string V(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";
        /// <summary>
        /// Looks the object up by value in named and prints the first name registered for it,
        /// falling back to the object's own name. A null or destroyed object gives "nobody".
        /// </summary>
        private string Name(GameObject gameObject) =>
            !gameObject ? "nobody" : named.FirstOrDefault(p => p.Value == gameObject).Key ?? gameObject.name;

        /// <summary>Runs one command line and prints its result.</summary>
        public void Execute(string line)
        {
            // Everything after a '#' is dropped. A null separator splits on any whitespace and
            // drops empty entries, so "spawn  a CommandoBody 0 0 0 # note" gives six words, and a
            // blank or comment-only line does nothing and prints nothing.
            string[] w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            Console.WriteLine("> " + line.Trim());
            // Only these exception types become an "error:" line. They cover bad numbers, missing
            // arguments (an index past the end of w), unknown names and bad argument values; any
            // other exception leaves Execute.
            try { Run(w); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is ArgumentException)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" means one and a half whatever the locale. A
        /// bad number throws FormatException, which Execute reports.
        /// </summary>
        private float N(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads three consecutive words starting at index at as x, y and z; fewer than three
        /// remaining words throws IndexOutOfRangeException.
        /// </summary>
        private Vector3 Vec(string[] w, int at) => new Vector3(N(w[at]), N(w[at + 1]), N(w[at + 2]));
        /// <summary>
        /// Throws when the name was never registered, and also when its object has since been
        /// destroyed, because Unity's bool check on the object is false then.
        /// </summary>
        private GameObject Get(string name) =>
            named.TryGetValue(name, out GameObject gameObject) && gameObject ? gameObject : throw new KeyNotFoundException("no object named " + name);
        private CharacterBody Body(string name) => Get(name).GetComponent<CharacterBody>();

        /// <summary>
        /// The four slot names pick the matching SkillLocator slot. Any other text picks the first
        /// GenericSkill whose skillName contains it case-insensitively, and a slot that yields
        /// nothing throws KeyNotFoundException.
        /// </summary>
        private GenericSkill Slot(CharacterBody body, string slot)
        {
            SkillLocator locator = body.skillLocator;
            GenericSkill skill = slot switch
            {
                "primary" => locator.primary, "secondary" => locator.secondary, "utility" => locator.utility, "special" => locator.special,
                _ => body.GetComponents<GenericSkill>().FirstOrDefault(s => s.skillName.IndexOf(slot, StringComparison.OrdinalIgnoreCase) >= 0)
            };
            return skill ? skill : throw new KeyNotFoundException("no skill slot " + slot);
        }

        private void Run(string[] w)
        {
            // Each case takes its arguments from fixed positions in w: w[0] is the command and
            // w[1] is usually a registered name.
            switch (w[0])
            {
                // spawn name body x y z instantiates the catalog's body prefab at the position,
                // spawns it on the network and registers it under name.
                case "spawn":
                    GameObject prefab = BodyCatalog.FindBodyPrefab(w[2]) ?? throw new KeyNotFoundException("no body " + w[2]);
                    GameObject spawned = UnityEngine.Object.Instantiate(prefab, Vec(w, 3), Quaternion.identity);
                    NetworkServer.Spawn(spawned);
                    named[w[1]] = spawned;
                    // The first body spawned while a rig exists with no target becomes the
                    // camera's target; in batch mode rig is null and this step is skipped.
                    if (rig && !rig.target) rig.target = spawned;
                    Console.WriteLine($"spawned {w[1]}: {w[2]} at {V(spawned.transform.position)}, team {spawned.GetComponent<TeamComponent>().teamIndex}, netId {spawned.GetComponent<NetworkIdentity>().netId}");
                    break;
                case "place":
                    Get(w[1]).transform.position = Vec(w, 2);
                    Console.WriteLine($"{w[1]} placed at {V(Get(w[1]).transform.position)}");
                    break;
                // wall x y z sx sy sz: the first three numbers are the box's centre and the last
                // three its size, and the object is put on the game's world layer.
                case "wall":
                    var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
                    wall.transform.position = Vec(w, 1);
                    wall.AddComponent<BoxCollider>().size = Vec(w, 4);
                    Console.WriteLine($"wall at {V(Vec(w, 1))} size {V(Vec(w, 4))}");
                    break;
                case "aim":
                    // The direction is normalized, so "aim a 0 0 5" stores (0, 0, 1).
                    Body(w[1]).inputBank.aimDirection = Vec(w, 2).normalized;
                    Console.WriteLine($"{w[1]} aims {V(Body(w[1]).inputBank.aimDirection)}");
                    break;
                case "move":
                    // The vector is clamped to length 1, so "move a 3 0 4" stores (0.6, 0, 0.8),
                    // while shorter vectors stay as given.
                    Body(w[1]).inputBank.moveVector = Vector3.ClampMagnitude(Vec(w, 2), 1f);
                    Console.WriteLine($"{w[1]} moves {V(Body(w[1]).inputBank.moveVector)}");
                    break;
                case "sprint":
                    // Any word other than "on" releases sprint.
                    Body(w[1]).inputBank.sprint.down = w[2] == "on";
                    Console.WriteLine($"{w[1]} sprint {w[2]}");
                    break;
                case "velocity":
                    Body(w[1]).characterMotor.velocity = Vec(w, 2);
                    Console.WriteLine($"{w[1]} velocity {V(Vec(w, 2))}");
                    break;
                case "loadout":
                    GenericSkill slot = Slot(Body(w[1]), w[2]);
                    // The number indexes the skill family's variants, with 0 picking the first. An
                    // index past the end throws IndexOutOfRangeException, which Execute reports.
                    slot.SetBaseSkill(slot.skillFamily.variants[int.Parse(w[3])].skillDef);
                    Console.WriteLine($"{w[1]} {w[2]}: {Language.GetString(slot.skillDef.skillNameToken)}");
                    break;
                case "skin":
                    CharacterBody skinned = Body(w[1]);
                    // The index is stored on the body first and then applied through the
                    // ModelSkinController on the model transform.
                    skinned.skinIndex = uint.Parse(w[2]);
                    skinned.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin((int)skinned.skinIndex);
                    Console.WriteLine($"{w[1]} skin {skinned.skinIndex}");
                    break;
                case "skill":
                    // ExecuteIfReady reports whether the skill started; false prints as "not
                    // ready".
                    bool started = Slot(Body(w[1]), w[2]).ExecuteIfReady();
                    Console.WriteLine($"{w[1]} {w[2]}: {(started ? "started" : "not ready")}");
                    break;
                case "stun":
                case "freeze":
                    // stun and freeze share this lookup, and w[2] is the duration in seconds.
                    SetStateOnHurt hurt = Get(w[1]).GetComponent<SetStateOnHurt>();
                    if (w[0] == "stun") hurt.SetStun(N(w[2])); else hurt.SetFrozen(N(w[2]));
                    Console.WriteLine($"{w[1]} {w[0]} {w[2]} s");
                    break;
                case "buff":
                    // The ?? turns a buff name the catalog gives no def for into a
                    // KeyNotFoundException.
                    BuffDef buff = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(w[2])) ?? throw new KeyNotFoundException("no buff " + w[2]);
                    // A duration above zero adds a timed buff; zero or less adds an untimed stack
                    // through AddBuff.
                    if (N(w[3]) > 0f) Body(w[1]).AddTimedBuff(buff, N(w[3])); else Body(w[1]).AddBuff(buff);
                    Console.WriteLine($"{w[1]} given {w[2]} for {w[3]} s");
                    break;
                case "push":
                    Body(w[1]).healthComponent.TakeDamageForce(new PhysForceInfo { force = Vec(w, 2), massIsOne = true });
                    Console.WriteLine($"{w[1]} pushed {V(Vec(w, 2))}");
                    break;
                case "hurt":
                    CharacterBody victim = Body(w[1]);
                    // The hit lands at the victim's core position with a proc coefficient of 0 and
                    // no attacker, so the damage line reads "from nobody".
                    var info = new DamageInfo { damage = N(w[2]), position = victim.corePosition, procCoefficient = 0f };
                    victim.healthComponent.TakeDamage(info);
                    // rejected is read only after TakeDamage, because that call decides it.
                    Console.WriteLine($"{w[1]} hurt {w[2]}{(info.rejected ? ": rejected" : "")}");
                    break;
                case "tick":
                    Tick(N(w[1]));
                    Console.WriteLine($"time {F(Time.time)}");
                    break;
                case "show":
                    Show(w[1]);
                    break;
                case "objects":
                    // Lists root objects only. With a filter word, it lists those whose name
                    // contains the word case-insensitively, each followed by its rendering
                    // children through Children.
                    foreach (GameObject gameObject in Engine.SceneObjects)
                        if (!gameObject.transform.parent && (w.Length < 2 || gameObject.name.IndexOf(w[1], StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            Console.WriteLine($"  {gameObject.name} at {V(gameObject.transform.position)}");
                            if (w.Length > 1) Children(gameObject.transform, "    ");
                        }
                    break;
                case "lang":
                    Language.SetCurrentLanguage(w[1]);
                    Console.WriteLine("language " + Language.currentLanguageName);
                    break;
                case "token":
                    Console.WriteLine($"{w[1]} = {Language.GetString(w[1])}");
                    break;
                case "convar":
                    RoR2.Console.instance.FindConVar(w[1]).SetString(w[2]);
                    Console.WriteLine($"{w[1]} = {w[2]}");
                    break;
                case "display":
                    // display body [skin] finds the survivor whose body prefab has that name and
                    // places its display prefab at (0, 0, 10). It applies the skin index, or 0
                    // when none is given, and registers the object as "display", replacing any
                    // earlier entry.
                    SurvivorDef survivor = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab(w[1])) ?? throw new KeyNotFoundException("no survivor " + w[1]);
                    GameObject display = UnityEngine.Object.Instantiate(survivor.displayPrefab, new Vector3(0f, 0f, 10f), Quaternion.identity);
                    display.GetComponent<ModelSkinController>()?.ApplySkin(w.Length > 2 ? int.Parse(w[2]) : 0);
                    named["display"] = display;
                    Console.WriteLine($"display: {Language.GetString(survivor.displayNameToken)} ({display.name})");
                    break;
                case "lookingglass":
                    // Lists the proc coefficients LookingGlass holds for keys starting with SVEN_.
                    // Any extra text for the same key is appended, with its line breaks turned
                    // into " / ".
                    foreach (var entry in ProcCoefficientData.skills.Where(e => e.Key.StartsWith("SVEN_")))
                        Console.WriteLine($"  {Language.GetString(entry.Key)}: proc coefficient {F(entry.Value)}" +
                            (ProcCoefficientData.skillsAdditional.TryGetValue(entry.Key, out string extra) ? extra.Replace("\n", " / ") : ""));
                    break;
                case "messages":
                    // Skips the messages printed by earlier calls and prints the rest as hex, then
                    // moves the cursor to the list's current count.
                    foreach (var (destination, type, bytes) in R2API.Networking.NetworkingAPI.sent.Skip(messagesShown))
                        Console.WriteLine($"  {type.Name} to {destination}: {Convert.ToHexString(bytes)}");
                    messagesShown = R2API.Networking.NetworkingAPI.sent.Count;
                    break;
                case "quit":
                    // The plug-ins are components on the loader's manager object, so destroying it
                    // unloads them. The following frame lets Unity's deferred Destroy take effect
                    // before the message prints.
                    UnityEngine.Object.Destroy(Chainloader.ManagerObject);
                    Engine.Frame();
                    Console.WriteLine("plug-ins unloaded");
                    break;
                default:
                    Console.WriteLine("unknown command " + w[0]);
                    break;
            }
        }

        /// <summary>Runs the game for the time given, noting each body's speed when it lands.</summary>
        private void Tick(float seconds)
        {
            // At least one step always runs. The count is seconds over Engine.StepSeconds rounded
            // to the nearest whole number, so a time under half a step still runs one step.
            for (int steps = Mathf.Max(1, Mathf.RoundToInt(seconds / Engine.StepSeconds)); steps > 0; steps--)
            {
                // Before each frame, takes a snapshot of every live named object with a
                // CharacterMotor, together with whether it was grounded and its speed.
                var before = named.Values.Where(g => g && g.GetComponent<CharacterMotor>())
                    .Select(g => (g, motor: g.GetComponent<CharacterMotor>())).Select(p => (p.g, p.motor.isGrounded, p.motor.velocity.magnitude)).ToArray();
                Engine.Frame();
                // A body that was airborne before the frame and grounded after it has landed. The
                // speed stored is the one from the snapshot before that frame, not the velocity
                // after touchdown.
                foreach (var (gameObject, grounded, speed) in before)
                    if (gameObject && !grounded && gameObject.GetComponent<CharacterMotor>().isGrounded) landingSpeed[gameObject] = speed;
            }
        }

        private void Show(string name)
        {
            // Accepts any named object. The body section prints only when the object has a
            // CharacterBody, while the visual listing runs either way.
            GameObject gameObject = Get(name);
            CharacterBody body = gameObject.GetComponent<CharacterBody>();
            if (body)
            {
                HealthComponent health = body.healthComponent;
                Console.WriteLine($"{name}: {gameObject.name} team {body.teamComponent.teamIndex}{(health.alive ? "" : " (dead)")}");
                Console.WriteLine($"  health {F(health.health)}/{F(body.maxHealth)} barrier {F(health.barrier)} armor {F(body.armor)} move speed {F(body.moveSpeed)} damage {F(body.damage)}");
                CharacterMotor motor = body.characterMotor;
                Console.WriteLine($"  position {V(gameObject.transform.position)} velocity {V(motor.velocity)} {(motor.isGrounded ? "grounded" : "airborne")}" +
                    (landingSpeed.TryGetValue(gameObject, out float landed) ? $" landing speed {F(landed)}" : "") + (body.isSprinting ? " sprinting" : ""));
                // Lists every catalog buff the body has, adding " xN" when it holds more than one
                // stack, e.g. "name x3".
                Console.WriteLine("  buffs: " + string.Join(", ", BuffCatalog.buffDefs.Where(b => body.HasBuff(b)).Select(b => b.name + (body.GetBuffCount(b.buffIndex) > 1 ? " x" + body.GetBuffCount(b.buffIndex) : ""))));
                // A machine with no current state prints its name with nothing after it.
                Console.WriteLine("  machines: " + string.Join(", ", gameObject.GetComponents<EntityStateMachine>().Select(m => $"{m.customName} {m.state?.GetType().Name}")));
                // Only skills with a family are listed. Each line shows all variants by display
                // name, with the equipped one marked by an asterisk.
                foreach (GenericSkill skill in gameObject.GetComponents<GenericSkill>().Where(s => s.skillFamily))
                    Console.WriteLine($"  {SlotName(body, skill)}: {string.Join(", ", skill.skillFamily.variants.Select(v => Language.GetString(v.skillDef.skillNameToken) + (v.skillDef == skill.skillDef ? "*" : "")))}" +
                        $" stock {skill.stock} cooldown {F(skill.cooldownRemaining)}");
                CharacterModel characterModel = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
                SkinnedMeshRenderer main = characterModel ? characterModel.mainSkinnedMeshRenderer : null;
                Console.WriteLine($"  skin {body.skinIndex}, animator {Animator(body.modelLocator.animator)}" +
                    (main ? $", main renderer {main.transform.parent.name}/{main.name}" : ""));
                if (characterModel && characterModel.temporaryOverlays.Count > 0)
                    Console.WriteLine("  overlays: " + string.Join(", ", characterModel.temporaryOverlays.Select(o => o.originalMaterial.name)));
            }
            // Without a body the object's own children are scanned; with one, the children of its
            // model transform are scanned.
            Transform model = body ? body.modelLocator.modelTransform : gameObject.transform;
            // Only direct children carrying an Animator count as visuals. A hidden one gets its
            // summary line but no renderer or child listing.
            foreach (Transform visual in model)
                if (visual.GetComponent<Animator>() is Animator animator && animator)
                {
                    Console.WriteLine($"  visual {visual.name} {(visual.gameObject.activeSelf ? "active" : "hidden")}: {Animator(animator)} speed {F(animator.speed)} scale {V(visual.localScale)} entered {F(animator.stateSince)}");
                    if (!visual.gameObject.activeSelf) continue;
                    // One block is reused for all renderers; GetPropertyBlock refills it from each
                    // renderer before it is read.
                    var block = new MaterialPropertyBlock();
                    foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.gameObject.activeInHierarchy))
                    {
                        renderer.GetPropertyBlock(block);
                        // The emission colour is printed only for renderers whose block carries a
                        // main texture.
                        Texture texture = block.GetTexture("_MainTex");
                        Console.WriteLine($"    renderer {renderer.name} {(renderer.enabled ? "on" : "off")}" +
                            (texture ? $", texture {texture.name}, emission {C(block.GetColor("_EmColor"))}" : ""));
                    }
                    Children(visual, "    ");
                }
        }

        private static string C(Color c) => $"({F(c.r)}, {F(c.g)}, {F(c.b)})";

        /// <summary>
        /// Prints the active children that render something (not skinned meshes: show prints those),
        /// one a line, with a run of names that differ only in a number folded into one line.
        /// </summary>
        private static void Children(Transform parent, string indent)
        {
            foreach (var run in Runs(parent, t => !t.GetComponent<SkinnedMeshRenderer>() && t.GetComponentInChildren<Renderer>()))
                Console.WriteLine(indent + run);
        }

        private static List<string> Runs(Transform parent, Func<Transform, bool> shown, int depth = 0)
        {
            // Each run holds the key (the name with trailing digits removed), the name to print
            // for a single child, the description, how many children it covers, and the smallest
            // and largest mesh size. A size of -1 marks a child with no mesh.
            var runs = new List<(string key, string name, string text, int count, float min, float max)>();
            foreach (Transform child in parent)
            {
                if (!child.gameObject.activeSelf || !shown(child)) continue;
                // Trailing digits and then spaces are cut, so "Spike 1", "Spike 2" and "Spike10"
                // all give the key "Spike".
                string key = child.name.TrimEnd("0123456789".ToCharArray()).TrimEnd(), text = Describe(child, depth);
                // The size is the length of the mesh bounds' diagonal; a child without a mesh gets
                // -1.
                float size = child.GetComponent<MeshFilter>() is MeshFilter filter && filter && filter.sharedMesh ? filter.sharedMesh.bounds.size.magnitude : -1f;
                // Only adjacent children fold, and only when both their key and their full
                // description match. So Spike 1, Cap, Spike 2 gives three lines.
                if (runs.Count > 0 && runs[^1].key == key && runs[^1].text == text)
                    runs[^1] = (key, key, text, runs[^1].count + 1, Mathf.Min(runs[^1].min, size), Mathf.Max(runs[^1].max, size));
                else runs.Add((key, child.name, text, 1, size, size));
            }
            // A folded run prints as key and count, e.g. "Spike x3: 24 vertices over 1.2..1.5".
            // The size part is left out when any child in the run had no mesh, since min is then
            // -1. The range shrinks to one number when both ends format alike.
            return runs.Select(r => (r.count > 1 ? $"{r.key} x{r.count}" : r.name) + r.text +
                (r.min < 0f ? "" : $" over {F(r.min)}" + (F(r.max) != F(r.min) ? ".." + F(r.max) : ""))).ToList();
        }

        /// <summary>
        /// What an object renders: line points, a trail, a light, mesh vertices (Runs adds the mesh's
        /// size); or what it holds, and how far it is turned.
        /// </summary>
        private static string Describe(Transform t, int depth)
        {
            var parts = new List<string>();
            if (t.GetComponent<LineRenderer>() is LineRenderer line && line) parts.Add($"{line.positionCount} points{(line.enabled ? "" : " off")}");
            if (t.GetComponent<TrailRenderer>() is TrailRenderer trail && trail) parts.Add(trail.emitting ? "trail" : "trail fading");
            if (t.GetComponent<Light>() is Light light && light) parts.Add($"light {F(light.intensity)}");
            if (t.GetComponent<MeshFilter>() is MeshFilter filter && filter && filter.sharedMesh) parts.Add($"{filter.sharedMesh.vertexCount} vertices");
            // An object that renders nothing itself but has children is described by those
            // children, and only below depth 2, so one call from Children nests at most two levels
            // of child lists.
            if (t.childCount > 0 && parts.Count == 0 && depth < 2)
            {
                Quaternion q = t.localRotation;
                // The turn angle is 2·acos(|w|) in degrees, so w = 0.7071 gives 90 and the
                // identity gives 0. Min keeps |w| at most 1, so rounding just above 1 cannot make
                // Acos return NaN. Angles of 0.01 or less are not printed.
                float turned = 2f * Mathf.Acos(Mathf.Min(1f, Mathf.Abs(q.w))) * Mathf.Rad2Deg;
                // These nested lists show all active children, not only those that render, and
                // join their runs with commas on the same line.
                parts.Add(string.Join(", ", Runs(t, c => true, depth + 1)) + (turned > 0.01f ? $", turned {F(turned)}" : ""));
            }
            return parts.Count > 0 ? ": " + string.Join(", ", parts) : "";
        }

        /// <summary>
        /// Drops the "Base Layer." prefix from the state name and prints "none" for a missing
        /// animator or state.
        /// </summary>
        private static string Animator(Animator animator) =>
            animator ? $"{animator.gameObject.name} state {animator.stateName?.Replace("Base Layer.", "") ?? "none"}" : "none";

        /// <summary>
        /// Gives the same slot names that Slot accepts, falling back to the skill's own skillName.
        /// </summary>
        private static string SlotName(CharacterBody body, GenericSkill skill) =>
            skill == body.skillLocator.primary ? "primary" : skill == body.skillLocator.secondary ? "secondary" :
            skill == body.skillLocator.utility ? "utility" : skill == body.skillLocator.special ? "special" : skill.skillName;
    }
}
