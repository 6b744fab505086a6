/*
 * Tutorial overlay that steps through GUIDE_STRINGS. start decides whether the guide runs this
 * time and clears GameData's isRestore flag when it does. Each show call fades the label to the
 * next string, advances guide_step and asks GameManager for a hint. The first call after the last
 * string fades the label out and deactivates the group. Callers drive the sequence only by calling
 * show.
 */
namespace dordenix.Mahjong.UI
{
    using BizzyBeeGames;
    using Gdx.Actions;
    using GdxUnity;
    using Mahjong.Data;
    using UniRx;
    using UnityEngine;

    /// <summary>
    /// guide 指导模块
    /// </summary>
    public class GuideGroup : Gdx.Group
    {
        /// <summary>
        /// Shown in order, one per show call, indexed by guide_step.
        /// </summary>
        public static readonly string[] GUIDE_STRINGS =
        {
            "点击相同花色的麻将消除它们",
            "消除两侧麻将后可以点亮中间的麻将"
        };
        public int guide_step { get; private set; }
        public bool isGuide { get; private set; }
        public LabelActor guideLabel;

        protected override void Awake()
        {
            // Awake resets the step and blanks the label; isGuide stays false until start is
            // called.
            guide_step = 0;
            guideLabel.setText("");
        }
        public void start(bool firstIn)
        {
            isGuide = firstIn;
            if (isGuide)
            {
                GameData.Instance.isRestore.Value = false;
            }
            gameObject.SetActive(isGuide);
        }
        public void show()
        {
            if (isGuide)
            {
                if (guide_step < GUIDE_STRINGS.Length)
                {
                    string guideString = GUIDE_STRINGS[guide_step];
                    // The text is swapped between the fade-out and the fade-in, so the old text
                    // disappears before the new text appears.
                    guideLabel.addAction(
                        Actions.sequence(
                            Actions.fadeOut(0.5f),
                            Actions.run(delegate
                            {
                                guideLabel.setText(guideString);
                            }),
                            Actions.fadeIn(0.5f)
                        )
                    );
                    // Advanced at once rather than after the animation, so a second quick call
                    // queues the next string.
                    guide_step++;
                    // GuideGroup passes true here; the player's hint button passes false.
                    GameManager.Instance.Hint(true);
                }
                else
                {
                    // isGuide stays true, so every later call plays this fade-out again.
                    guideLabel.addAction(
                        Actions.sequence(
                            Actions.fadeOut(0.5f),
                            Actions.run(delegate
                            {
                                gameObject.SetActive(false);
                            })
                        )
                    );
                }
            }
        }

    }
}
