// Stand-in for Unity's coroutines (headless): a coroutine runs to its first yield at once, then resumes after each
// frame's Update once what it yields is over (null/0: a frame, WaitForSeconds: scaled time, WaitUntil, a nested
// IEnumerator or Coroutine, an AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal bool done;
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        float until;
        int frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Resume()
        {
            if (done || frame == Time.frameCount) return;
            bool ready = wait is WaitForSeconds ? Time.time >= until
                : wait is Coroutine c ? c.done
                : wait is AsyncOperation a ? a.isDone
                : true;
            if (ready) Step();
        }

        internal void Step()
        {
            frame = Time.frameCount;
            try
            {
                while (stack.Count > 0 && !done)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    wait = top.Current;
                    if (wait is IEnumerator e)
                    {
                        stack.Push(e);
                        continue;
                    }
                    if (wait is WaitForSeconds s) until = Time.time + s.seconds;
                    return;
                }
            }
            catch (Exception e)
            {
                stack.Clear();
                Host.Fail(e);
            }
            done = true;
            owner.routines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext() { return keepWaiting; }

        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        internal readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }

        public override bool keepWaiting { get { return !predicate(); } }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal string scene;

        public bool isDone { get; protected internal set; }

        public float progress { get; protected internal set; }

        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed;

        protected internal void Complete()
        {
            progress = 1f;
            isDone = true;
            completed?.Invoke(this);
        }

        internal virtual void Tick()
        {
            if (progress < 0.9f)
            {
                progress = Mathf.Min(0.9f, progress + 0.3f);
                return;
            }
            if (!allowSceneActivation) return;
            Host.LoadScene(scene);
            Complete();
        }
    }
}
