// Stand-in for the game's projectiles (RoR2.Projectile): firing makes a copy of the prefab with its
// owner, damage, crit and speed; it flies straight, ends after its lifetime, and its ghost follows
// it and hears when it goes. A headless server (batch mode) puts up no ghost.
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, speedOverride;
        public bool crit;
    }

    public class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();

        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            // The projectile is fired at once wherever this runs, unlike the game, where a call on
            // a client without an active server sends a fire request to the server instead.
            GameObject projectile = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            projectile.GetComponent<ProjectileController>().owner = fireProjectileInfo.owner;
            if (projectile.GetComponent<ProjectileDamage>() is ProjectileDamage damage && damage)
            {
                damage.damage = fireProjectileInfo.damage;
                damage.crit = fireProjectileInfo.crit;
            }
            if (fireProjectileInfo.speedOverride > 0f && projectile.GetComponent<ProjectileSimple>() is ProjectileSimple simple && simple)
                simple.desiredForwardSpeed = fireProjectileInfo.speedOverride;
            NetworkServer.Spawn(projectile);
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner, ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public Transform ghostTransformAnchor;
        public float procCoefficient = 1f;
        public string startSound;
        public ProjectileGhostController ghost { get; private set; }

        private void Start()
        {
            if (!ghostPrefab || Application.isBatchMode) return;
            ghost = Instantiate(ghostPrefab, transform.position, transform.rotation).GetComponent<ProjectileGhostController>();
            if (ghost) ghost.authorityTransform = ghostTransformAnchor ? ghostTransformAnchor : transform;
        }

        private void OnDestroy()
        {
            if (ghost) ghost.ParentProjectileDestroyed();
        }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        public UnityEvent ParentProjectileDestroyedEvent = new UnityEvent();

        private void LateUpdate()
        {
            if (!authorityTransform) return;
            transform.position = authorityTransform.position;
            transform.rotation = authorityTransform.rotation;
        }

        internal void ParentProjectileDestroyed()
        {
            ParentProjectileDestroyedEvent?.Invoke();
            Destroy(gameObject);
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
    }

    /// <summary>Flies along its forward at desiredForwardSpeed and ends after lifetime seconds.</summary>
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 10f, lifetime = 5f;
        /// <summary>
        /// These two flags are never read in this stub; in the game they change speed over the
        /// lifetime and make the path sway.
        /// </summary>
        public bool enableVelocityOverLifetime, oscillate;
        private float stopwatch;

        private void FixedUpdate()
        {
            Rigidbody body = GetComponent<Rigidbody>();
            if (body) body.velocity = transform.forward * desiredForwardSpeed;
            else transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch >= lifetime) Destroy(gameObject);
        }
    }

    /// <summary>The harpoon's own hit, steering and targeting; the plug-in removes all three from its copy.</summary>
    public class ProjectileSingleTargetImpact : MonoBehaviour { }
    public class ProjectileSteerTowardTarget : MonoBehaviour { }
    public class ProjectileDirectionalTargetFinder : MonoBehaviour { }
}
