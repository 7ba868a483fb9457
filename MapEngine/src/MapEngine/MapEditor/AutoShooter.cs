namespace MapEngine.MapEditor {
	using UnityEngine;

	/// <summary>
	/// Map editor test tool: fires at its target at a fixed rate, so the hits on a map object can
	/// be watched (Editor_MapObjectB moves it and its target around the object).
	/// </summary>
	public class AutoShooter : MonoBehaviour {

		public Transform target;
		public float fireInterval = 0.5f;
		public float range = 10f;
		public BulletManager.BulletType bulletType = BulletManager.BulletType.Pistol;

		private float timer;

		private void Update() {
			timer += Time.deltaTime;
			if (timer >= fireInterval && target != null && SingletonMonoBehaviour<BulletManager>.instance != null) {
				timer = 0f;
				SingletonMonoBehaviour<BulletManager>.instance.Fire(gameObject, transform.position, target.position, range, bulletType);
			}
		}

	}
}
