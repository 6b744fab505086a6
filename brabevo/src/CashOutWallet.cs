/*
 * Shows the wallet balance inside a parent CashOut and passes its buttons' actions to that parent:
 * close, move on to amount selection, or open the record view. Native ads are shown exactly while
 * the panel is active, and Show fills in the balance.
 */
using UnityEngine;
using UnityEngine.UI;

namespace brabevo
{
    public class CashOutWallet : MonoBehaviour, IView
    {
        public Text balance;
        private CashOut root;

        public Button btnClose;
        public Button btnWithdrawal;

        public Button BtnHistory;

        private void Awake()
        {
            // Looked up once here, so the panel must sit under a CashOut before it wakes.
            root = GetComponentInParent<CashOut>();
            btnClose.onClick.AddListener(() =>
            {
                root.Hide(true);
            });

            btnWithdrawal.onClick.AddListener(() =>
            {
                // This panel hides first, so the amount-selection view takes its place.
                Hide();
                root.ShowSelectAmount();
            });

            BtnHistory.onClick.AddListener(()=> 
            {
                root.ShowRecord();
            });
        }
        public void Refresh()
        {

            // With no RedEnvelopeBehaviour instance, the null-conditional gives null and the text
            // shows only "元".
            balance.text = RedEnvelopeBehaviour.Instance?.GetBalanceText() + "元";

        }

        /// <summary>
        /// Paired with OnDisable, so the ad toggles with both Show and Hide.
        /// </summary>
        private void OnEnable()
        {
            // 显示原生广告
            RedEnvelopeBehaviour.ShowNativeAds(true);
        }
        private void OnDisable()
        {
            // 隐藏原生广告
            RedEnvelopeBehaviour.ShowNativeAds(false);
        }
        public void Show(object param = null)
        {
            this.gameObject.SetActive(true);
            Refresh();
        }

        public void Hide()
        {
            this.gameObject.SetActive(false);
        }

    }
}
