// Stand-in for Gdx's actions (scene2d style): timed changes of an actor's position, scale, rotation and
// alpha, delays, callbacks, sequences and parallels. An action advances only when its actor's act(delta)
// runs it; act returns true once the action is done.
using System.Collections.Generic;

namespace Gdx.Actions
{
    public abstract class Action
    {
        protected Actor actor;

        public virtual void setActor(Actor actor)
        {
            this.actor = actor;
        }

        public abstract bool act(float delta);
    }

    /// <summary>
    /// Runs over a duration; update gets the (interpolated) progress from 0 to 1, and 1 on the last
    /// step. A zero duration finishes on its first act.
    /// </summary>
    public abstract class TemporalAction : Action
    {
        private float duration, time;
        private Interpolation interpolation;
        private bool began, complete;

        /// <summary>
        /// Unlike libGDX's TemporalAction, there is no reverse flag and no end hook called on
        /// completion, so the last update with percent 1 is the only sign that an action has
        /// finished.
        /// </summary>
        public override bool act(float delta)
        {
            if (complete)
            {
                return true;
            }
            if (!began)
            {
                begin();
                began = true;
            }
            time += delta;
            complete = time >= duration;
            float percent = complete ? 1 : time / duration;
            if (interpolation != null)
            {
                percent = interpolation.apply(percent);
            }
            update(percent);
            return complete;
        }

        protected virtual void begin()
        {
        }

        protected abstract void update(float percent);

        public void setDuration(float duration)
        {
            this.duration = duration;
        }

        public void setInterpolation(Interpolation interpolation)
        {
            this.interpolation = interpolation;
        }
    }

    public class MoveToAction : TemporalAction
    {
        protected float startX, startY, endX, endY;

        protected override void begin()
        {
            startX = actor.getX();
            startY = actor.getY();
        }

        protected override void update(float percent)
        {
            actor.setPosition(startX + (endX - startX) * percent, startY + (endY - startY) * percent);
        }

        public void setPosition(float x, float y)
        {
            endX = x;
            endY = y;
        }
    }

    /// <summary>
    /// Moves by an amount, adding only the change since the last step, so moves on one actor add
    /// up when run in parallel.
    /// </summary>
    public class MoveByAction : TemporalAction
    {
        internal float amountX, amountY;
        private float lastPercent;

        protected override void update(float percent)
        {
            float step = percent - lastPercent;
            actor.setPosition(actor.getX() + amountX * step, actor.getY() + amountY * step);
            lastPercent = percent;
        }
    }

    public class ScaleToAction : TemporalAction
    {
        internal float endX, endY;
        private float startX, startY;

        protected override void begin()
        {
            startX = actor.getScaleX();
            startY = actor.getScaleY();
        }

        protected override void update(float percent)
        {
            actor.setScale(startX + (endX - startX) * percent, startY + (endY - startY) * percent);
        }
    }

    public class RotateToAction : TemporalAction
    {
        internal float end;
        private float start;

        protected override void begin()
        {
            // The start comes from getRotation, which this Actor reads from Unity's
            // localEulerAngles and so lies in 0 to 360. An actor set to -30 degrees starts from
            // 330, and rotateTo(0) turns it back through 330 degrees, where a libGDX actor keeps
            // the unwrapped angle.
            start = actor.getRotation();
        }

        protected override void update(float percent)
        {
            actor.setRotation(start + (end - start) * percent);
        }
    }

    /// <summary>
    /// Changes the alpha through the actor's getColor/setColor.
    /// </summary>
    public class AlphaAction : TemporalAction
    {
        internal float end;
        private float start;

        protected override void begin()
        {
            start = actor.getColor().a;
        }

        protected override void update(float percent)
        {
            var c = actor.getColor();
            actor.setColor(c.r, c.g, c.b, start + (end - start) * percent);
        }
    }

    public class RunnableAction : Action
    {
        internal System.Action runnable;
        private bool ran;

        public override bool act(float delta)
        {
            if (!ran)
            {
                ran = true;
                runnable?.Invoke();
            }
            return true;
        }
    }

    /// <summary>
    /// Waits for the duration, then runs the wrapped action, if any, with the time left over.
    /// </summary>
    public class DelayAction : Action
    {
        internal float duration;
        internal Action action;
        private float time;

        public override void setActor(Actor actor)
        {
            base.setActor(actor);
            action?.setActor(actor);
        }

        public override bool act(float delta)
        {
            if (time < duration)
            {
                time += delta;
                if (time < duration)
                {
                    return false;
                }
                delta = time - duration;
            }
            return action == null || action.act(delta);
        }
    }

    /// <summary>
    /// Runs its actions one after another; the next one starts on the following act.
    /// </summary>
    public class SequenceAction : Action
    {
        internal readonly List<Action> actions = new List<Action>();
        private int index;

        public override void setActor(Actor actor)
        {
            base.setActor(actor);
            actions.ForEach(a => a.setActor(actor));
        }

        public override bool act(float delta)
        {
            if (index < actions.Count && actions[index].act(delta))
            {
                index++;
            }
            return index >= actions.Count;
        }
    }

    public class ParallelAction : Action
    {
        internal readonly List<Action> actions = new List<Action>();
        private readonly HashSet<Action> done = new HashSet<Action>();

        public override void setActor(Actor actor)
        {
            base.setActor(actor);
            actions.ForEach(a => a.setActor(actor));
        }

        public override bool act(float delta)
        {
            foreach (var a in actions)
            {
                if (!done.Contains(a) && a.act(delta))
                {
                    done.Add(a);
                }
            }
            return done.Count == actions.Count;
        }
    }

    /// <summary>
    /// Waits until every action the actor had when this one was added has finished, then runs the
    /// wrapped action.
    /// </summary>
    public class AfterAction : Action
    {
        internal Action action;
        private readonly List<Action> waitFor = new List<Action>();

        public override void setActor(Actor actor)
        {
            base.setActor(actor);
            waitFor.Clear();
            if (actor != null)
            {
                waitFor.AddRange(actor.getActions());
            }
            // The wrapped action gets its actor with no null check, so after needs a non-null
            // action; libGDX's DelegateAction passes the actor on only when it holds an action.
            action.setActor(actor);
        }

        public override bool act(float delta)
        {
            var current = actor.getActions();
            waitFor.RemoveAll(a => !current.Contains(a));
            return waitFor.Count == 0 && action.act(delta);
        }
    }

    public static class Actions
    {
        /// <summary>
        /// Each call makes a new instance, where libGDX takes it from a pool and returns it there
        /// when the action is removed from its actor.
        /// </summary>
        public static T action<T>() where T : Action, new()
        {
            return new T();
        }

        public static Action sequence(params Action[] actions)
        {
            var sequence = new SequenceAction();
            sequence.actions.AddRange(actions);
            return sequence;
        }

        public static Action parallel(params Action[] actions)
        {
            var parallel = new ParallelAction();
            parallel.actions.AddRange(actions);
            return parallel;
        }

        public static Action moveTo(float x, float y, float duration = 0, Interpolation interpolation = null)
        {
            var action = new MoveToAction();
            action.setPosition(x, y);
            action.setDuration(duration);
            action.setInterpolation(interpolation);
            return action;
        }

        public static Action moveBy(float amountX, float amountY, float duration = 0, Interpolation interpolation = null)
        {
            var action = new MoveByAction { amountX = amountX, amountY = amountY };
            action.setDuration(duration);
            action.setInterpolation(interpolation);
            return action;
        }

        public static Action scaleTo(float x, float y, float duration = 0, Interpolation interpolation = null)
        {
            var action = new ScaleToAction { endX = x, endY = y };
            action.setDuration(duration);
            action.setInterpolation(interpolation);
            return action;
        }

        public static Action rotateTo(float rotation, float duration = 0, Interpolation interpolation = null)
        {
            var action = new RotateToAction { end = rotation };
            action.setDuration(duration);
            action.setInterpolation(interpolation);
            return action;
        }

        public static Action alpha(float a, float duration = 0, Interpolation interpolation = null)
        {
            var action = new AlphaAction { end = a };
            action.setDuration(duration);
            action.setInterpolation(interpolation);
            return action;
        }

        public static Action fadeIn(float duration, Interpolation interpolation = null)
        {
            return alpha(1, duration, interpolation);
        }

        public static Action fadeOut(float duration, Interpolation interpolation = null)
        {
            return alpha(0, duration, interpolation);
        }

        public static Action delay(float duration, Action delayedAction = null)
        {
            return new DelayAction { duration = duration, action = delayedAction };
        }

        public static Action run(System.Action runnable)
        {
            return new RunnableAction { runnable = runnable };
        }

        public static Action after(Action action)
        {
            return new AfterAction { action = action };
        }
    }
}
