/*
 * In-game button bar for pause, hint and shuffle, which only forwards each click elsewhere. Pause
 * opens the "setting" popup with "game" as its data. Hint asks GameManager for a hint with false,
 * and shuffle asks GameManager to shuffle. Show and Hide play the bar's animations, guarded by
 * isShow so a repeated call does nothing.
 */
namespace dordenix.Mahjong.UI
{
    using BizzyBeeGames;
    using Mahjong.Data;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using Utils;
    public class ItemsGroup : Gdx.Group
    {
        [SerializeField]
        public Button pauseButton;
        [SerializeField]
        public Button hintButton;
        [SerializeField]
        public Button shuffleButton;
        public TextMeshProUGUI TipNum;
        public TextMeshProUGUI ShuffleNum;
        public Animation anim;
        //动画中
        private bool isShow;
        protected override void Awake()
        {
            // Listeners are added once per Awake; each button calls the matching public Click
            // method below.
            pauseButton.onClick.AddListener(ClickPause);
            hintButton.onClick.AddListener(ClickHint);
            shuffleButton.onClick.AddListener(ClickShuffle);
        }

        [ContextMenu("Show")]
        public void Show(bool immediately = false)
        {
            if (isShow)
            {
                return;
            }
            isShow = true;
            // Activated before the show animation plays, because an inactive object can't play it.
            gameObject.SetActive(true);
            anim.Play("play_items_show");
        }

        [ContextMenu("Hide")]
        public void Hide(bool immediately = false)
        {
            if (!isShow)
            {
                return;
            }
            isShow = false;
            anim.Play("play_items_hide");
        }

        //暂停点击
        public void ClickPause()
        {
            PopupManager.Instance.Show("setting", "game");
        }

        //提示点击
        public void ClickHint()
        {
            // false marks a hint the player asked for; GuideGroup's automatic hint passes true.
            GameManager.Instance.Hint(false);
        }

        //洗牌点击
        public void ClickShuffle()
        {
            GameManager.Instance.Shuffle();
        }

        void SetActiveFalse()
        {
            gameObject.SetActive(false);
        }
    }
}
