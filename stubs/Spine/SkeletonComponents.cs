// Stand-in for Spine (spine-unity runtime): the skeleton data asset and the skeleton components of
// world objects and of UI.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Spine.Unity
{
    // The asset a skeleton is built from; it gives the same SkeletonData every time.
    public class SkeletonDataAsset : ScriptableObject
    {
        private SkeletonData skeletonData;

        public SkeletonData GetSkeletonData(bool quiet)
        {
            return skeletonData ?? (skeletonData = new SkeletonData());
        }
    }

    // The world skeleton of a character. Awake builds `skeleton` from `skeletonDataAsset` when one is
    // set; an owner that sets the asset after adding the component assigns `skeleton` itself.
    public class SkeletonAnimation : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        public Skeleton skeleton;
        public float timeScale = 1f;
        public bool UseDeltaTime = true;
        private Spine.AnimationState state;

        public Dictionary<Material, Material> CustomMaterialOverride { get; private set; } = new Dictionary<Material, Material>();

        public Spine.AnimationState AnimationState => state ?? (state = new Spine.AnimationState());

        // As spine-unity initialises each component's own skeleton and state on Awake, a copy made by
        // Instantiate gets a fresh skeleton (its own tint) and a fresh state and overrides.
        private void Awake()
        {
            if (skeletonDataAsset != null)
            {
                skeleton = new Skeleton(skeletonDataAsset.GetSkeletonData(true));
            }
            else if (skeleton != null)
            {
                skeleton = new Skeleton(skeleton.Data);
            }
            state = null;
            CustomMaterialOverride = new Dictionary<Material, Material>();
        }
    }

    // A skeleton drawn in UI; its `color` is the Graphic's.
    public class SkeletonGraphic : MaskableGraphic
    {
        public Skeleton Skeleton { get; set; }

        // A copy made by Instantiate gets its own skeleton of the same data.
        private void Awake()
        {
            if (Skeleton != null)
            {
                Skeleton = new Skeleton(Skeleton.Data);
            }
        }
    }
}
