// Stand-in for the game's character models (RoR2): the model locator, renderer infos and temporary
// overlays, skins applied by path under the model, child locators, and effects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public Animator forcedAnimatorAtStart;
        /// <summary>The animator that drives the model.</summary>
        public Animator animator { get; private set; }
        public void SetAnimator(Animator newAnimator) => animator = newAnimator;
        private void Start() { if (forcedAnimatorAtStart) animator = forcedAnimatorAtStart; }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }

        public CharacterBody body;
        public bool autoPopulateLightInfos;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();

        /// <summary>
        /// Only the overlays are ticked here; the game's model also updates its renderers'
        /// materials, overlays and visibility every frame.
        /// </summary>
        private void LateUpdate()
        {
            foreach (TemporaryOverlayInstance overlay in temporaryOverlays.ToArray()) overlay.Tick(this, Time.deltaTime);
        }
    }

    public class TemporaryOverlayInstance
    {
        public float duration = 1f, stopwatch;
        public bool animateShaderAlpha, destroyComponentOnEnd;
        public AnimationCurve alphaCurve;
        public Material originalMaterial, materialInstance;
        public readonly GameObject gameObject;
        internal TemporaryOverlayInstance(GameObject gameObject) { this.gameObject = gameObject; }

        public void AddToCharacterModel(CharacterModel characterModel)
        {
            materialInstance = new Material(originalMaterial);
            characterModel.temporaryOverlays.Add(this);
        }

        /// <summary>Fades the overlay's alpha along its curve; at the end it leaves the model.</summary>
        internal void Tick(CharacterModel model, float deltaTime)
        {
            stopwatch += deltaTime;
            if (animateShaderAlpha && alphaCurve != null) materialInstance.SetFloat("_ExternalAlpha", alphaCurve.Evaluate(stopwatch / duration));
            if (stopwatch < duration || !destroyComponentOnEnd) return;
            model.temporaryOverlays.Remove(this);
            UnityEngine.Object.Destroy(materialInstance);
        }
    }

    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject) => new TemporaryOverlayInstance(gameObject);
    }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;

        /// <summary>
        /// Applies the skin to a model made from rootObject: each activation and renderer is found by
        /// its path under rootObject, at the same path under modelObject.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            Transform Match(Transform source)
            {
                var path = new List<string>();
                for (Transform t = source; t && t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
                return path.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", path));
            }
            // Only object activations and renderer materials are applied here; the game's skins
            // also replace meshes and apply any base skins, which this stub does not handle.
            foreach (var activation in skinDefParams.gameObjectActivations)
                if (activation.gameObject && Match(activation.gameObject.transform) is Transform target && target)
                    target.gameObject.SetActive(activation.shouldActivate);
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (CharacterModel.RendererInfo info in skinDefParams.rendererInfos)
            {
                Renderer renderer = info.renderer ? Match(info.renderer.transform)?.GetComponent<Renderer>() : null;
                if (!renderer) continue;
                renderer.sharedMaterial = info.defaultMaterial;
                renderer.shadowCastingMode = info.defaultShadowCastingMode;
                CharacterModel.RendererInfo copy = info;
                copy.renderer = renderer;
                infos.Add(copy);
            }
            if (model) model.baseRendererInfos = infos.ToArray();
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex { get; private set; } = -1;
        public event Action<int> onSkinApplied;

        /// <summary>A model on a body wears the body's skin from the start.</summary>
        private void Start()
        {
            CharacterModel model = GetComponent<CharacterModel>();
            if (model && model.body) ApplySkin((int)model.body.skinIndex);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
            onSkinApplied?.Invoke(skinIndex);
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        /// <summary>Puts up a copy of the effect at the data's place; transmit would also send it to clients.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // transmit is never read here, so a call with it set behaves just like one without.
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            effect.transform.localScale = Vector3.one * effectData.scale;
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        private float age;
        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }
}
