/*
 * Extends the amount picker so the first three amounts, matching RedEnvelopeType Day3, Day10 and
 * Day20, are gated by the daily check-in streak. Selecting or enabling refreshes a progress panel
 * for those indices and hides it for the rest. Withdrawing at those indices is blocked for the
 * Null state, meaning too few check-in days, and for Obtain, meaning already withdrawn. Otherwise
 * it falls through to the base balance and login checks.
 */
using UnityEngine;
using brabevo;
using UnityEngine.UI;

namespace brabevo
{
    public class CashOutSelectAmountDaily : CashOutSelectAmount
    {
        [System.Serializable]
        public class DailyCondition
        {
            public GameObject root;

            public Text currState;

            public RectTransform mask;

            public Text dailyInfo;

            public GameObject Unfinished;

            public GameObject Finish;

            public Text mConditionText;
        }

        public DailyCondition mDailyCondition;

        protected override void OnEnable()
        {
            base.OnEnable();
            RefreshDailyCondition(currIndex);
        }

        protected override void onClickWithdrawal()
        {
            if (currIndex < 3)
            {
                // The result is unused here, but the call sets DailyCtrl.SigninDays, whose
                // subscriber from DailyCtrl.Init updates the stored state read on the next line.
                DailyCtrl.GetSigninDays();
                var state = DailyCtrl.GetRedEnvelopeState((DailyCtrl.RedEnvelopeType)currIndex);
                if (state == DailyCtrl.RedEnvelopeState.Null)
                {
                    var dayConfig = DailyCtrl.SIGNIN_DAYS_CONFIG.Value[currIndex];
                    mDialog.Show($"未能打卡{dayConfig}天");
                    return;
                }
                else if (state == DailyCtrl.RedEnvelopeState.Obtain)
                {
                    mDialog.Show("当前红包已提现过了.");
                    return;
                }
            }

            base.onClickWithdrawal();
        }

        protected override void onClickType(int index)
        {
            base.onClickType(index);
            RefreshDailyCondition(index);
        }

        void RefreshDailyCondition(int index)
        {
            if (index >= 3)
            {
                mDailyCondition.root.SetActive(false);
            }
            else
            {
                mDailyCondition.root.SetActive(true);
                var days = DailyCtrl.GetSigninDays();
                var todayRe = DailyCtrl.GetTodayRE();
                mDailyCondition.currState.text = $"已连续活跃{days}天,今日已经领取{todayRe}个过关红包";

                var state = DailyCtrl.GetRedEnvelopeState((DailyCtrl.RedEnvelopeType)index);

                var dayConfig = DailyCtrl.SIGNIN_DAYS_CONFIG.Value[index];
                mDailyCondition.mConditionText.text = $"连续{dayConfig}天打卡即可提现<color=#E97646>(每日领取10个过关红包打卡成功)</color>";
                // Reach and Obtain both count as complete because the enum is ordered Null < Reach
                // < Obtain.
                var complete = state >= DailyCtrl.RedEnvelopeState.Reach;
                // Example: with a 10-day requirement and 4 days checked in, finishDay is 4 and the
                // bar is 450*4/10 = 180 wide. Once complete, it shows 10/10 whatever the live day
                // count is.
                var finishDay = complete ? dayConfig : Mathf.Clamp(days, 0, dayConfig);
                mDailyCondition.dailyInfo.text = $"打卡: {finishDay}/{dayConfig}";
                mDailyCondition.mask.sizeDelta = new Vector2(450f*finishDay/dayConfig, 26.4f);
                mDailyCondition.Unfinished.SetActive(!complete);
                mDailyCondition.Finish.SetActive(complete);
            }
        }
    }
}
