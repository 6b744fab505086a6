using Gdx.Actions;
using UnityEngine;
using UnityEngine.UI;

namespace GdxUnity
{
    /// <summary>
    /// Moves the normalized position of the ScrollRect on the actor's object, from where it is
    /// when the action begins.
    /// </summary>
    public class ScrollRectMoveToAction : MoveToAction
    {
        private ScrollRect scrollRect;

        protected override void begin()
        {
            scrollRect = actor.GetComponent<ScrollRect>();
            startX = scrollRect.normalizedPosition.x;
            startY = scrollRect.normalizedPosition.y;
        }

        protected override void update(float percent)
        {
            scrollRect.normalizedPosition = new Vector2(startX + (endX - startX) * percent, startY + (endY - startY) * percent);
        }
    }
}
