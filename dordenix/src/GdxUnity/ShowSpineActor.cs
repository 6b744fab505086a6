using Gdx;
using Spine.Unity;
using UnityEngine;

namespace GdxUnity
{
    /// <summary>
    /// An actor that plays an animation of the SkeletonGraphic on its object.
    /// </summary>
    [RequireComponent(typeof(SkeletonGraphic))]
    public class ShowSpineActor : Actor
    {
        /// <summary>
        /// (x, y) is a point in space's local coordinates; it is carried over to this actor's
        /// parent.
        /// </summary>
        public void setPosition(float x, float y, RectTransform space)
        {
            Vector3 world = space.TransformPoint(x, y, 0);
            Vector3 local = transform.parent != null ? transform.parent.InverseTransformPoint(world) : world;
            setPosition(local.x, local.y);
        }

        public void show(string anim, bool loop)
        {
            gameObject.SetActive(true);
            var skeleton = GetComponent<SkeletonGraphic>();
            skeleton.enabled = true;
            skeleton.AnimationState.AddAnimation(0, anim, loop, 0);
        }
    }
}
