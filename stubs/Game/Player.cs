// Stand-in for the game's player-side types that the plug-in calls: singletons, the gun controller, the player,
// the camera, input, the style meter, time effects, subtitles, the fist controller and the game state.
// Each call the plug-in makes prints one plain line of what it received.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    static T instance;
    public static T Instance
    {
        get
        {
            if (instance == null) instance = UnityEngine.Object.FindObjectsOfType<T>(true).FirstOrDefault();
            return instance;
        }
    }
}

public class GunControl : MonoSingleton<GunControl>
{
    public List<List<GameObject>> slots = new List<List<GameObject>>();
    public GameObject currentWeapon;
    public bool noWeapons;

    // Shows slot 1's first weapon and hides the rest.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        foreach (GameObject weapon in slots.SelectMany(s => s)) weapon.SetActive(false);
        if (slots.Count > 0 && slots[0].Count > 0) SwitchTo(slots[0][0]);
        else NoWeapon();
    }

    // Keys 1-6 pick that slot's first weapon; the scroll wheel moves to the next or previous slot that has one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        for (int i = 0; i < 6; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i) && i < slots.Count && slots[i].Count > 0) SwitchTo(slots[i][0]);
        float scroll = Input.mouseScrollDelta.y;
        int current = slots.FindIndex(s => s.Contains(currentWeapon));
        if (scroll == 0f || current < 0) return;
        for (int step = 1; step <= slots.Count; step++)
        {
            int next = ((current + (scroll > 0 ? step : -step)) % slots.Count + slots.Count) % slots.Count;
            if (slots[next].Count > 0) { SwitchTo(slots[next][0]); return; }
        }
    }

    void SwitchTo(GameObject weapon)
    {
        if (currentWeapon != null) currentWeapon.SetActive(false);
        currentWeapon = weapon;
        weapon.SetActive(true);
        noWeapons = false;
    }

    // Hides the weapon in hand; the player then has none out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NoWeapon()
    {
        if (currentWeapon != null) currentWeapon.SetActive(false);
        noWeapons = true;
    }
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public bool dead;
    public int hp = 100;

    /// <summary>
    /// Only prints what it received; the game's Launch pushes the player, while here no position or
    /// velocity changes.
    /// </summary>
    public void Launch(Vector3 direction, float multiplier = 8f, bool ignoreMass = false) =>
        Console.WriteLine($"[Game] Launch {direction} x{multiplier}");

    public void GetHealth(int health, bool silent, bool fromExplosion = false, bool bloodsplatter = true)
    {
        hp = Math.Min(100, hp + health);
        Console.WriteLine($"[Game] Heal +{health}, hp {hp}");
    }
}

public class CameraController : MonoSingleton<CameraController>
{
    /// <summary>
    /// Only prints; no camera moves in this stub.
    /// </summary>
    public void CameraShake(float shakeAmount) => Console.WriteLine($"[Game] Camera shake {shakeAmount}");
}

public class InputActionState
{
    readonly Func<bool> held, performed;
    public InputActionState(Func<bool> held, Func<bool> performed) { this.held = held; this.performed = performed; }
    public bool IsPressed => held();
    public bool WasPerformedThisFrame => performed();
}

public class PlayerInput
{
    public InputActionState Fire1 { get; } = new InputActionState(() => Input.GetMouseButton(0), () => Input.GetMouseButtonDown(0));
    public InputActionState Fire2 { get; } = new InputActionState(() => Input.GetMouseButton(1), () => Input.GetMouseButtonDown(1));
    public InputActionState NextVariation { get; } = new InputActionState(() => false, () => Input.GetKeyDown(KeyCode.Mouse3));
}

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInput InputSource { get; } = new PlayerInput();
}

public class StyleHUD : MonoSingleton<StyleHUD>
{
    /// <summary>
    /// Only prints; this stub keeps no style meter, so points never add up.
    /// </summary>
    public void AddPoints(int points, string pointID, GameObject sourceWeapon = null, EnemyIdentifier eid = null, int count = -1, string prefix = "", string postfix = "") =>
        Console.WriteLine($"[Game] Style +{points} {pointID}");
}

public class TimeController : MonoSingleton<TimeController>
{
    /// <summary>
    /// Only prints; time speed is left unchanged, unlike the game's parry effect.
    /// </summary>
    public void ParryFlash() => Console.WriteLine("[Game] Parry flash");
}

public class SubtitleController : MonoSingleton<SubtitleController>
{
    public void DisplaySubtitle(string caption, AudioSource audioSource = null, bool ignoreSetting = false) =>
        Console.WriteLine($"[Game] Subtitle: {caption}");
}

public class FistControl : MonoSingleton<FistControl>
{
    public bool shopping;
}

public class GameStateManager : MonoSingleton<GameStateManager>
{
    public bool PlayerInputLocked;
}

public class WeaponHUD : MonoBehaviour { }
