/*
 * Moves a knife and resolves its hits. While isSuspended is set, the knife is pinned in front of
 * the camera and ignores contacts. Once it is cleared, the knife flies straight ahead until
 * lifeTime runs out or a contact destroys it, damaging living enemies and scoring kills.
 */
using UnityEngine;

namespace TouhouWeaponsMod
{
    public class SakuyaKnifeProjectile : MonoBehaviour
    {
        public float speed = 85f;
        public float damage = 1.4f;
        public float lifeTime = 4.0f;
        public bool isSuspended = false;
        public bool isKillingDoll = false;
        public Vector3 holdOffset = Vector3.zero;

        private float aliveTimer = 0f;

        private void Update()
        {
            if (isSuspended)
            {
                if (MonoSingleton<CameraController>.Instance != null)
                {
                    Transform cam = MonoSingleton<CameraController>.Instance.transform;
                    // Held 1.6 units ahead of the camera, with holdOffset applied in camera space
                    // and its z ignored: an offset of (0.3, -0.2) sits 0.3 right of and 0.2 below
                    // the view centre.
                    transform.position = cam.position + (cam.forward * 1.6f) + (cam.rotation * new Vector3(holdOffset.x, holdOffset.y, 0f));
                    transform.rotation = cam.rotation;
                }
                return;
            }

            // Hovering time does not count toward lifeTime; at speed 85 for 4 seconds a knife
            // covers about 340 units.
            aliveTimer += Time.deltaTime;
            if (aliveTimer >= lifeTime)
            {
                Destroy(gameObject);
                return;
            }

            // Advance forward physically through the world
            transform.position += transform.forward * speed * Time.deltaTime;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (isSuspended) return;

            // Ignores layer 2 and other knives so a volley does not destroy itself.
            if (other.gameObject.layer == 2 || other.GetComponent<SakuyaKnifeProjectile>() != null) return;

            var enemy = other.GetComponentInParent<EnemyIdentifier>();
            if (enemy != null && !enemy.dead)
            {
                bool wasAlive = !enemy.dead;
                enemy.DeliverDamage(enemy.gameObject, transform.forward * 8f, transform.position, damage, false, 0f, gameObject, false, false);

                // Only the killing hit scores: 140 points for the killing-doll variant, 85
                // otherwise.
                if (wasAlive && enemy.dead)
                {
                    if (MonoSingleton<StyleHUD>.Instance != null)
                    {
                        string label = isKillingDoll ? "<color=#55FF88>KILLING DOLL</color><color=#FFFFFF>" : "<color=#AAFFCC>SILVER KNIFE</color><color=#FFFFFF>";
                        MonoSingleton<StyleHUD>.Instance.AddPoints(isKillingDoll ? 140 : 85, label, gameObject, enemy);
                    }
                }
                Destroy(gameObject);
            }
            else if (!other.isTrigger)
            {
                // Reached for non-enemy colliders and for dead enemies; solid ones stop the knife
                // while triggers let it pass.
                Destroy(gameObject);
            }
        }
    }
}
