/*
 * Turns the screen's GameObject on when the show transition starts and off when the hide
 * transition ends, so it stays visible through both animations. Back hands navigation to
 * ScreenManager. A subclass that overrides Awake must call base.Awake, or these listeners are
 * never added.
 */
using BizzyBeeGames;
using UnityEngine;
using UnityEngine.Events;

namespace dordenix.Mahjong.UI
{
    public class BaseScreen : BizzyBeeGames.Screen
    {

        #region properties from parent
        public UnityEvent OnShowTransition => showTransition.onTransition;
        public UnityEvent OnShowTransitionEnd => showTransition.onTransitionEnd;
        public UnityEvent OnHideTransition => hideTransition.onTransition;
        public UnityEvent OnHideTransitionEnd => hideTransition.onTransitionEnd;

        #endregion

        protected virtual void Awake()
        {
            OnShowTransition.AddListener(()=>
            {
                gameObject.SetActive(true);
            });

            OnHideTransitionEnd.AddListener(() =>
            {
                gameObject.SetActive(false);
            });
        }

        public void Back()
        {
            ScreenManager.Instance.Back();
        } 
    }
}
