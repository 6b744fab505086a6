/*
 * Popup for a failed level with two choices. Back hides it and returns to, or inserts, the
 * "levels" screen. Reset asks GameManager to restart the level and then hides. A native ad is
 * shown in OnShowing and closed in OnHiding, so it is visible exactly as long as the popup.
 */
namespace dordenix.Mahjong.UI
{
    using AnyThinkAds;
    using BizzyBeeGames;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// fail 失败popup
    /// </summary>
    public class FailPopup : Popup
    {
        [Header("Fail")]
        public Button BackButton;
        public Button ResetButton;

        protected void Awake()
        {
            BackButton.onClick.AddListener(delegate
            {
                Hide();
                ScreenManager.Instance.BackOrInsert("levels");
            });
            ResetButton.onClick.AddListener(delegate
            {
                GameManager.Instance.PlayReset();
                Hide();
            });
        }
        public override void OnShowing(object inData)
        {
            base.OnShowing(inData);
            ToponAds.Instance.ShowNative("white");
        }
        public override void OnHiding()
        {
            base.OnHiding();
            ToponAds.Instance.CloseNative();
        }
    }
}
