/*
 * Moves a UI element's RectTransform anchored position from wherever it sits when the action
 * begins toward a target point, along one axis or both. Create sets the target, axis mode,
 * duration and easing; begin records the start point; update then writes the blended position each
 * time it is called.
 */
using Gdx.Actions;
using UnityEngine;

namespace GdxUnity
{
    [RequireComponent(typeof(RectTransform))]
    public class AnchorMoveAction : MoveToAction
    {
        private RectTransform rectTransform;
        private MoveActionMode mode;

        /// <summary>
        /// Takes the start from the anchored position rather than any other coordinate space, so
        /// the tween starts from the element's current spot.
        /// </summary>
        protected override void begin()
        {
            if (rectTransform == null)
            {
                rectTransform = actor.GetComponent<RectTransform>();
            }
            var currPos = rectTransform.anchoredPosition;

            startX = currPos.x;
            startY = currPos.y;
        }

        protected override void update(float percent)
        {
            if (rectTransform == null)
            {
                rectTransform = actor.GetComponent<RectTransform>();
            }
            var newX = startX;
            var newY = startY;
            // X moves only x and Y moves only y, while the other axis stays at its start value;
            // any other mode moves both. For example, start 0, end 100 and percent 0.25 give 25.
            if (mode == MoveActionMode.X)
            {
                newX += (endX - startX) * percent;
            }
            else if (mode == MoveActionMode.Y)
            {
                newY += (endY - startY) * percent;
            }
            else
            {
                newX += (endX - startX) * percent;
                newY += (endY - startY) * percent;
            }

            // The whole vector is replaced, so the axis not being moved is written back as its
            // start value.
            rectTransform.anchoredPosition = new Vector2(newX, newY);
        }

        public static AnchorMoveAction Create(Vector2 pos, MoveActionMode mode, float duration, Gdx.Interpolation interpolation)
        {
            AnchorMoveAction action = Gdx.Actions.Actions.action<AnchorMoveAction>();
            action.mode = mode;
            action.setPosition(pos.x, pos.y);
            action.setInterpolation(interpolation);
            action.setDuration(duration);
            return action;
        }
    }
}
