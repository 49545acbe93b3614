// Stand-in for Unity's MonoBehaviour, written for this project: the script callbacks (found by
// name through reflection, as Unity finds them) and the coroutine calls. FrameLoop drives the
// per-frame callbacks through the internal Run* methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Every live behaviour in creation order: the order the frame loop calls them in.
        private static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();

        private static readonly Dictionary<Type, Callbacks> s_Callbacks = new Dictionary<Type, Callbacks>();

        private bool m_Awoken;
        private bool m_EnableCalled;
        private bool m_Started;
        private List<Coroutine> m_Coroutines = new List<Coroutine>();

        // ---- Coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine, null);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.Owner == this) routine.End(false);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in m_Coroutines.ToArray()) c.End(false);
        }

        internal void AddCoroutine(Coroutine c)
        {
            m_Coroutines.Add(c);
        }

        internal void RemoveCoroutine(Coroutine c)
        {
            m_Coroutines.Remove(c);
        }

        // ---- Lifecycle, called by GameObject/Transform ----

        internal override void OnAttached()
        {
            s_All.Add(this);
        }

        internal override void OnDetached()
        {
            s_All.Remove(this);
            StopAllCoroutines();
        }

        // Awake once, the first time the object is active; OnEnable each time it becomes active
        // and enabled.
        internal override void OnActivate()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Call(Find().Awake);
                if (!IsAlive || !gameObject.activeInHierarchy) return;
            }
            EnableIfDue();
        }

        // Deactivating the object stops its coroutines, as in Unity; disabling the script alone does not.
        internal override void OnDeactivate()
        {
            m_EnableCalled = false;
            StopAllCoroutines();
        }

        internal override void OnEnabledChanged()
        {
            if (!m_Awoken || gameObject == null || !gameObject.activeInHierarchy) return;
            EnableIfDue();
            if (!enabled) m_EnableCalled = false;
        }

        private void EnableIfDue()
        {
            if (enabled && !m_EnableCalled)
            {
                m_EnableCalled = true;
                Call(Find().OnEnable);
            }
        }

        // Unity calls OnDestroy only on scripts that were awoken.
        internal override void OnDestroying()
        {
            if (m_Awoken) Call(Find().OnDestroy);
        }

        internal override void ResetClonedState()
        {
            m_Awoken = false;
            m_EnableCalled = false;
            m_Started = false;
            m_Coroutines = new List<Coroutine>();
        }

        // ---- The frame loop's calls ----

        // Start runs once, before the first Update, for each awoken, active and enabled script.
        internal static void RunStarts()
        {
            foreach (var b in s_All.ToArray())
            {
                if (b.m_Started || !b.m_Awoken || !b.IsAlive || !b.isActiveAndEnabled) continue;
                b.m_Started = true;
                b.Call(b.Find().Start);
            }
        }

        internal static void RunUpdates()
        {
            RunEach(c => c.Update);
        }

        // One IMGUI event: Event.current is set before each handler, since a handler may replace it.
        internal static void RunOnGUI(Event e)
        {
            foreach (var b in s_All.ToArray())
            {
                var method = b.Find().OnGUI;
                if (method == null || !b.IsAlive || !b.m_Started || !b.isActiveAndEnabled) continue;
                // Unity resets the GUI state (matrix, colours, skin) for every OnGUI call.
                GUI.BeginOnGUI();
                Event.current = e;
                b.Call(method);
            }
        }

        internal static void RunApplicationQuit()
        {
            foreach (var b in s_All.ToArray())
            {
                if (b.IsAlive && b.gameObject.activeInHierarchy) b.Call(b.Find().OnApplicationQuit);
            }
        }

        private static void RunEach(Func<Callbacks, MethodInfo> pick)
        {
            foreach (var b in s_All.ToArray())
            {
                var method = pick(b.Find());
                if (method == null || !b.IsAlive || !b.m_Started || !b.isActiveAndEnabled) continue;
                b.Call(method);
            }
        }

        // An exception in a callback is logged and the frame goes on, as in Unity.
        private object Call(MethodInfo method)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            return null;
        }

        private Callbacks Find()
        {
            var type = GetType();
            if (!s_Callbacks.TryGetValue(type, out var callbacks))
            {
                callbacks = new Callbacks(type);
                s_Callbacks[type] = callbacks;
            }
            return callbacks;
        }

        // The script's message methods, of any visibility, declared on its class or a base class
        // below MonoBehaviour, taking no parameters.
        private sealed class Callbacks
        {
            public readonly MethodInfo Awake, OnEnable, Start, Update, OnGUI, OnDestroy, OnApplicationQuit;

            public Callbacks(Type type)
            {
                Awake = Lookup(type, "Awake");
                OnEnable = Lookup(type, "OnEnable");
                Start = Lookup(type, "Start");
                Update = Lookup(type, "Update");
                OnGUI = Lookup(type, "OnGUI");
                OnDestroy = Lookup(type, "OnDestroy");
                OnApplicationQuit = Lookup(type, "OnApplicationQuit");
            }

            private static MethodInfo Lookup(Type type, string name)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m != null) return m;
                }
                return null;
            }
        }
    }
}
