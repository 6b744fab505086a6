/*
 * Popup that offers the red envelope found by RedEnvelopeBehaviour.ClaimMultipleRedEnvelope.
 * OnShowing receives the envelope type, fills the remaining-count and sign-in texts, closes when
 * no envelope is held, and hides the close button for three seconds. OpenRedEnvelop plays a
 * rewarded video unless the claim reply is marked first, then asks the behaviour to open the
 * envelope; on success it hides and shows the normal or double result popup according to the
 * claim's multiple. popClose gives the envelope up, may show an interstitial and resumes the game,
 * and isClaiming blocks repeat taps while an open is under way.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace brabevo
{
    public class RedEnvelopeClaim : BasePopup
    {
        [System.Serializable]
        public class ConutDown
        {
            public GameObject root;
            public TextMeshProUGUI textCountDonw;
            public void Hide()
            {
                root.SetActive(false);
            }
        }
        [Header("RedEnvelopeClaim")]
        public ConutDown countDown;

        public Button btnOpen;
        public Button btnClose;
        
       
        public TextMeshProUGUI Text_giftRemainder;
        public TextMeshProUGUI mTextSignin;
        public TextMeshProUGUI mTitle2;


        /// <summary>
        /// Set from OnShowing's data; it chooses the analytics events, the video ad place, the
        /// close behaviour and whether the daily count grows.
        /// </summary>
        int redEnvelopeType = RedEnvelopeBehaviour.MODE_IN_GAME;
        /// <summary>
        /// Set while an open is under way; reset when the popup opens or the open fails.
        /// </summary>
        bool isClaiming;

        public void OpenRedEnvelop()
        {
            // Set before any ad or request below, so a second tap during them returns here at
            // once.
            if (isClaiming) return;

            print("Open RedEnvelop");
            // The claim reply is read once here; the multiple check after opening uses this same
            // object.
            var claimRedEnvelopeRet = RedEnvelopeBehaviour.Instance?.claimRedEnvelopeRet;
            if (claimRedEnvelopeRet == null || !claimRedEnvelopeRet.hasRe)
            {
                RedEnvelopeBehaviour.Tips("打开红包失败");
                return;
            }
            isClaiming = true;

            RedEnvelopeBehaviour.OpenRedEnvelop(redEnvelopeType, true);
            RedEnvelopeBehaviour.AnalyticsEvent(redEnvelopeType == RedEnvelopeBehaviour.MODE_IN_GAME ? BrabevoEvent.onOpenPageClicked : BrabevoEvent.onPassedPageClicked);

            System.Action _openRedEnvelop = new System.Action(() =>
            {
                RedEnvelopeBehaviour.Instance?.OpenRedEnvelope(redEnvelopeType, (ret) =>
                {
                    if (ret)
                    {
                        Hide(false);
                        RedEnvelopeBehaviour.OpenRedEnvelopRet(redEnvelopeType, true);
                        // A multiple of 2 shows the double popup; any other value shows the normal
                        // one.
                        if (claimRedEnvelopeRet.multiple == 2)
                        {
                            RedEnvelopeBehaviour.ShowPopup("RedEnvelopeDouble");
                        }
                        else
                        {
                            RedEnvelopeBehaviour.ShowPopup("RedEnvelopeNormal");
                        }

                        // Only envelopes from passing a level count toward the daily sign-in.
                        if (redEnvelopeType == RedEnvelopeBehaviour.MODE_PASS)
                        {
                            if (RedEnvelopeBehaviour.Instance.DailyValid)
                            {
                                DailyCtrl.AddTodayRE();
                            }
                        }
                    }
                    else
                    {
                        // Reset on each failure path so the player can tap again; after a success
                        // it stays set until the next OnShowing.
                        isClaiming = false;
                        RedEnvelopeBehaviour.OpenRedEnvelopRet(redEnvelopeType, false);
                        RedEnvelopeBehaviour.Tips("打开红包失败");
                    }
                });
            });

            // isFirst skips the video and opens at once.
            if (claimRedEnvelopeRet.isFirst)
            {
                _openRedEnvelop();
            }
            else
            {
                RedEnvelopeBehaviour.ShowVideoAds(redEnvelopeType == RedEnvelopeBehaviour.MODE_IN_GAME ? "ingaming" : "pass", (hasReward) =>
                {
                    if (hasReward)
                    {
                        _openRedEnvelop();
                    }
                    else
                    {
                        isClaiming = false;
                        RedEnvelopeBehaviour.Tips("观看广告失败...");
                    }
                });
            }
        }
        System.Collections.IEnumerator delayClose()
        {
            // yield return 0 resumes on the next frame, so Hide runs only after OnShowing has
            // returned.
            yield return 0;
            Hide(true);
        }
        public override void OnShowing(object inData)
        {
            // inData must be a boxed int; any other type throws an invalid cast here.
            redEnvelopeType = (int)inData;

            if (redEnvelopeType == RedEnvelopeBehaviour.MODE_PASS)
            {
                isClaiming = false;
                RedEnvelopeBehaviour.AnalyticsEvent(BrabevoEvent.bonusShown, "pass");
                RedEnvelopeBehaviour.AnalyticsEvent(BrabevoEvent.onPassedPageShown);

                var claimRedEnvelopeRet = RedEnvelopeBehaviour.Instance?.claimRedEnvelopeRet;
                if (claimRedEnvelopeRet == null || !claimRedEnvelopeRet.hasRe)
                {
                    // With no held envelope in pass mode, the popup closes at once and the
                    // countdown never starts, because of the return.
                    Hide(false);
                    return;
                }

                if (Text_giftRemainder != null)
                {
                    Text_giftRemainder.enabled = true;
                    var num = claimRedEnvelopeRet.remaining;
                    Text_giftRemainder.text = $"今日剩余红包<color=#81ef52>{num}</color>个";
                }

                if(mTextSignin != null)
                {
                    mTextSignin.gameObject.SetActive(RedEnvelopeBehaviour.Instance?.DailyValid??false);
                    if (mTextSignin.gameObject.activeSelf)
                    {
                        // Example: NeedREDay 5 and GetTodayRE 3 give a text asking for 2 more; at
                        // 5 or more the text is empty.
                        if (DailyCtrl.GetTodayRE() >= DailyCtrl.NeedREDay)
                        {
                            mTextSignin.text = $"";
                        }
                        else
                        {
                            mTextSignin.text = $"再领{DailyCtrl.NeedREDay - DailyCtrl.GetTodayRE()}个过关红包完成今日打卡";
                        }
                    }
                }

                // The second title is shown only when the behaviour exists and daily mode is off;
                // a missing Instance gives null, which is not equal to false.
                mTitle2.gameObject.SetActive(RedEnvelopeBehaviour.Instance?.DailyValid == false);
            }
            else
            {
                isClaiming = false;
                RedEnvelopeBehaviour.AnalyticsEvent(BrabevoEvent.bonusShown, "ingame");
                RedEnvelopeBehaviour.AnalyticsEvent(BrabevoEvent.onOpenPageShown);

                var claimRedEnvelopeRet = RedEnvelopeBehaviour.Instance?.claimRedEnvelopeRet;
                // With no envelope in-game, the close is only scheduled, so the texts below are
                // still filled and num is null, which interpolates as empty.
                if (claimRedEnvelopeRet == null || !claimRedEnvelopeRet.hasRe)
                {
                    // 关闭弹窗
                    StartCoroutine(delayClose());
                }

                if (Text_giftRemainder != null)
                {
                    Text_giftRemainder.enabled = true;
                    var num = claimRedEnvelopeRet?.remaining;
                    Text_giftRemainder.text = $"今日剩余红包<color=#81ef52>{num}</color>个";
                }
            }

            StartCoroutine(CountDownAction());

        }
        public void popClose()
        {
            // Logged before the type check, so every close, whatever the type, sends the give-up
            // event.
            RedEnvelopeBehaviour.AnalyticsEvent(BrabevoEvent.giveUpBonus, redEnvelopeType == RedEnvelopeBehaviour.MODE_PASS ? "pass" : "ingame");
            if (redEnvelopeType == RedEnvelopeBehaviour.MODE_PASS)
            {
                RedEnvelopeBehaviour.ShowInterstitialAds("PassGame");
            }
            else if (redEnvelopeType == RedEnvelopeBehaviour.MODE_IN_GAME)
            {
                // Persisted close counter for in-game popups. The first close stores 1; the second
                // reaches 2, and if an interstitial is allowed the counter resets to 0 and the ad
                // shows; if not, nothing is stored, so it stays 1 and the next close tries again.
                int count = PlayerPrefs.GetInt("CloseInGameRedEnvelopeTime", 0);
                count++;
                if (count == 2)
                {
                    if (RedEnvelopeBehaviour.Instance.canShowInterstitial("next"))
                    {
                        PlayerPrefs.SetInt("CloseInGameRedEnvelopeTime", 0);
                        RedEnvelopeBehaviour.ShowInterstitialAds("InGame");
                    }
                }
                else
                {
                    PlayerPrefs.SetInt("CloseInGameRedEnvelopeTime", count);
                }
                PlayerPrefs.Save();
            }
            // Hidden before signalling the closed envelope and resuming, so the game resumes with
            // the popup gone.
            Hide(true);
            RedEnvelopeBehaviour.OpenRedEnvelop(redEnvelopeType, false);

            RedEnvelopeBehaviour.ResumeGame();
        }
        /// <summary>
        /// Hides the close button for three one-second waits, then shows it; the countdown element
        /// is hidden at both ends.
        /// </summary>
        IEnumerator CountDownAction()
        {
            countDown.Hide();
            btnClose.gameObject.SetActive(false);
            for (int i = 0; i < 3; i++)
            {
                yield return new WaitForSeconds(1f);
            }
            countDown.Hide();
            btnClose.gameObject.SetActive(true);
        }

        public override void OnHiding()
        {
        }

        /// <summary>
        /// Exposed in the component's Inspector context menu so DailyCtrl.AddTodayRE can be called
        /// by hand.
        /// </summary>
        [ContextMenu("AddTodayRE")]
        public void AddTodayRE()
        {
            DailyCtrl.AddTodayRE();
        }
    }
}
