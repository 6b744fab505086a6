// Stand-in for BizzyBeeGames' Screen (headless): a full-screen panel with an id, shown and hidden by the
// ScreenManager. A transition raises onTransition at once and onTransitionEnd one frame later (no
// animation is played).
using System;
using UnityEngine;
using UnityEngine.Events;

namespace BizzyBeeGames
{
    public class Screen : MonoBehaviour
    {
        [Serializable]
        public class Transition
        {
            public UnityEvent onTransition = new UnityEvent();
            public UnityEvent onTransitionEnd = new UnityEvent();
        }

        public string id;
        public Transition showTransition = new Transition();
        public Transition hideTransition = new Transition();

        private CanvasGroup cg;

        public string Id => id;

        public CanvasGroup CG => cg != null ? cg : (cg = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>());

        protected virtual void Start()
        {
        }
    }
}
