using UnityEngine;
using Spine.Unity;

namespace MotionComic
{
	/// <summary>
	/// Renders one comic frame: a skeleton animation with the comic's material. The controller
	/// instantiates it from a prefab holding a SkeletonAnimation and its MeshRenderer, then calls
	/// Initialize.
	/// </summary>
	public class MotionComicFrameAnimator : MonoBehaviour
	{
		public SkeletonAnimation animator { get; private set; }

		public MeshRenderer renderer { get; private set; }

		/// <summary>
		/// Screen areas of the choices of a choice frame, in the order of the choices.
		/// </summary>
		public Rect[] choiceHotboxes;

		/// <summary>
		/// Sets the skeleton and the starting animation, which every later Initialize of the
		/// animator restarts. The frame draws with the shared skin material, so a colour change on
		/// it reaches every frame that has not been given its own copy.
		/// </summary>
		public void Initialize(SkeletonDataAsset skeletonData, Material skin, string animationName)
		{
			animator = GetComponent<SkeletonAnimation>();
			renderer = GetComponent<MeshRenderer>();

			animator.skeletonDataAsset = skeletonData;
			animator.AnimationName = animationName;
			animator.Initialize(true);

			renderer.sharedMaterial = skin;
		}
	}
}
