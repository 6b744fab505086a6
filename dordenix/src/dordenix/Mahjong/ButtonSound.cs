/*
 * Makes the Button on the same object play the named sound effect through AudioManager on every
 * click. Clicks are ignored while no AudioManager instance exists.
 */
using BizzyBeeGames;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace dordenix.Mahjong
{
    [RequireComponent(typeof(Button))]
    public class ButtonSound : MonoBehaviour
    {
        [SerializeField] string soundId;

        void Awake()
        {
            gameObject.GetComponent<Button>().onClick.AddListener(PlaySound);
        }

        /// <summary>
        /// 播放音效
        /// </summary>
        void PlaySound()
        {
            if(AudioManager.instance!=null)
            AudioManager.instance.playSound(soundId);
        }
    }
}
