namespace dordenix.Mahjong.UI
{
    using BizzyBeeGames;
    using brabevo;
    using Mahjong.Data;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using Utils;

    /// <summary>
    /// win 胜利popup
    /// </summary>
    public class WinPopup : Popup
    {
        /// <summary>
        /// Passing every level whose 1-based LevelIndex is a multiple of this offers a red
        /// envelope, once per level.
        /// </summary>
        public static int REProcessInterval = 5;

        [Header("Win")]
        public Image[] stars;
        public TextMeshProUGUI levelText;
        public TextMeshProUGUI timeText;
        public Button nextButton;

        protected void Awake()
        {
            nextButton.onClick.AddListener(delegate
            {
                Hide();
                // After a chapter's last level the chapters show, where the next chapter unlocks.
                if (GameData.Instance.IsLastLevel())
                {
                    ScreenManager.Instance.Show("chapters");
                }
                else
                {
                    GameManager.Instance.NextLevel();
                }
            });
        }

        public override void OnShowing(object inData)
        {
            base.OnShowing(inData);
            var data = (Dictionary<string, object>)inData;
            int starNum = (int)data["StarNum"];
            for (int i = 0; i < stars.Length; i++)
            {
                stars[i].gameObject.SetActive(i < starNum);
            }
            levelText.text = $"{data["ChapterName"]} 第{(int)data["CurrLevel"] + 1}关";
            timeText.text = ((float)data["Time"]).TimeFormat();

            int levelIndex = (int)data["LevelIndex"];
            if (RedEnvelopeBehaviour.Instance.Valid && levelIndex % REProcessInterval == 0 && GameData.Instance.CanGetRE(levelIndex))
            {
                RedEnvelopeBehaviour.Instance.ClaimMultipleRedEnvelope(RedEnvelopeBehaviour.MODE_PASS, levelIndex, has =>
                {
                    if (has)
                    {
                        // Same claim popups as in game; the mode passed makes them count the pass.
                        var popup = RedEnvelopeBehaviour.Instance.claimRedEnvelopeRet?.isFirst == true ? "ClaimNewplayer" : "ClaimInGame";
                        PopupManager.Instance.Show(popup, RedEnvelopeBehaviour.MODE_PASS);
                    }
                });
            }
        }
    }
}
