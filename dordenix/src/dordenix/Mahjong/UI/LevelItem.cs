/*
 * Shows one level entry in a level list: SetDat fills in the thumbnail, number, lock state, stars,
 * best time and red-envelope marker from the level and its saved progress, and Hide deactivates
 * the entry. Awake caches two star sprites and wires the button to play the level held in index,
 * so it must run before SetDat. Null progress means the level is locked.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using brabevo;
using dordenix.Mahjong.Data;
using dordenix.Utils;
using BizzyBeeGames;

namespace dordenix.Mahjong.UI
{
    public class LevelItem : MonoBehaviour
    {
        public LevelThumb levelThumb;
        public TextMeshProUGUI timeText;
        public TextMeshProUGUI levelText;
        public Image[] stars;
        public Button button;
        public RawImage background;
        public Image RedEnvelope;

        int index;

        Sprite[] starSprites;

        void Awake()
        {
            button.onClick.AddListener(() =>
            {
                // Reads index when clicked, so the click follows the latest SetDat.
                GameManager.Instance.PlayLevel(index);
            });
            // Caches the filled and empty sprites from the first two star images, so at least two
            // stars are required.
            starSprites = new Sprite[]{stars[0].sprite, stars[1].sprite};
        }
        public void SetDat(Level dat, DBData.Level gameDat)
        {
            levelThumb.levelData = dat;
            gameObject.SetActive(true);
            // Zero-based position within the chapter; the label adds one, so 0 shows "1".
            index = dat.ChapterLevelIndex;
            levelText.text = string.Format("{0}", index + 1);
            var unlocked = gameDat != null;
            button.enabled = unlocked;
            // Null progress counts as not yet collected; with an interval of 5, LevelIndex 10
            // shows the envelope.
            RedEnvelope.enabled = RedEnvelopeBehaviour.Instance.Valid && dat.LevelIndex % WinPopup.REProcessInterval == 0 && (!gameDat?.IsGetRE ?? true);
            if (!unlocked)
            {
                background.color = Color.gray;
                timeText.gameObject.SetActive(false);
                stars.ToList().ForEach(star =>
                {
                    star.gameObject.SetActive(false);
                });
                return;
            }
            background.color = Color.white;
            stars.ToList().ForEach(star =>
            {
                star.gameObject.SetActive(gameDat.stars > 0);
            });
            if (gameDat.stars > 0)
            {
                // This lambda's index hides the field; stars below the count get sprite 0, the
                // rest sprite 1, so 2 stars out of 3 gives two filled and one empty.
                stars.ToList().IForEach((star, index) =>
                {
                    star.sprite = starSprites[index < gameDat.stars ? 0 : 1];
                });
            }
            timeText.gameObject.SetActive(gameDat.time > 0);
            if (gameDat.time > 0)
            {
                // Adds the seconds to the zero DateTime and formats minutes and seconds, so 125
                // shows "02:05".
                timeText.text = new DateTime().AddSeconds(gameDat.time).ToString("mm:ss");
            }
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
