/*
 * Hosts the sub-views of the withdrawal flow. On showing, it logs an analytics event, shows the
 * wallet and hides the amount, withdrawal and record views. The children then open those views
 * through ShowSelectAmount, ShowWithdrawal and ShowRecord, and hiding the popup resumes the game.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
namespace brabevo
{
    public class CashOut : BasePopup
    {
        [SerializeField]
        [Header("UI")]
        private CashOutWallet wallet;

        [SerializeField]
        private CashOutSelectAmount selectAmount;

        [SerializeField]
        private CashOutWithdrawal cashOutWithdrawal;

        [SerializeField]
        private WithdrawalRecord withdrawalRecord;

        public override void OnShowing(object inData)
        {
            RedEnvelopeBehaviour.AnalyticsEvent(BrabevoEvent.Event_PageOfWithdrawal, null);
            print("CashOut on show ");
            wallet.Show(null);
            selectAmount.Hide();
            cashOutWithdrawal.Hide();
            withdrawalRecord.Hide();
        }

        public void ShowSelectAmount()
        {
            selectAmount.Show(null);
        }

        /// <summary>
        /// The index selects an entry of the withdrawal amount table; it is boxed into the object
        /// parameter of CashOutWithdrawal.Show, which casts it back to int.
        /// </summary>
        public void ShowWithdrawal(int withdrawalIndex)
        {
            cashOutWithdrawal.Show(withdrawalIndex);
        }

        public void ShowRecord()
        {
            withdrawalRecord.Show(null);
        }

        public override void OnHiding()
        {
            RedEnvelopeBehaviour.ResumeGame();
        }
    }
}
