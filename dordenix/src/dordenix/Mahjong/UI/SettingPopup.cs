namespace dordenix.Mahjong.UI
{
    using BizzyBeeGames;
    using Mahjong.Data;
    using UniRx;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// setting popup: music and sound switches, opened with "main" from the menu or "game" from
    /// the pause button
    /// </summary>
    public class SettingPopup : Popup
    {
        [Header("Setting")]
        public Button musicButton;
        public Button soundButton;
        public Image musicOff;
        public Image soundOff;
        public Button closeButton;

        private string mode;

        /// <summary>
        /// The switches write DBData, which saves them and which AudioManager follows.
        /// </summary>
        protected void Awake()
        {
            musicButton.onClick.AddListener(() => DBData.Instance.Music.Value = !DBData.Instance.Music.Value);
            soundButton.onClick.AddListener(() => DBData.Instance.Sound.Value = !DBData.Instance.Sound.Value);
            closeButton.onClick.AddListener(() => Hide());
            DBData.Instance.Music.Subscribe(on => musicOff.enabled = !on).AddTo(this);
            DBData.Instance.Sound.Subscribe(on => soundOff.enabled = !on).AddTo(this);
        }

        public override void OnShowing(object inData)
        {
            base.OnShowing(inData);
            mode = inData as string;
        }

        public override void OnHiding()
        {
            base.OnHiding();
            // Opened from the pause button, play goes on once the settings close.
            if (mode == "game")
            {
                GameManager.Instance.GameResume();
            }
        }
    }
}
