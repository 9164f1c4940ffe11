// Stand-in for the Unity engine (outside code): coroutines and asynchronous operations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>Waits the given game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    /// <summary>
    /// Work that finishes on a later frame. The host polls every running operation on the main
    /// thread once a frame, before the scripts update, until it reports done.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private static readonly List<AsyncOperation> running = new();

        public AsyncOperation() => running.Add(this);

        public bool isDone { get; private set; }

        /// <summary>Called once a frame on the main thread; returns true once the work is done.</summary>
        protected virtual bool Poll() => true;

        internal static void PollAll()
        {
            foreach (var op in running.ToList())
            {
                if (!op.Poll()) continue;
                running.Remove(op);
                op.isDone = true;
            }
        }
    }

    /// <summary>A running coroutine: a stack of enumerators, the top one stepped once a frame.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> running = new();
        private readonly Stack<IEnumerator> stack = new();
        private object waitingFor;
        private float resumeAt;

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
        internal bool Done { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            stack.Push(routine);
            running.Add(this);
            Advance();
        }

        internal void Stop()
        {
            Done = true;
            running.Remove(this);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in running.Where(c => c.Owner == (object)owner).ToList()) c.Stop();
        }

        /// <summary>Resumes every coroutine whose wait is over.</summary>
        internal static void StepAll()
        {
            foreach (var c in running.ToList())
            {
                if (c.Done) continue;
                if (!c.Owner || !c.Owner.gameObject.activeInHierarchy)
                {
                    c.Stop();
                    continue;
                }
                var ready = c.waitingFor switch
                {
                    AsyncOperation op => op.isDone,
                    Coroutine inner => inner.Done,
                    WaitForSeconds => Time.time >= c.resumeAt,
                    _ => true,
                };
                if (ready) c.Advance();
            }
        }

        private void Advance()
        {
            waitingFor = null;
            while (!Done)
            {
                bool moved;
                try
                {
                    moved = stack.Peek().MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) Stop();
                    continue;
                }
                var current = stack.Peek().Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitingFor = current;
                if (current is WaitForSeconds wait) resumeAt = Time.time + wait.Seconds;
                return;
            }
        }
    }
}
