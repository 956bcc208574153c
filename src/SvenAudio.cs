/*
 * Plays sounds stored as assembly resources through SvenPcmOutput, only in a Windows player that
 * is not in batch mode. Init decodes each resource with the SvenAudio. prefix into a sample array
 * and adds a driver whose Update calls Tick. Each started voice keeps a world position, an
 * optional parent and a gain. Tick drops finished voices and recomputes the left and right gains
 * of the rest from the active camera. An error reported by the output, or an exception during
 * Init, runs Shutdown. After that output is null, and Play and Tick do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace SvenMod
{
    internal static class SvenAudio
    {
        /// <summary>
        /// Tracks one playing voice together with what its gains are recomputed from.
        /// </summary>
        private sealed class PositionedVoice
        {
            internal SvenPcmOutput.Voice voice;
            internal Vector3 position;
            internal Transform parent;
            internal float gain;
        }

        private static readonly Dictionary<string, float[]> clips = new Dictionary<string, float[]>();
        private static readonly List<PositionedVoice> voices = new List<PositionedVoice>();
        private static SvenPcmOutput output;
        private static float nextVolumeUpdate;
        private static float gameVolume = 1f;
        private static readonly string[] warcryVoices =
        {
            "sven_warcry_voice_01",
            "sven_warcry_voice_02",
            "sven_warcry_voice_03",
            "sven_warcry_voice_04",
        };
        /// <summary>
        /// The index of the last warcry voice that played; -1 means none yet, or reset by Shutdown.
        /// </summary>
        private static int lastWarcryVoice = -1;

        public static void Init()
        {
            if (Application.isBatchMode || Application.platform != RuntimePlatform.WindowsPlayer) return;
            try
            {
                Assembly assembly = typeof(SvenAudio).Assembly;
                // The clip key is the resource name without its 10-character prefix and without
                // its last four characters.
                foreach (string name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("SvenAudio.")))
                    clips[name.Substring(10, name.Length - 14)] = SvenPcmOutput.ReadWave(assembly.GetManifestResourceStream(name));
                output = new SvenPcmOutput();
                SvenPlugin.instance.gameObject.AddComponent<SvenAudioDriver>();
                Log.Info(string.Format("Dota audio: {0} original WAV samples; Windows PCM output ready.", clips.Count));
            }
            catch (Exception e)
            {
                // Clears whatever Init had set up before it failed, leaving output null.
                Shutdown();
                Log.Error(string.Format("Dota audio unavailable: {0}", e));
            }
        }

        public static SvenPcmOutput.Voice Play(string sound, Vector3 position, float volume = 1f, Transform parent = null)
        {
            Transform listener = Listener();
            if (output == null || !listener) return null;
            // Three short names pick a random numbered variant. Random.Range on ints excludes the
            // upper bound, so the arrow and frost suffixes run 1 to 4 and the impact suffix 1 to
            // 3.
            string key = sound == "arrow" ? "arrow_" + UnityEngine.Random.Range(1, 5)
                : sound == "frost" ? "frost_arrow" + UnityEngine.Random.Range(1, 5)
                : sound == "impact" ? "arrow_impact_" + UnityEngine.Random.Range(1, 4) : sound;
            // An unknown key plays nothing and returns null.
            if (!clips.TryGetValue(key, out float[] samples)) return null;
            PositionedVoice voice = new PositionedVoice { position = position, parent = parent, gain = volume };
            // Gains are computed before playback starts, so the first samples are already panned.
            Gains(voice, listener, out float left, out float right);
            voice.voice = output.Play(samples, left, right);
            voices.Add(voice);
            return voice.voice;
        }

        public static SvenPcmOutput.Voice PlayVariant(string prefix, Vector3 position, float volume, Transform parent)
        {
            // Picks uniformly among loaded clip keys that start with the prefix, and returns null
            // if there are none.
            string[] names = clips.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            return names.Length > 0 ? Play(names[UnityEngine.Random.Range(0, names.Length)], position, volume, parent) : null;
        }

        public static void PlayWarcry(bool shard, bool immortal, Vector3 position, Transform parent)
        {
            Play(shard ? "sven_warcry_shield" : immortal ? "sven_warcry_signet" : "sven_warcry", position, 0.85f, parent);
            // Avoids repeating the last voice. For example, with last = 1 the draw is 0 to 2; a
            // draw of 1 becomes 2 and a draw of 2 becomes 3, so index 1 cannot come up.
            int index = UnityEngine.Random.Range(0, warcryVoices.Length - (lastWarcryVoice >= 0 ? 1 : 0));
            if (lastWarcryVoice >= 0 && index >= lastWarcryVoice) index++;
            // The index is remembered only if the clip actually played.
            if (Play(warcryVoices[index], position, 0.9f, parent) != null) lastWarcryVoice = index;
        }

        internal static void Tick()
        {
            if (output == null) return;
            string error = output.Error;
            if (error != null) { Log.Error(error); Shutdown(); return; }
            Transform listener = Listener();
            // Finished voices are removed before the gain pass, so SetGain is only called for
            // voices still playing.
            voices.RemoveAll(v => !v.voice.IsPlaying);
            foreach (PositionedVoice voice in voices)
            {
                // A voice follows its parent while the parent exists; once the parent is gone it
                // stays at the last position copied.
                if (voice.parent) voice.position = voice.parent.position;
                Gains(voice, listener, out float left, out float right);
                output.SetGain(voice.voice, left, right);
            }
        }

        /// <summary>
        /// Returns the transform of the first rig whose scene camera is active. With none, Play
        /// returns null and Tick sets gains to 0.
        /// </summary>
        private static Transform Listener()
        {
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                if (rig.sceneCam && rig.sceneCam.isActiveAndEnabled) return rig.sceneCam.transform;
            return null;
        }

        private static void Gains(PositionedVoice voice, Transform listener, out float left, out float right)
        {
            left = right = 0f;
            if (!listener) return;
            Vector3 offset = voice.position - listener.position;
            float distance = offset.magnitude;
            // Linear fade to silence at 70 units, times 8/distance beyond 8 units. At 16 units
            // this gives 0.5 × (1 - 16/70) ≈ 0.39 of full gain.
            float amplitude = voice.gain * Volume * Mathf.Clamp01(1f - distance / 70f) * Mathf.Min(1f, 8f / Mathf.Max(1f, distance));
            // Side runs from -1 (fully left) to +1 (fully right). A zero offset normalizes to
            // zero, which gives side 0.
            float side = Mathf.Clamp(Vector3.Dot(listener.right, offset.normalized), -1f, 1f);
            // Equal-power pan: at side 0 each channel gets about 0.707 of the amplitude, and the
            // squares of the two gains always add up to amplitude squared.
            left = amplitude * Mathf.Sqrt((1f - side) * 0.5f);
            right = amplitude * Mathf.Sqrt((1f + side) * 0.5f);
        }

        private static float Volume
        {
            get
            {
                // The game volume is re-read at most every 0.25 seconds of unscaled time, which
                // Tick queries every frame.
                if (Time.unscaledTime >= nextVolumeUpdate)
                {
                    nextVolumeUpdate = Time.unscaledTime + 0.25f;
                    gameVolume = ReadVolume("volume_master") * ReadVolume("volume_sfx");
                    RoR2.ConVar.BaseConVar focus = RoR2.Console.instance ? RoR2.Console.instance.FindConVar("audio_focused_only") : null;
                    // Mutes while the window is unfocused unless audio_focused_only reads "0". A
                    // missing convar leaves the volume on.
                    if (!Application.isFocused && focus != null && focus.GetString() != "0") gameVolume = 0f;
                }
                return gameVolume * SvenPlugin.SoundVolume.Value;
            }
        }

        private static float ReadVolume(string name)
        {
            RoR2.ConVar.BaseConVar convar = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
            // Parses the convar with the invariant culture, reads it as a percentage and clamps it
            // to 0 to 1. A missing or unparsable value counts as 1.
            return convar != null && float.TryParse(convar.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value)
                ? Mathf.Clamp01(value / 100f) : 1f;
        }

        internal static void Shutdown()
        {
            // Resets warcry memory and disposes the output; calling it again finds output null and
            // only clears the empty list.
            foreach (PositionedVoice voice in voices) voice.voice.Stop();
            voices.Clear();
            lastWarcryVoice = -1;
            output?.Dispose();
            output = null;
        }
    }

    /// <summary>
    /// Ties Tick to the frame loop and shuts audio down when its plugin object is destroyed or the
    /// application quits.
    /// </summary>
    public sealed class SvenAudioDriver : MonoBehaviour
    {
        void Update() { SvenAudio.Tick(); }
        void OnDestroy() { SvenAudio.Shutdown(); }
        void OnApplicationQuit() { SvenAudio.Shutdown(); }
    }

    public class SvenEffectSound : MonoBehaviour
    {
        public string sound;
        public float volume = 1f;
        void OnEnable() { StartCoroutine(PlayNextFrame()); }
        System.Collections.IEnumerator PlayNextFrame()
        {
            // Waits one frame, so the sound plays from wherever the object is after that frame
            // rather than at the moment it was enabled.
            yield return null;
            SvenAudio.Play(sound, transform.position, volume);
        }
    }
}
