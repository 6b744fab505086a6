/*
 * Popup that offers to double a red-envelope reward in exchange for watching a rewarded video.
 * Showing it fills both amounts, logs the page view, shows native ads and hides the close button
 * for about three seconds. Hiding it removes the native ads and resumes the game.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace brabevo
{
    public class RedEnvelopeDouble : BasePopup
    {
        [Header("RedEnvelopeDouble")]

        public ConutDown countDown;

        public TextMeshProUGUI amount;
        public TextMeshProUGUI doubleAmount;

        public Button btnClose;

        public override void OnShowing(object inData)
        {
            this.amount.text = "直接领取 : " + RedEnvelopeBehaviour.Instance?.GetAmountText() + "元";
            this.doubleAmount.text = RedEnvelopeBehaviour.Instance?.GetDoubleAmountText() + "元";
            RedEnvelopeBehaviour.AnalyticsEvent(BrabevoEvent.onDoublePageShown);
            RedEnvelopeBehaviour.ShowNativeAds(true);
            StartCoroutine(CountDownAction());
        }

        /// <summary>
        /// The click is logged first. The doubling is requested in in-game mode only if the video
        /// reports success. Only if the doubling also succeeds is this popup hidden and replaced by
        /// RedEnvelopeNormal. The two failure tips differ by a trailing v, which separates a failed
        /// video from a failed doubling.
        /// </summary>
        public void DoubleGet()
        {
            RedEnvelopeBehaviour.AnalyticsEvent(BrabevoEvent.onDoublePageClicked);
            RedEnvelopeBehaviour.ShowVideoAds("double", (ret) =>
            {
                if (ret)
                {
                    RedEnvelopeBehaviour.Instance?.DoubleRedEnvelope(RedEnvelopeBehaviour.MODE_IN_GAME, (rret) =>
                    {
                        if (rret)
                        {
                            Hide(false);
                            RedEnvelopeBehaviour.ShowPopup("RedEnvelopeNormal");
                        }
                        else
                        {
                            RedEnvelopeBehaviour.Tips("双倍领取失败");
                        }
                    });
                }
                else
                {
                    RedEnvelopeBehaviour.Tips("双倍领取失败v");
                }
            });
        }

        public override void OnHiding()
        {
            RedEnvelopeBehaviour.ShowNativeAds(false);
            RedEnvelopeBehaviour.ResumeGame();
        }

        /// <summary>
        /// Keeps the close button inactive through three one-second waits, so the player cannot
        /// leave during roughly the first three seconds; the countdown root is hidden at both the
        /// start and the end.
        /// </summary>
        private IEnumerator CountDownAction()
        {
            countDown.Hide();
            btnClose.gameObject.SetActive(false);
            for (int i = 0; i < 3; ++i) // count down from 3 seconds
            {
                yield return new WaitForSeconds(1);
            }

            countDown.Hide();
            btnClose.gameObject.SetActive(true);
        }

        /// <summary>
        /// Serializable, so its root and label can be set in the Inspector as a single field of the
        /// popup.
        /// </summary>
        [System.Serializable]
        public class ConutDown
        {
            public GameObject root;
            public TMPro.TextMeshProUGUI textCountDonw;

            public void Hide()
            {
                this.root.SetActive(false);
            }
        }
    }
}
