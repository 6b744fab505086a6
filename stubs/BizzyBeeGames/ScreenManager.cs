// Stand-in for BizzyBeeGames' ScreenManager: the scene lists the screens (the first is the home screen);
// Show switches screens and remembers the way back.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BizzyBeeGames
{
    public class ScreenManager : SingletonComponent<ScreenManager>
    {
        public List<Screen> screens = new List<Screen>();

        private readonly List<Screen> backStack = new List<Screen>();

        public Screen CurrentScreen { get; private set; }

        /// <summary>
        /// Every screen but the home one is switched off; the home screen is shown.
        /// </summary>
        protected void Start()
        {
            for (int i = 1; i < screens.Count; i++)
            {
                screens[i].gameObject.SetActive(false);
            }
            if (screens.Count > 0)
            {
                SwitchTo(screens[0]);
            }
        }

        public void Show(string id)
        {
            var screen = screens.Find(s => s.Id == id);
            if (screen == null)
            {
                Debug.LogError($"[ScreenManager] no screen with id {id}");
                return;
            }
            if (screen == CurrentScreen)
            {
                return;
            }
            if (CurrentScreen != null)
            {
                backStack.Remove(screen);
                backStack.Add(CurrentScreen);
            }
            SwitchTo(screen);
        }

        public void Back()
        {
            if (backStack.Count == 0)
            {
                return;
            }
            var screen = backStack[backStack.Count - 1];
            backStack.RemoveAt(backStack.Count - 1);
            SwitchTo(screen);
        }

        /// <summary>
        /// Goes back to the screen with this id, dropping the screens above it; when it is not in
        /// the history it is shown as if it had been there.
        /// </summary>
        public void BackOrInsert(string id)
        {
            int index = backStack.FindLastIndex(s => s.Id == id);
            if (index < 0)
            {
                var screen = screens.Find(s => s.Id == id);
                if (screen == null)
                {
                    Debug.LogError($"[ScreenManager] no screen with id {id}");
                    return;
                }
                SwitchTo(screen);
                return;
            }
            var target = backStack[index];
            backStack.RemoveRange(index, backStack.Count - index);
            SwitchTo(target);
        }

        private void SwitchTo(Screen screen)
        {
            var old = CurrentScreen;
            CurrentScreen = screen;
            if (old != null && old != screen)
            {
                old.hideTransition.onTransition.Invoke();
                StartCoroutine(EndTransition(old, old.hideTransition));
            }
            screen.gameObject.SetActive(true);
            screen.showTransition.onTransition.Invoke();
            StartCoroutine(EndTransition(screen, screen.showTransition));
        }

        private IEnumerator EndTransition(Screen screen, Screen.Transition transition)
        {
            yield return null;
            // A screen shown again before its hide ended stays shown, and one hidden again before
            // its show ended stays hidden.
            if ((transition == screen.hideTransition) == (screen == CurrentScreen))
            {
                yield break;
            }
            transition.onTransitionEnd.Invoke();
        }
    }
}
