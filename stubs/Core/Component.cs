// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour and the coroutine/yield types. Not the engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal bool awake, live, startCalled;
        internal int order;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        internal virtual bool IsOn => true;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        /// <summary>
        /// Brings the messages in line with the state: Awake on first activation (deferred while a scene is built),
        /// then OnEnable/OnDisable as enabled and active in hierarchy change; coroutines stop on deactivation.
        /// </summary>
        internal void Sync()
        {
            if (destroyed || !awake && Engine.building) return;
            if (!awake && gameObject.activeInHierarchy)
            {
                awake = true;
                Engine.Send(this, "Awake");
            }
            bool want = awake && IsOn && gameObject.activeInHierarchy && !destroyed;
            if (want != live)
            {
                live = want;
                Engine.Send(this, want ? "OnEnable" : "OnDisable");
            }
            if (!gameObject.activeInHierarchy && this is MonoBehaviour m) m.StopAllCoroutines();
        }
    }

    public class Behaviour : Component
    {
        internal bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                Sync();
            }
        }

        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;

        internal override bool IsOn => on;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Engine.routines) if (ReferenceEquals(c.owner, this)) c.done = true;
        }

        /// <summary>Calls the named method after <paramref name="time"/> seconds of scaled time.</summary>
        public void Invoke(string methodName, float time) => Engine.invokes.Add((this, methodName, Time.now + time));

        /// <summary>
        /// Only the overload with a name exists here; Unity also has a parameterless CancelInvoke
        /// that cancels every invoke on the behaviour.
        /// </summary>
        public void CancelInvoke(string methodName) =>
            Engine.invokes.RemoveAll(i => ReferenceEquals(i.owner, this) && i.name == methodName);
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object wait;
        internal double until;
        internal int frame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>Yielded as a nested enumerator: the coroutine waits while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float waitTime;
        private double until = -1;

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public override bool keepWaiting
        {
            get
            {
                // Time.real here is the sum of the frame steps passed to Engine.Step, not the
                // clock as in Unity. So a realtime wait lasts a fixed number of simulated frames
                // at any time scale.
                if (until < 0) until = Time.real + waitTime;
                if (Time.real < until) return true;
                until = -1;
                return false;
            }
        }
    }
}
