// Stand-in for the Gdx (scene2d style) actor library on Unity objects: an Actor is a component whose
// position is its transform's localPosition (x, y), whose scale and rotation are the transform's, and
// whose actions advance only through act(delta) (a Stage calls it each frame for the actors below it).
using System.Collections.Generic;
using UnityEngine;

namespace Gdx
{
    public enum Touchable
    {
        enabled,
        disabled
    }

    public delegate bool EventListener(object e);

    public class Actor : MonoBehaviour
    {
        protected Color color = Color.white;
        protected RectTransform rectTransform;
        protected List<EventListener> listeners = new List<EventListener>();
        private readonly List<Gdx.Actions.Action> actions = new List<Gdx.Actions.Action>();

        private RectTransform RT => rectTransform != null ? rectTransform : (rectTransform = transform as RectTransform);

        protected virtual void Awake()
        {
            rectTransform = transform as RectTransform;
        }

        public void addAction(Gdx.Actions.Action action)
        {
            action.setActor(this);
            actions.Add(action);
        }

        public void clearActions()
        {
            actions.ForEach(a => a.setActor(null));
            actions.Clear();
        }

        public List<Gdx.Actions.Action> getActions()
        {
            return actions;
        }

        /// <summary>
        /// Advances every action once; finished ones are removed. An action may add or clear
        /// actions while it runs.
        /// </summary>
        public virtual void act(float delta)
        {
            foreach (var action in actions.ToArray())
            {
                if (actions.Contains(action) && action.act(delta))
                {
                    actions.Remove(action);
                    action.setActor(null);
                }
            }
        }

        public virtual Color getColor()
        {
            return color;
        }

        /// <summary>
        /// Tints the UI graphic on this object, if there is one.
        /// </summary>
        public virtual void setColor(float r, float g, float b, float a)
        {
            color = new Color(r, g, b, a);
            var graphic = GetComponent<UnityEngine.UI.Graphic>();
            if (graphic != null)
            {
                graphic.color = color;
            }
        }

        public float getX()
        {
            return transform.localPosition.x;
        }

        public float getY()
        {
            return transform.localPosition.y;
        }

        public void setPosition(float x, float y)
        {
            transform.localPosition = new Vector3(x, y, transform.localPosition.z);
        }

        public float getWidth()
        {
            return RT != null ? RT.rect.width : 0;
        }

        public float getHeight()
        {
            return RT != null ? RT.rect.height : 0;
        }

        public float getScaleX()
        {
            return transform.localScale.x;
        }

        public float getScaleY()
        {
            return transform.localScale.y;
        }

        public void setScale(float scale)
        {
            setScale(scale, scale);
        }

        public void setScale(float scaleX, float scaleY)
        {
            transform.localScale = new Vector3(scaleX, scaleY, transform.localScale.z);
        }

        public float getRotation()
        {
            return transform.localEulerAngles.z;
        }

        public void setRotation(float degrees)
        {
            var e = transform.localEulerAngles;
            transform.localEulerAngles = new Vector3(e.x, e.y, degrees);
        }

        /// <summary>
        /// The scaled bounds in the parent's space, (x, y) being the position.
        /// </summary>
        public Rect getRect()
        {
            return new Rect(getX(), getY(), getWidth() * getScaleX(), getHeight() * getScaleY());
        }

        /// <summary>
        /// A disabled actor, and everything below it, takes no taps (its CanvasGroup stops
        /// raycasts).
        /// </summary>
        public void setTouchable(Touchable touchable)
        {
            var group = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = group.interactable = touchable == Touchable.enabled;
        }

        public void toFront()
        {
            transform.SetAsLastSibling();
        }

        public void setParent(Group parent)
        {
            parent.addActor(this);
        }

        public void addListener(EventListener listener)
        {
            listeners.Add(listener);
        }
    }

    public class Group : Actor
    {
        protected List<Actor> children = new List<Actor>();

        /// <summary>
        /// Moves the actor under this group keeping where it is on screen.
        /// </summary>
        public void addActor(Actor actor)
        {
            addActor(actor, true);
        }

        public void addActor(Actor actor, bool worldPositionStays)
        {
            var old = actor.transform.parent != null ? actor.transform.parent.GetComponent<Group>() : null;
            if (old != null && old != this)
            {
                old.children.Remove(actor);
                old.childrenChanged();
            }
            actor.transform.SetParent(transform, worldPositionStays);
            if (!children.Contains(actor))
            {
                children.Add(actor);
            }
            childrenChanged();
        }

        public void clear()
        {
            clearActions();
            clearChildren();
        }

        public virtual void clearChildren()
        {
            foreach (var child in children)
            {
                if (child != null)
                {
                    Destroy(child.gameObject);
                }
            }
            children.Clear();
            childrenChanged();
        }

        protected virtual void childrenChanged()
        {
        }
    }

    public class Stage : MonoBehaviour
    {
        private readonly List<Gdx.Actions.Action> actions = new List<Gdx.Actions.Action>();

        public void addAction(Gdx.Actions.Action action)
        {
            action.setActor(null);
            actions.Add(action);
        }

        public void clearActions()
        {
            actions.Clear();
        }

        /// <summary>
        /// Runs the stage's own actions, then acts every active actor below the stage once.
        /// </summary>
        public void act(float delta)
        {
            foreach (var action in actions.ToArray())
            {
                if (actions.Contains(action) && action.act(delta))
                {
                    actions.Remove(action);
                }
            }
            foreach (var actor in GetComponentsInChildren<Actor>())
            {
                if (actor != null && actor.isActiveAndEnabled)
                {
                    actor.act(delta);
                }
            }
        }

        private void Update()
        {
            act(Time.deltaTime);
        }
    }
}
