// Stand-in for Unity: coroutines and the yield instructions the game waits on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    /// <summary>
    /// Unity's AsyncOperation also has progress, priority, allowSceneActivation and a completed
    /// event; this stub offers only isDone, which stays false until engine code such as
    /// UnityWebRequest sets _isDone.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool _isDone;
        public bool isDone => _isDone;
    }

    /// <summary>A running coroutine: a stack of nested enumerators and what the top one waits on.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _resumeAt;

        internal MonoBehaviour Owner { get; }
        internal bool Finished { get; private set; }
        internal int LastStepFrame { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        internal void Stop()
        {
            Finished = true;
            _stack.Clear();
        }

        /// <summary>
        /// Only these wait kinds are recognised; anything else yielded, like null, counts as ready
        /// on the next check.
        /// </summary>
        internal bool Ready() => _wait switch
        {
            null => true,
            WaitForSeconds _ => Time.time >= _resumeAt,
            CustomYieldInstruction c => !c.keepWaiting,
            Coroutine c => c.Finished,
            AsyncOperation op => op.isDone,
            _ => true,
        };

        /// <summary>Runs the coroutine until its next wait (nested enumerators run inline).</summary>
        internal void MoveNext()
        {
            LastStepFrame = Engine.FrameCount;
            _wait = null;
            while (!Finished)
            {
                if (_stack.Count == 0) { Finished = true; return; }
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        _resumeAt = Time.time + w._seconds;
                        _wait = w;
                        return;
                    case CustomYieldInstruction c:
                        _wait = c;
                        return;
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.Finished) continue;
                        _wait = other;
                        return;
                    default:
                        _wait = top.Current;
                        return;
                }
            }
        }
    }
}
