/*
 * A reusable message box. Show sets the text, activates it and stores an optional confirm action;
 * confirm runs that action once, and both buttons and Hide clear it so an old action does not fire
 * from a later dialog.
 */
using UnityEngine;
using UnityEngine.UI;

namespace brabevo
{
    public class CashOutDialog : MonoBehaviour
    {
        public Text text;

        public Button btnConfirm;

        public Button btnClose;

        public System.Action onConfirm;

        public void Awake()
        {
            btnConfirm?.onClick.AddListener(()=>{
                onConfirm?.Invoke();
                onConfirm = null;
                Hide();
            });

            btnClose?.onClick.AddListener(Hide);
        }

        public void Hide()
        {
            onConfirm = null;
            gameObject.SetActive(false);
        }

        public void Show(string text, System.Action onConfirm = null)
        {
            if (this.text != null)
            {
                this.text.text = text;
            }
            gameObject.SetActive(true);
            this.onConfirm = onConfirm;
        }
    }
}
