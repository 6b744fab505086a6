// Stand-in for BizzyBeeGames' Popup and PopupManager (headless): the scene lists the popups by id;
// Show switches one on with its data and close callback, Hide switches it off and reports
// (cancelled, data) to that callback. No animation is played.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BizzyBeeGames
{
    public class Popup : MonoBehaviour
    {
        public string id;

        private Action<bool, object> onClosed;
        private bool isShowing;

        internal void Show(object inData, Action<bool, object> onClosed)
        {
            this.onClosed = onClosed;
            isShowing = true;
            gameObject.SetActive(true);
            OnShowing(inData);
        }

        public void Hide()
        {
            Hide(false);
        }

        public void Hide(bool cancelled)
        {
            if (!isShowing)
            {
                return;
            }
            isShowing = false;
            OnHiding();
            gameObject.SetActive(false);
            var callback = onClosed;
            onClosed = null;
            PopupManager.Instance?.OnPopupHidden(this);
            callback?.Invoke(cancelled, null);
        }

        public virtual void OnShowing(object inData)
        {
        }

        public virtual void OnHiding()
        {
        }
    }

    public class PopupManager : SingletonComponent<PopupManager>
    {
        public List<Popup> popups = new List<Popup>();

        private readonly List<Popup> showing = new List<Popup>();

        public event Action<Popup> onShow;

        /// <summary>The popup hidden and how many popups are still open.</summary>
        public event Action<Popup, int> onHide;

        public void Show(string id)
        {
            Show(id, null, null);
        }

        public void Show(string id, object inData)
        {
            Show(id, inData, null);
        }

        public void Show(string id, object inData, Action<bool, object> onClosed)
        {
            var popup = popups.Find(p => p.id == id);
            if (popup == null)
            {
                Debug.LogError($"[PopupManager] no popup with id {id}");
                return;
            }
            Debug.Log($"[PopupManager] Show {id}");
            showing.Remove(popup);
            showing.Add(popup);
            popup.transform.SetAsLastSibling();
            popup.Show(inData, onClosed);
            onShow?.Invoke(popup);
        }

        internal void OnPopupHidden(Popup popup)
        {
            Debug.Log($"[PopupManager] Hide {popup.id}");
            showing.Remove(popup);
            onHide?.Invoke(popup, showing.Count);
        }
    }
}
