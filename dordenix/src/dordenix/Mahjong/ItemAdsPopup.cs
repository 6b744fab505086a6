/*
 * Popup that gives shuffle items for a rewarded video. When the video completes, Num is added to
 * the stored shuffle count and the popup hides with false. When it fails, a tip is shown and the
 * popup stays open. The close button hides it with true.
 */
using BizzyBeeGames;
using dordenix.Mahjong.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using AnyThinkAds;

namespace dordenix.Mahjong
{
    public class ItemAdsPopup : Popup
    {
        [Header("看广告拿道具")]
        public Button ConfirmBtn;
        public Button CloseBtn;

        public TextMeshProUGUI NumText;
        //Num 拿道具数量
        public int Num = 3;

        private void Awake()
        {
            // The label is set only once, in Awake, so changing Num later changes the reward but
            // not the text.
            NumText.text = $"x{Num}";
            ConfirmBtn.onClick.AddListener(() =>
            {
                ToponAds.Instance.ShowVideo("item", reward =>
                {
                    if (reward)
                    {
                        SingletonComponent<DBData>.Instance.Shuffle.Value += Num;
                        Hide(false);
                    }
                    else
                    {
                        SingletonComponent<TipsManager>.Instance.Show("观看失败.");
                    }
                }, null);
            });
            CloseBtn.onClick.AddListener(() => Hide(true));
        }
    }
}
