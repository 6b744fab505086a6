/*
 * Fills a UI text with the red-envelope instance's channel and SDK version each time the object is
 * enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace brabevo
{
    public class BrabevoVersionText : MonoBehaviour{
        public Text version;

        void OnEnable()
        {
            if(version){
                // With no instance, both parts are empty and the text reads just "-".
                version.text = RedEnvelopeBehaviour.Instance?.UmengChannel + "-" + RedEnvelopeBehaviour.Instance?.UmengSdkVersion;
            }
        }
    }
}
