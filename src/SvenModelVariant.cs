/*
 * Switches the character model between the normal and arcana child objects whenever a skin is
 * applied. It rebinds the main renderer and animator and moves the muzzle onto the active model's
 * sword bone. Awake subscribes to the skin controller, Start applies the skin already chosen, and
 * OnDestroy unsubscribes.
 */
using RoR2;
using UnityEngine;

namespace SvenMod;

public sealed class SvenModelVariant : MonoBehaviour
{
    public GameObject normal, arcana;
    public Transform muzzle;
    private ModelSkinController controller;

    private void Awake()
    {
        controller = GetComponent<ModelSkinController>();
        if (controller) controller.onSkinApplied += Apply;
    }

    private void Start()
    {
        if (controller && controller.currentSkinIndex >= 0)
            Apply(controller.currentSkinIndex);
    }

    private void OnDestroy()
    {
        if (controller) controller.onSkinApplied -= Apply;
    }

    public void Apply(int index)
    {
        // Arcana shows only for the Collector skin and only when an arcana object is assigned; in
        // every other case the normal object stays active.
        bool arc = index == (byte)SvenSkin.Collector && arcana;
        normal.SetActive(!arc);
        if (arcana) arcana.SetActive(arc);
        GameObject active = arc ? arcana : normal;
        Animator animator = active.GetComponent<Animator>();
        CharacterModel model = GetComponent<CharacterModel>();
        if (model)
        {
            model.mainSkinnedMeshRenderer = active.GetComponentInChildren<SkinnedMeshRenderer>();
            var body = model.body;
            if (body && body.modelLocator)
            {
                // The animator is set on the model locator, both as its start animator and as its
                // current one, and on the character direction, so all of them drive the visible
                // model.
                body.modelLocator.forcedAnimatorAtStart = animator;
                body.modelLocator.SetAnimator(animator);
                if (body.characterDirection) body.characterDirection.modelAnimator = animator;
            }
        }
        if (muzzle)
            foreach (Transform transform in active.GetComponentsInChildren<Transform>(true))
                if (transform.name == "sword_1")
                {
                    // The muzzle is reparented without keeping its world position and then zeroed,
                    // so it sits exactly on the first sword_1 transform found, inactive ones
                    // included.
                    muzzle.SetParent(transform, false);
                    muzzle.localPosition = Vector3.zero;
                    break;
                }
    }
}
