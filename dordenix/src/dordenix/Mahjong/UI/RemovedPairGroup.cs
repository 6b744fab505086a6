/*
 * Animates each matched pair of tiles into a box. Add wraps the two tiles in a new group at the
 * end point, moves and scales it toward a point near the box over 0.7 s, and then reparents it
 * into the box. Each Add also slides the box out, waits, and slides it back, cancelling any
 * earlier box motion. clearChildren destroys every pair, both those already in the box and those
 * still moving, but keeps the box itself.
 */
using BizzyBeeGames.Audio;
using Gdx;
using Gdx.Actions;
using GdxUnity;
using dordenix.Mahjong.Data;
using UnityEngine;

namespace dordenix.Mahjong.UI
{
    public class RemovedPairGroup : Group
    {
        [SerializeField]
        private Group back;
        private Vector2 backPos;

        protected void Start()
        {
            // Taken once in Start, so pairs fly to where the box was at that moment, not to where
            // it has since slid.
            backPos = back.transform.localPosition + new Vector3(170.5f, -30.5f);
        }

        public override void clearChildren()
        {
            foreach (Transform item in back.transform)
                Destroy(item.gameObject);

            foreach (Transform item in this.transform)
                if(item != back.transform)
                    Destroy(item.gameObject);
        }

        public void Add(Actor m1, Actor m2, Vector2 end)
        {
            GameObject group = new GameObject("RemovedPair", typeof(Group));
            Group removedPair = group.GetComponent<Group>();
            removedPair.setParent(this);
            removedPair.setPosition(end.x, end.y);
            removedPair.addActor(m1);
            removedPair.addActor(m2);
            // Group scale that brings the first tile's own scale x to 0.6. For example, tiles at
            // 1.2 give 0.5.
            var scale = 0.6f / m1.transform.localScale.x;
            removedPair.addAction(Actions.sequence(
                Actions.parallel(
                    Actions.moveTo(backPos.x, backPos.y, 0.7f, Interpolation.pow2Out),
                    Actions.scaleTo(scale, scale, 0.7f, Interpolation.pow2Out)),
                Actions.run(() => { 
                    // Inside the box, every pair sits at the same fixed local position.
                    removedPair.setParent(back); 
                    removedPair.setPosition(40.5f, -30.5f);
                })
            ));
            BoxShow();
        }

        private void BoxBack()
        {
            back.addAction(AnchorMoveAction.Create(new Vector2(-100, 0f), MoveActionMode.X, 0.3f, Interpolation.circle));
        }

        private void BoxShow()
        {
            // Clearing the actions drops any pending slide-back, so quick matches keep the box out
            // until 0.7 s after the last one.
            back.clearActions();
            back.addAction(Actions.sequence(
                    AnchorMoveAction.Create(new Vector2(30, 0f), MoveActionMode.X, 0.3f, Interpolation.circle),
                    Actions.delay(0.4f),
                    Actions.run(BoxBack)
                ));
        }

    }
}
