/*
 * Each frame, in edit and play mode, finds the scene's MapObject, copies its foot and solid area
 * sizes once into inspector fields, snaps its height to a whole pixel and destroys it when several
 * MapObjects exist. In play mode it also orbits the autoshooter and its target around the solid
 * area's center.
 */
namespace MapEngine.MapEditor {
	using UnityEngine;

	[ExecuteInEditMode]
	public class Editor_MapObjectB : MonoBehaviour {

		private const float AUTOSHOOTER_ROTATION_SPEED = 0.3f;
		private const float AUTOSHOOTER_DISTANCE = 4.5f;

		public const float DEFAULT_FIRE_HEIGHT = 0.62f;
		public const float FLOOR_POS = 0;

		public MapObject mapObject;
		public CharacterInput characterPrefab; // For debugging purposes (create a character in the editor to test stuff)
		public AutoShooter autoShooter;

		private float autoShooterRotationProgress;

		// Variables for exposing internal stuff to the editor
		public float footOffset;
		public Vector2 footBaseSize;

		public float solidAreaOffset;
		public Vector2 solidAreaSize;
		public bool solidAreaIsWall;

		private bool objectLoaded = false;

		private void Update() {

			// Search for the mapobject (if not found)
			if (mapObject == null) {
				mapObject = FindObjectOfType<MapObject>();
				objectLoaded = false;
			} else {

				if (!objectLoaded) {
					if (mapObject.footArea != null) {
						// FootOffset is object y minus foot center y, so the negation gives the
						// foot center's height relative to the object.
						footOffset = -mapObject.FootOffset;
						footBaseSize = mapObject.footArea.bounds.size;
					}

					if (mapObject.solidArea != null) {
						solidAreaOffset = mapObject.solidArea.bounds.center.y - mapObject.FootOffset;
						solidAreaSize = mapObject.solidArea.bounds.size;
						solidAreaIsWall = mapObject.solidArea.tag == Globals.TagDictionary.WALL;
					}					

					objectLoaded = true;
				}

				// Make sure map object is correctly aligned (disables mapObjectBehaviour's alignment for obvious reasons)
				if (mapObject.footArea != null) {
					int ppu = GraphicsHelper.CalculatePixelsPerUnit(mapObject.GetComponent<SpriteRenderer>());
					// Truncating to whole pixels snaps y: with 100 pixels per unit and a foot
					// offset of 0.627, offsetY is 62 and destY 0.62.
					int offsetY = (int)(mapObject.FootOffset * ppu);
					float destY = (float)offsetY / ppu;
					mapObject.transform.position = new Vector3(0, destY, 0);
				}

				// Destroy multiple objects if found (shouldn't normally happen)
				if(FindObjectsOfType<MapObject>().Length > 1) {
					DestroyImmediate(mapObject.gameObject, true);
				}

			}

			// Move autoshooters (if any)
			if (Application.isPlaying && autoShooter != null && mapObject != null && mapObject.solidArea != null) {
				// Progress grows 0.3 radians per second; the shooter stays 4.5 units from the
				// center and the target half a turn opposite, so at progress 0 they sit at (0,
				// 4.5) and (0, -4.5) from it.
				autoShooterRotationProgress += Time.deltaTime * AUTOSHOOTER_ROTATION_SPEED;
				autoShooter.transform.position = mapObject.solidArea.bounds.center + new Vector3(Mathf.Sin(autoShooterRotationProgress) * AUTOSHOOTER_DISTANCE, Mathf.Cos(autoShooterRotationProgress) * AUTOSHOOTER_DISTANCE, 0);
				autoShooter.target.position = mapObject.solidArea.bounds.center + new Vector3(Mathf.Sin(autoShooterRotationProgress + Mathf.PI) * AUTOSHOOTER_DISTANCE, Mathf.Cos(autoShooterRotationProgress + Mathf.PI) * AUTOSHOOTER_DISTANCE, 0);
			}
		}

		private void OnGUI() {

			GUILayout.BeginVertical();

			if(mapObject != null) {
				if (mapObject.footArea == null) {
					GUILayout.Label("Object has no foot area!");
				}
			}

			GUILayout.EndVertical();
		}

	}
}
