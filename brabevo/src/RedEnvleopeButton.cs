/*
 * Balance button that stays hidden unless the red-envelope instance exists and is valid. It shows
 * the live balance and opens a cash-out popup when the login and enabled checks pass.
 */
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace brabevo
{
    public class RedEnvleopeButton : MonoBehaviour
    {
        public Button CashButton;
        public Text CashText;

        void Awake()
        {
            gameObject.SetActive(RedEnvelopeBehaviour.Instance?.Valid ?? false);

            CashText.text = "--";
            // Shows "--" until the balance stream emits, then redraws the formatted balance on
            // each change.
            RedEnvelopeBehaviour.Instance?.Balance.Subscribe((v) =>
            {
                CashText.text = RedEnvelopeBehaviour.Instance?.GetBalanceText();
            });

            CashButton.onClick.AddListener(() =>
            {
                // The game is paused before the popup opens. If either the login check or the
                // enabled check fails, only the "unavailable" tip is shown.
                if (RedEnvelopeBehaviour.isLogin.Value)
                {
                    if (RedEnvelopeBehaviour.Instance?.isEnabled() ?? false)
                    {
                        RedEnvelopeBehaviour.PauseGame();
                        if(RedEnvelopeBehaviour.Instance.DailyValid){
                            RedEnvelopeBehaviour.ShowPopup("CashOutDaily");
                        }else{
                            RedEnvelopeBehaviour.ShowPopup("CashOut");
                        }
                        return;
                    }
                }

                RedEnvelopeBehaviour.Tips("红包暂不可用");
            });
        }
    }
}
