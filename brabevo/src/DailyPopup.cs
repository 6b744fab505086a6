/*
 * Check-in calendar popup; DailyDay holds the three overlay images of one day cell. OnShowing
 * clears all of them, marks reward days from SIGNIN_DAYS_CONFIG and ticks each day already checked
 * in. It then highlights the next day if signing is still allowed today. The config subscription
 * lasts until OnHiding disposes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UniRx;

namespace brabevo
{
    public class DailyDay : MonoBehaviour
    {
        public Image TodayUnreach;
        public Image RedEnvelope;
        public Image Check;
    }

    public class DailyPopup : BasePopup
    {
        public Button backButton;

        public TextMeshProUGUI DayText;

        public TextMeshProUGUI TodayREText;
        
        public List<DailyDay> Days;

        private IDisposable mREImageShow;

        private void Awake()
        {
            backButton.onClick.AddListener(() =>
            {
                Hide(false);
            });
        }

        public override void OnHiding()
        {
            mREImageShow?.Dispose();
        }

        public override void OnShowing(object inData)
        {
            foreach (var day in Days)
            {
                day.RedEnvelope.gameObject.SetActive(false);
                day.Check.gameObject.SetActive(false);
                day.TodayUnreach.gameObject.SetActive(false);
            }

            mREImageShow = DailyCtrl.SIGNIN_DAYS_CONFIG.Subscribe((list)=>{
                foreach (var day in list)
                {
                    // Config values are 1-based day numbers, so a 3-day reward goes on cell index
                    // 2; values outside the list are skipped.
                    var index = day-1;
                    if (index < Days.Count && index >= 0)
                    {
                        Days[index]?.RedEnvelope.gameObject.SetActive(true);
                    }
                }
            });

            var days = DailyCtrl.GetSigninDays();
            DayText.text = days.ToString();
            for (int i = 0; i < days; i ++)
            {
                if (i < Days.Count)
                {
                    Days[i]?.Check.gameObject.SetActive(true);
                }
            }

            TodayREText.text = $"今日已收集{DailyCtrl.GetTodayRE()}个过关红包";

            // When every cell is checked there is no next day to highlight, and this also keeps
            // Days[days] in range.
            if (days >= Days.Count)
            {
                return;
            }

            if (DailyCtrl.AllowSign())
            {
                // The cell whose index equals the day count is the next unchecked day, so 4 days
                // checked highlights Days[4].
                var day = Days[days];
                day.TodayUnreach.gameObject.SetActive(true);
                day.Check.gameObject.SetActive(false);
            }
        }
    }
}
