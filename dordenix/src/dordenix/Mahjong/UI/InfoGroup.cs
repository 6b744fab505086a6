/*
 * Top bar of a level, showing the title, elapsed time and a three-star progress bar. Awake binds
 * the reactive properties to their widgets, so setting a property's Value updates the display.
 * Show and Hide play their animations, and the isShow flag keeps a repeated call from replaying
 * one. SetTimes writes the three-star time targets into the bar's labels.
 */
namespace dordenix.Mahjong.UI
{
    using TMPro;
    using UniRx;
    using UnityEngine;
    using UnityEngine.UI;
    using Utils;
    /// <summary>
    /// info关卡信息条模块
    /// </summary>
    public class InfoGroup : Gdx.Group
    {
        [SerializeField]
        private TextMeshProUGUI Title;
        [SerializeField]
        private TextMeshProUGUI timeLabel;
        [SerializeField]
        private ConditionBar conditionBar;
        [System.Serializable]
        public class ConditionBar
        {
            //启动时显示的星星
            [SerializeField]
            public Image[] Starts;
            [SerializeField]
            private Image bar;
            //3颗星的时间
            [SerializeField]
            public TextMeshProUGUI[] Times;

            public Image Bar { get => bar; }
        }
        /// <summary>
        /// Setting Value updates the title text.
        /// </summary>
        public StringReactiveProperty TitleText { get; private set; } = new StringReactiveProperty();
        /// <summary>
        /// Number of lit stars; starts at 3, so all stars begin lit.
        /// </summary>
        public IntReactiveProperty StarNum { get; private set; } = new IntReactiveProperty(3);
        /// <summary>
        /// Fraction of the bar to fill, used as the width factor.
        /// </summary>
        public FloatReactiveProperty Process { get; private set; } = new FloatReactiveProperty();
        /// <summary>
        /// Elapsed time, written through TimeFormat.
        /// </summary>
        public FloatReactiveProperty GameTime { get; private set; } = new FloatReactiveProperty(0);
        public Animation animation;
        //动画中
        private bool isShow;
        //星星图片
        private Sprite StarLight;
        private Sprite StarGrey;
        protected override void Awake()
        {
            base.Awake();
            // The lit and grey sprites are taken from the scene, so star 0 must start lit and star
            // 1 grey.
            StarLight = conditionBar.Starts[0].sprite;
            StarGrey = conditionBar.Starts[1].sprite;
            TitleText.Subscribe(s => Title.text = s);
            StarNum.Subscribe(n =>
            {
                for (int i = 0; i < conditionBar.Starts.Length; ++i)
                {
                    // The first n stars are lit: n = 2 lights stars 0 and 1 and greys star 2.
                    conditionBar.Starts[i].sprite = (n > i) ? StarLight : StarGrey;
                }
            });
            Process.Subscribe(p =>
            {
                // Width scales linearly and height stays 60: p = 0.5 gives a width of 167.5.
                conditionBar.Bar.rectTransform.sizeDelta = new Vector2(p * 335, 60);
            });
            GameTime.Subscribe(t => timeLabel.text = t.TimeFormat());
        }

        [ContextMenu("Show")]
        public void Show(bool immediately = false)
        {
            if (isShow)
            {
                return;
            }
            isShow = true;
            // The parent is activated too, because the bar can't show while its parent is
            // inactive.
            transform.parent.gameObject.SetActive(true);
            gameObject.SetActive(true);
            animation.Play("play_info_show");
        }
        [ContextMenu("Hide")]
        public void Hide(bool immediately = false)
        {
            if (!isShow)
            {
                return;
            }
            isShow = false;
            animation.Play("play_info_hide");
        }

        void SetActiveFalse()
        {
            gameObject.SetActive(false);
        }

        //设计设置3颗星的时间
        public void SetTimes(float[] times)
        {
            // times needs at least as many entries as there are Times labels.
            for (int i = 0; i < conditionBar.Times.Length; i++)
            {
                conditionBar.Times[i].text = times[i].TimeFormat("{0:0}:{1:00}");
            }
        }

    }
}
