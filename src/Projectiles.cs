/*
 * Builds the hammer projectile prefab once and runs its flight on the server. Init clones a source
 * projectile and strips its colliders and its impact and targeting components. It then sets
 * straight, gravity-free motion from SvenBalance, swaps in a fresh ghost carrying
 * SvenHammerVisual, attaches SvenHammerProjectile and registers the prefab. With no colliders
 * left, SvenHammerProjectile finds hits itself each physics step by sweeping the path moved since
 * the previous step. It explodes once, at the first valid hit or where the range runs out.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using GhostController = RoR2.Projectile.ProjectileGhostController;

namespace SvenMod;

internal static class SvenProjectiles
{
    internal static GameObject hammer;

    internal static void Init(GameObject source)
    {
        hammer = PrefabAPI.InstantiateClone(source, "SvenStormHammer");
        // Colliders are removed at once so the clone never collides on its own; every hit comes
        // from the sweep in SvenHammerProjectile.
        foreach (Collider collider in hammer.GetComponentsInChildren<Collider>())
            Object.DestroyImmediate(collider);
        Remove<ProjectileSingleTargetImpact>();
        Remove<ProjectileSteerTowardTarget>();
        Remove<ProjectileDirectionalTargetFinder>();

        Rigidbody body = hammer.GetComponent<Rigidbody>();
        body.useGravity = false;
        var motion = hammer.GetComponent<ProjectileSimple>();
        motion.desiredForwardSpeed = SvenBalance.HammerSpeed;
        motion.lifetime = SvenBalance.HammerLifetime;
        motion.enableVelocityOverLifetime = false;
        motion.oscillate = false;

        var controller = hammer.GetComponent<ProjectileController>();
        controller.procCoefficient = 1;
        // The source's ghost, ghost address, anchor and start sound are all cleared before the new
        // ghost is assigned below, so none of the source's visuals or sound carry over.
        controller.ghostPrefab = null;
        controller.ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>(string.Empty);
        controller.ghostTransformAnchor = null;
        controller.startSound = string.Empty;

        var ghostTemplate = new GameObject("SvenHammerGhostTemplate");
        // An empty scene object is cloned into the ghost prefab and then destroyed, leaving only
        // the clone as the ghost.
        GameObject ghost = PrefabAPI.InstantiateClone(ghostTemplate, "SvenHammerGhost", false);
        Object.DestroyImmediate(ghostTemplate);
        var ghostController = ghost.AddComponent<GhostController>();
        ghostController.ParentProjectileDestroyedEvent = new UnityEvent();
        ghost.AddComponent<VFXAttributes>().DoNotPool = true;
        ghost.AddComponent<SvenHammerVisual>();
        controller.ghostPrefab = ghost;
        hammer.AddComponent<SvenHammerProjectile>();
        Modules.Content.AddProjectilePrefab(hammer);
    }

    /// <summary>
    /// Destroys the first component of type T on the hammer if there is one; a type that is absent
    /// is skipped without error.
    /// </summary>
    private static void Remove<T>() where T : Component
    {
        if (hammer.GetComponent<T>() is { } component)
            Object.DestroyImmediate(component);
    }
}

public sealed class SvenHammerProjectile : MonoBehaviour
{
    /// <summary>
    /// Position at the end of the last swept step; the next sweep starts here.
    /// </summary>
    private Vector3 previous;
    private float traveled;
    /// <summary>
    /// Set by Impact so a hammer waiting to be destroyed cannot explode a second time.
    /// </summary>
    private bool finished;
    private ProjectileController controller;
    private ProjectileDamage damage;

    private void Awake()
    {
        previous = transform.position;
        controller = GetComponent<ProjectileController>();
        damage = GetComponent<ProjectileDamage>();
    }

    private void FixedUpdate()
    {
        // Only the server sweeps, and it stops once the hammer has finished or its owner is gone.
        if (!NetworkServer.active || finished || !controller.owner)
            return;
        CharacterBody owner = controller.owner.GetComponent<CharacterBody>();
        if (!owner)
            return;
        Vector3 current = transform.position;
        Vector3 delta = current - previous;
        float distance = delta.magnitude;
        // A near-zero move has no direction to normalize, so the step is skipped and previous is
        // left in place; the next step then sweeps the whole gap.
        if (distance < 0.00001f)
            return;
        Vector3 direction = delta / distance;
        // Caps the sweep at the range left. If traveled is 2 short of HammerRange and the hammer
        // moved 5, only 2 units are swept.
        float advance = Mathf.Min(distance, SvenBalance.HammerRange - traveled);
        // A hit counts on world geometry or on a hurt box whose health component SvenCombat.Enemy
        // accepts for this owner.
        if (SvenHammerCollision.TryHit(previous, direction, advance, SvenBalance.HammerWorldRadius,
            LayerIndex.world.mask, LayerIndex.entityPrecise.mask,
            collider => collider.GetComponent<HurtBox>() is { } box && SvenCombat.Enemy(owner, box.healthComponent),
            out Vector3 hit))
        {
            Impact(owner, hit);
            return;
        }
        traveled += advance;
        if (traveled >= SvenBalance.HammerRange)
        {
            // At full range the explosion lands at the capped end point, not at the current
            // position, which may lie beyond it.
            Impact(owner, previous + direction * advance);
            return;
        }
        previous = current;
    }

    private void Impact(CharacterBody body, Vector3 point)
    {
        finished = true;
        SvenCombat.Explode(body, point, damage.damage, damage.crit);
        NetworkServer.Destroy(gameObject);
    }
}
