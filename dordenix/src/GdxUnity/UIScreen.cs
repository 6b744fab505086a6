using UnityEngine;

namespace Gdx
{
    /// <summary>
    /// A screen whose actions run on a Gdx stage; subclasses find or set the stage themselves.
    /// </summary>
    public class UIScreen : MonoBehaviour
    {
        protected Stage stage;

        public virtual void show()
        {
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Drops the stage actions still pending, so nothing queued for this screen runs after it
        /// has left.
        /// </summary>
        public virtual void hide()
        {
            stage?.clearActions();
        }
    }
}
