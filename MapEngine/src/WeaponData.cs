using UnityEngine;

public class WeaponData : ScriptableObject
{
	#region Script data fields

	public float range;

	public int maxAmmo;
	
	[Tooltip("Quanti proiettili ricarico ad ogni click?")]
	public int bulletReloadedPerClick;

	[Tooltip("numero di spari max al secondo")]
	public float fireRate;

	public bool allowAutomatic;

	// This weapon does a brust of fire rather than one bullet
	public int burstCount;

	// Fire Points used when shooting this weapon
	public FirePointInfo[] firePoints;

	// Sound to play when shooting
	public string sound_shoot;

	// Sound to play when reloading
	public string sound_reload;

	// Sound to play when trying to fire but no bullets are left
	public string sound_noAmmo;


	[Tooltip("% rispetto all'animazione del momento di uscita del bossolo")]
	[Range(0,1)]
	// Delay when spawning effect for bullet shell
	public float shellDelay;

	// Sprite effect to spawn when dropping a bullet shell
	public SpriteFX.FXType shellFX;

	// Sprite effect to spawn when dropping a bomb or similar object
	public SpriteFX.FXType dropFX;	

	// Effects performed after each shot on camera or renderer
	public enum OnShootEffect
	{
		None,
		CameraShake,
	}
	public OnShootEffect onShootFX;

	// Bullet hit behaviour when shooting this weapon
	public BulletManager.BulletType bulletType;
	/// <summary>
	/// When set, hits from this weapon pass ignoreInvulnerabilityWindow to CharacterHealth.Hit,
	/// landing even inside the window.
	/// </summary>
	public bool ignoreInvulnerabilityWindow;

	// Hide standard crosshair and ammo counter provided by CharacterInput script

	public bool hideStandardCrosshair;
	public bool hideStandardAmmoCounter;

	// Delay after pressing the button and actually firing after the animation
	public float animationDelay;

	// Multiplier applied to the shooting spread (e.g. 2.0f --> allow for a twice as wide
	// spreading of shots)
	public float spreadMultiplier = 1.0f;

	#endregion
}
