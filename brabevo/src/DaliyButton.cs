/*
 * Opens the daily popup on click, and shows the button only if RedEnvelopeBehaviour reports the
 * daily feature valid at Awake.
 */
using UnityEngine;
using UnityEngine.UI;

namespace brabevo
{
    public class DaliyButton : MonoBehaviour
    {
        public Button Btn;

        private void Awake()
        {
            Btn.onClick.AddListener(()=>{
                RedEnvelopeBehaviour.ShowPopup("daily");
            });
            gameObject.SetActive(RedEnvelopeBehaviour.Instance.DailyValid);
        }
    }
}
