// Stand-in for Unity's engine (not Unity): coroutines, the yield instructions and AsyncOperation, run by the
// stand-in's player loop (yield null and timed waits resume after Update; WaitForEndOfFrame after the frame's hooks).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;
        readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_Until) return true;
                m_Until = -1;
                return false;
            }
        }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal string m_Method;
        internal Func<bool> m_Wait;
        internal bool m_EndOfFrame, m_Done;
        internal int m_ResumeFrame;
        internal Coroutine m_Child;
    }

    public partial class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;
        bool m_Done;
        public bool isDone => m_Done;
        public float progress { get; protected set; }
        /// <summary>Runs on completion; added after completion, it runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) value?.Invoke(this); else m_Completed += value; }
            remove => m_Completed -= value;
        }
        protected internal void Complete()
        {
            if (m_Done) return;
            m_Done = true; progress = 1f;
            var c = m_Completed; m_Completed = null;
            try { c?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public partial class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The coroutine scheduler of the stand-in's player loop.</summary>
    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();
        internal static bool s_InEndOfFrame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner, m_Routine = routine, m_Method = MethodName(routine) };
            s_Running.Add(c);
            Step(c);
            return c;
        }

        // Compiler-generated iterators are named "<Method>d__N".
        static string MethodName(IEnumerator e)
        {
            var n = e.GetType().Name;
            return n.StartsWith("<") && n.IndexOf('>') > 1 ? n.Substring(1, n.IndexOf('>') - 1) : n;
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (var c in s_Running.ToArray())
                if (c.m_Owner == (object)owner && !c.m_Done && match(c)) Finish(c);
        }

        static void Finish(Coroutine c)
        {
            c.m_Done = true;
            s_Running.Remove(c);
            if (c.m_Child != null && !c.m_Child.m_Done) Finish(c.m_Child);
        }

        static void Step(Coroutine c)
        {
            if (c.m_Done) return;
            if (!c.m_Owner) { Finish(c); return; }
            bool more;
            try { more = c.m_Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e, c.m_Owner); more = false; }
            if (!more) { Finish(c); return; }
            c.m_Wait = null; c.m_EndOfFrame = false; c.m_Child = null;
            c.m_ResumeFrame = Time.frameCount + 1;
            // A yielded WaitForFixedUpdate matches no case below, so it acts like yield null and
            // resumes after Update on the next frame. Unity resumes it after the next FixedUpdate.
            switch (c.m_Routine.Current)
            {
                case WaitForSeconds w:
                    double until = Time.timeAsDouble + w.m_Seconds;
                    c.m_Wait = () => Time.timeAsDouble >= until;
                    break;
                case WaitForEndOfFrame _:
                    c.m_EndOfFrame = true;
                    c.m_ResumeFrame = s_InEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                    break;
                case Coroutine other:
                    c.m_Wait = () => other.m_Done;
                    c.m_ResumeFrame = Time.frameCount;
                    break;
                case AsyncOperation op:
                    c.m_Wait = () => op.isDone;
                    c.m_ResumeFrame = Time.frameCount;
                    break;
                case IEnumerator nested:
                    var child = Start(c.m_Owner, nested);
                    c.m_Child = child;
                    c.m_Wait = () => child.m_Done;
                    break;
            }
        }

        /// <summary>Resumes the coroutines due in this phase (after Update, or at the end of the frame).</summary>
        internal static void Tick(bool endOfFrame)
        {
            s_InEndOfFrame = endOfFrame;
            foreach (var c in s_Running.ToArray())
            {
                if (c.m_Done || c.m_EndOfFrame != endOfFrame || Time.frameCount < c.m_ResumeFrame) continue;
                bool ready;
                try { ready = c.m_Wait == null || c.m_Wait(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); continue; }
                if (ready) Step(c);
            }
            s_InEndOfFrame = false;
        }
    }
}
