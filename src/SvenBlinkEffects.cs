/*
 * Plays the blink visuals: one effect instance at the departure point and one at the arrival
 * point, both raised to core height and facing the travel direction, plus two fading overlays on
 * the character model. Initialize must run first; without a prefab, Play returns false and shows
 * nothing.
 */
using RoR2;
using UnityEngine;

namespace SvenMod
{
    internal static class SvenBlinkEffects
    {
        private static GameObject effect;
        private static Material bright, expanded;

        internal static void Initialize(GameObject prefab, Material flash, Material outerFlash)
        {
            effect = prefab;
            bright = flash;
            expanded = outerFlash;
        }

        internal static bool Play(CharacterBody body, Vector3 departure, Vector3 arrival)
        {
            if (!effect) return false;
            // Lifts both effects by the body's core-to-root offset, or by one unit up when there
            // is no body.
            Vector3 offset = body ? body.corePosition - body.transform.position : Vector3.up;
            Vector3 direction = arrival - departure;
            // Travel shorter than about 0.03 units faces forward, since its direction is unusable.
            Quaternion rotation = Util.QuaternionSafeLookRotation(direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward);
            // The final false keeps the effect from being sent over the network, so it appears
            // only on this client.
            EffectManager.SpawnEffect(effect, new EffectData { origin = departure + offset, rotation = rotation }, false);
            EffectManager.SpawnEffect(effect, new EffectData { origin = arrival + offset, rotation = rotation }, false);
            Transform modelTransform = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            CharacterModel model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
            if (model)
            {
                // Two overlays with different materials and lengths, 0.6 and 0.7 seconds, stacked
                // on the same model.
                Flash(model, bright, 0.6f);
                Flash(model, expanded, 0.7f);
            }
            return true;
        }

        /// <summary>
        /// Adds an overlay whose alpha eases from 1 to 0 over the duration and then removes itself.
        /// A null material adds nothing.
        /// </summary>
        private static void Flash(CharacterModel model, Material material, float duration)
        {
            if (!material) return;
            TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
            overlay.duration = duration;
            overlay.animateShaderAlpha = true;
            overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            overlay.destroyComponentOnEnd = true;
            overlay.originalMaterial = material;
            overlay.AddToCharacterModel(model);
        }
    }
}
