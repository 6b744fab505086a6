/*
 * Base for popups: subclasses implement show and hide hooks, and Hide only forwards its flag to
 * the owner-assigned OnHide callback.
 */
using UnityEngine;

namespace brabevo
{
    public abstract class BasePopup : MonoBehaviour
    {
        public System.Action<bool> OnHide{get;set;}
        public abstract void OnShowing(object inData);

        public void Hide(bool arg)
        {
            OnHide?.Invoke(arg);
        }

        public abstract void OnHiding();
    }
}
