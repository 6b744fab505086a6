/*
 * Popup that shows the reward just received and the current balance, with buttons to withdraw or
 * close. Showing it turns native ads on; hiding it turns them off and resumes the game.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace brabevo
{
    public class RedEnvelopeNormal : BasePopup
    {
        public TMPro.TextMeshProUGUI amount;
        public TMPro.TextMeshProUGUI balance;

        public Button btnWithdrawal;
        public Button btnClose;

        void Awake()
        {
            // The popup hides itself before the cash-out popup opens; the daily variant is chosen
            // whenever the instance reports DailyValid.
            btnWithdrawal.onClick.AddListener(() =>
            {
                Hide(true);
                if(RedEnvelopeBehaviour.Instance.DailyValid){
                    RedEnvelopeBehaviour.ShowPopup("CashOutDaily");
                }else{
                    RedEnvelopeBehaviour.ShowPopup("CashOut");
                }
            });

            btnClose.onClick.AddListener(() =>
            {
                Hide(true);
            });
        }

        public override void OnShowing(object inData)
        {
            this.amount.text = RedEnvelopeBehaviour.Instance?.GetAmountText() + "元";
            this.balance.text = "当前余额 : " + RedEnvelopeBehaviour.Instance?.GetBalanceText() + "元";
            RedEnvelopeBehaviour.ShowNativeAds(true);
        }

        public override void OnHiding()
        {
            RedEnvelopeBehaviour.ShowNativeAds(false);
            RedEnvelopeBehaviour.ResumeGame();
        }
    }
}
