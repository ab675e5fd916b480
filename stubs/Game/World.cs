// Stand-in for the game's world types that the plug-in calls: enemies, projectiles, fire, explosions, glass,
// breakables and portals. Each call the plug-in makes prints one plain line of what it received.
using System;
using System.Linq;
using UnityEngine;

public class EnemyIdentifier : MonoBehaviour
{
    public float health = 10f;
    public bool dead;

    // Lowers health by the multiplier; at zero or below the enemy is dead.
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier = 0f, GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false, bool fromExplosion = false)
    {
        health -= multiplier;
        if (health <= 0f) dead = true;
        Console.WriteLine($"[Game] {name} took {multiplier:0.##} damage, health {health:0.##} left{(dead ? ", dead" : "")}");
    }
}

public class Projectile : MonoBehaviour
{
    public bool friendly, undeflectable, playerBullet;
    public float speed = 10f;
    public float damage = 10f;

    void Update() => transform.position = transform.position + transform.forward * speed * Time.deltaTime;
}

public class Flammable : MonoBehaviour
{
    public void Burn(float heat, bool noInstaDamage = false) => Console.WriteLine($"[Game] {name} burns, heat {heat}");
}

public class Explosion : MonoBehaviour
{
    public float maxSize = 5f;
    public float speed = 1f;
    public int damage = 10;
    public float enemyDamageMultiplier = 1f;
    public int playerDamageOverride = -1;

    // Damages each living enemy within maxSize once.
    void Start()
    {
        Console.WriteLine($"[Game] Explosion at {transform.position}, size {maxSize:0.##}");
        foreach (EnemyIdentifier eid in Physics.OverlapSphere(transform.position, maxSize).Select(c => c.GetComponentInParent<EnemyIdentifier>())
                     .Where(e => e != null && !e.dead).Distinct().ToList())
            eid.DeliverDamage(eid.gameObject, Vector3.zero, transform.position, damage * enemyDamageMultiplier, false, 0f, null, false, true);
    }
}

public class Glass : MonoBehaviour
{
    public void Shatter()
    {
        Console.WriteLine($"[Game] {name} shatters");
        Destroy(gameObject);
    }
}

public class Breakable : MonoBehaviour
{
    public void Break()
    {
        Console.WriteLine($"[Game] {name} breaks");
        Destroy(gameObject);
    }
}

namespace ULTRAKILL.Portal
{
    public class Portal : MonoBehaviour
    {
        public Portal exit;
    }
}
