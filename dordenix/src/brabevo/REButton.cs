/*
 * Shows a cash-balance button that is visible while the red-envelope login stream is true, keeps
 * its label in step with the balance stream, and on click either pauses the game and opens the
 * cash-out popup or shows a tip.
 */
using BizzyBeeGames;
using dordenix.Mahjong;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace brabevo
{
    
    public class REButton : MonoBehaviour
    {
        public Button CashButton;

        public TMPro.TextMeshProUGUI CashText;

        private void Awake()
        {
            // Visibility starts from Valid and is hidden when no instance exists; later isLogin
            // values override it.
            gameObject.SetActive(RedEnvelopeBehaviour.Instance?.Valid ?? false);
            CashText.text = "--";
            // AddTo(this) ends each subscription together with this component.
            RedEnvelopeBehaviour.isLogin.Subscribe(it =>
            {
                gameObject.SetActive(it);
            }).AddTo(this);
            RedEnvelopeBehaviour.Instance?.Balance.Subscribe(v =>
            {
                CashText.text = RedEnvelopeBehaviour.Instance?.GetBalanceText() + "元";
            }).AddTo(this);
            CashButton.onClick.AddListener(() =>
            {
                // Both the login value and isEnabled must hold; a missing instance counts as
                // disabled.
                if (RedEnvelopeBehaviour.isLogin.Value && (RedEnvelopeBehaviour.Instance?.isEnabled() ?? false))
                {
                    GameManager.Instance.GamePause();
                    PopupManager.Instance.Show("CashOut");
                }
                else
                {
                    TipsManager.Instance.Show("红包暂不可用");
                }
            });
        }
    }
}
