/*
 * Drives the Sven model's Animator from its character's state each frame, choosing between death,
 * flight, a timed action and ground locomotion. Objects that carry SvenDisplayMarker instead play
 * an intro clip and then loop an idle. OnEnable resets the per-life flags, caches which optional
 * controller parameters exist and records every clip length; Action later uses those lengths to
 * stretch a clip over a requested duration, and Update leaves the state alone until that duration
 * ends. Update also mirrors buffs onto the model: the strength parameter, a scale pulse while BKB
 * is held, surface variants and the buff visuals component.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace SvenMod
{
    /// <summary>
    /// An empty component whose presence alone puts SvenAnimator into display mode when it is
    /// enabled.
    /// </summary>
    public sealed class SvenDisplayMarker : MonoBehaviour { }

    public sealed class SvenAnimator : MonoBehaviour
    {
        /// <summary>
        /// Holds state names already reported missing, so each one is logged only once per
        /// component.
        /// </summary>
        readonly HashSet<string> missingStates = new HashSet<string>();
        readonly Dictionary<string, float> clipLengths = new Dictionary<string, float>();
        Animator animator;
        CharacterBody body;
        /// <summary>
        /// Game time until which an Action clip owns the animator; Update skips flight and
        /// locomotion changes before it.
        /// </summary>
        float actionUntil;
        /// <summary>
        /// The state last started by Play. It is null after Action or OnEnable, so the next Update
        /// always starts a state even if the name matches.
        /// </summary>
        string locomotion;
        /// <summary>
        /// lastBkb is the previous frame's BKB buff state, used to detect the moment the buff is
        /// gained.
        /// </summary>
        bool display, dead, hasStrength, hasPlayback, lastBkb;
        float introUntil;
        /// <summary>
        /// Scale captured in Awake, used as the target the BKB pulse lerps back to.
        /// </summary>
        Vector3 baseScale;
        Renderer[] renderers;
        SvenBuffVisuals buffVisuals;
        SvenSurfaceVariants surfaces;

        void Awake()
        {
            animator = GetComponent<Animator>();
            baseScale = transform.localScale;
            renderers = GetComponentsInChildren<Renderer>(true);
        }

        void OnEnable()
        {
            if (!animator) animator = GetComponent<Animator>();
            ResolveBody();
            // Display mode is decided by the marker's presence at enable time.
            display = GetComponent<SvenDisplayMarker>();
            dead = false;
            lastBkb = false;
            locomotion = null;
            actionUntil = 0f;
            if (!animator || !animator.runtimeAnimatorController)
            {
                Log.Error("Sven visual has no animator controller: " + name);
                return;
            }
            animator.enabled = true;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Parameter presence is cached so SetBool and SetFloat are never called with names the
            // controller lacks.
            hasStrength = animator.parameters.Any(p => p.name == "GodStrengthActive");
            hasPlayback = animator.parameters.Any(p => p.name == "PlaybackRate");
            clipLengths.Clear();
            // Keys are full clip names; ClipLength matches them by suffix.
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                clipLengths[clip.name] = clip.length;
            // Display models get no buff visuals, so buffVisuals stays null and Update's Tick call
            // is skipped for them.
            if (!display) buffVisuals = GetComponent<SvenBuffVisuals>() ?? gameObject.AddComponent<SvenBuffVisuals>();
            if (display)
            {
                Play("DisplayIntro", 1f);
                // When the intro clip is not found, ClipLength's 1 second default sets the switch
                // time instead.
                introUntil = Time.time + ClipLength("DisplayIntro");
                return;
            }
            Play("Idle", 1f);
        }

        void ResolveBody()
        {
            // Looks up the body only while none is cached. It prefers the CharacterModel's body
            // and falls back to a CharacterBody in the parents.
            if (!body) body = GetComponentInParent<CharacterModel>()?.body;
            if (!body) body = GetComponentInParent<CharacterBody>();
        }

        /// <summary>
        /// Returns the length of a clip whose name ends in an underscore plus the state name, so
        /// any prefix before the underscore is accepted. Without a match it returns 1 second.
        /// </summary>
        float ClipLength(string state)
        {
            foreach (KeyValuePair<string, float> entry in clipLengths)
                if (entry.Key.EndsWith("_" + state, System.StringComparison.Ordinal)) return entry.Value;
            return 1f;
        }

        bool State(string state, out int hash)
        {
            // Hashes the full path on layer 0, so only states in the base layer are found.
            hash = Animator.StringToHash("Base Layer." + state);
            if (animator && animator.HasState(0, hash)) return true;
            // HashSet.Add is false for a repeated name, which limits logging to the first miss.
            if (missingStates.Add(state)) Log.Error("Sven animation state missing: " + state + " on " + name);
            return false;
        }

        void Play(string state, float speed)
        {
            if (!State(state, out int hash)) return;
            SetSpeed(speed);
            // Cross-fades over 0.08 seconds on layer 0, starting the target at its beginning.
            animator.CrossFadeInFixedTime(hash, 0.08f, 0, 0f);
            locomotion = state;
        }

        void SetSpeed(float speed)
        {
            // With a PlaybackRate parameter, the rate goes into the controller and animator.speed
            // stays 1, so the two are never multiplied.
            if (hasPlayback)
            {
                animator.speed = 1f;
                animator.SetFloat("PlaybackRate", speed);
                return;
            }
            animator.speed = speed;
        }

        /// <summary>
        /// Plays a state stretched to last duration seconds. For example, a 1.2 second clip with
        /// duration 0.6 gives rate 2. The divisor is at least 0.05 and the rate at least 0.1.
        /// </summary>
        public void Action(string state, float duration)
        {
            ResolveBody();
            if (!State(state, out int hash)) return;
            SetSpeed(Mathf.Max(0.1f, ClipLength(state) / Mathf.Max(0.05f, duration)));
            // The fade is 12% of the duration, capped at 0.05 seconds; for a 0.3 second action it
            // is 0.036.
            animator.CrossFadeInFixedTime(hash, Mathf.Min(0.05f, duration * 0.12f), 0, 0f);
            actionUntil = Time.time + duration;
            // Clearing locomotion makes Update start a fresh state when the action ends.
            locomotion = null;
        }

        void Update()
        {
            if (!animator) return;
            if (display)
            {
                // Switches once when the intro time passes; the locomotion check stops it from
                // restarting DisplayIdle every frame.
                if (Time.time >= introUntil && locomotion != "DisplayIdle") Play("DisplayIdle", 1f);
                return;
            }
            ResolveBody();
            if (!body) return;
            bool strength = body.HasBuff(SvenBuffs.Strength), bkb = body.HasBuff(SvenBuffs.Bkb);
            // The effect and sound play only on the frame BKB goes from absent to present.
            if (bkb && !lastBkb)
            {
                SvenEffects.Local(SvenEffect.Bkb, body, body.corePosition, Vector3.up, 1f);
                SvenAudio.Play("sven_bkb", body.corePosition, 0.8f);
            }
            lastBkb = bkb;
            if (hasStrength) animator.SetBool("GodStrengthActive", strength);
            // Eases the scale toward 1.2 times base while BKB is held. At 60 fps the factor 1 -
            // exp(-15 * 0.0167) is about 0.22 of the remaining gap per frame.
            transform.localScale = Vector3.Lerp(transform.localScale, baseScale * (bkb ? 1.2f : 1f), 1f - Mathf.Exp(-Time.deltaTime * 15f));
            // Created once, from the renderers gathered in Awake, including inactive ones.
            if (surfaces == null) surfaces = new SvenSurfaceVariants(renderers);
            surfaces.Apply(strength, bkb);
            SvenController controller = body.GetComponent<SvenController>();
            if (buffVisuals) buffVisuals.Tick(body, strength, bkb, body.HasBuff(SvenBuffs.Warcry), body.HasBuff(SvenBuffs.Shard), controller && controller.flying);
            // Buff visuals above still update while dead; the dead flag latches so Death plays
            // once, until the next OnEnable.
            if (body.healthComponent && !body.healthComponent.alive)
            {
                if (!dead) { dead = true; Play("Death", 1f); }
                return;
            }
            // Flight replaces locomotion only after any action has finished.
            if (controller && controller.flying && Time.time >= actionUntil)
            {
                if (locomotion != "Flight") Play("Flight", 1f);
                return;
            }
            if (Time.time < actionUntil) return;
            CharacterMotor motor = body.characterMotor;
            float speed = motor ? Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude : 0f;
            // Airborne gives Jump while rising and Fall otherwise. On the ground, horizontal speed
            // above 0.15 gives Run. Without a motor, speed is 0, so the result is Idle.
            string next = motor && !motor.isGrounded ? motor.velocity.y > 0f ? "Jump" : "Fall" : speed > 0.15f ? "Run" : "Idle";
            // Run rate is speed divided by 7, clamped to 0.6..2, and follows the speed while running.
            // Speed 10.5 gives 1.5, and speed 3 gives 0.6.
            if (next != locomotion) Play(next, next == "Run" ? Mathf.Clamp(speed / 7f, 0.6f, 2f) : 1f);
            else if (next == "Run") SetSpeed(Mathf.Clamp(speed / 7f, 0.6f, 2f));
        }
    }
}
