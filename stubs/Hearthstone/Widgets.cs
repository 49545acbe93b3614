// Stand-in for the Hearthstone client's widget system (Hearthstone.UI: WidgetInstance,
// WidgetTemplate, VisualController, Clickable, Card), written for this project. A
// WidgetInstance names a widget asset; the asset's object tree (ClientAssets) is made under it
// on the frame after it is asked for, as the client's asynchronous load does, and then its
// ready listeners are called. Data models bound to a widget are held and handed to the parts
// that show them (a Card makes the card's actor). Events sent to a widget go to its visual
// controllers, and a click on a clickable runs the actions of its state of that name.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hearthstone.UI
{
    /// <summary>A data model that widgets bind to show.</summary>
    public interface IDataModel
    {
    }

    /// <summary>The asset a widget instance makes, by its asset string ("Name.prefab:guid").</summary>
    [Serializable]
    public class WeakAssetReference
    {
        public string AssetString;

        public WeakAssetReference(string assetString)
        {
            AssetString = assetString;
        }
    }

    public partial class WidgetInstance : MonoBehaviour
    {
        public enum LoadingPolicy
        {
            Default,
        }

        private static readonly List<WidgetInstance> s_loading = new List<WidgetInstance>();

        private WeakAssetReference m_widgetTemplate;
        private WidgetTemplate m_widget;
        private bool m_isReady;
        private bool m_hidden;
        private bool m_failed;
        private readonly List<KeyValuePair<Action<object>, object>> m_readyListeners = new List<KeyValuePair<Action<object>, object>>();
        private readonly List<IDataModel> m_dataModels = new List<IDataModel>();

        /// <summary>A new widget instance of the asset. Its tree is made at the asset loader's
        /// next update, then its ready listeners are called.</summary>
        public static WidgetInstance Create(string prefabPath, bool loadSynchronously = false, LoadingPolicy loadingPolicy = LoadingPolicy.Default)
        {
            var go = new GameObject("WidgetInstance");
            var instance = go.AddComponent<WidgetInstance>();
            instance.m_widgetTemplate = new WeakAssetReference(prefabPath);
            s_loading.Add(instance);
            return instance;
        }

        // Called once a frame by the asset loader: every widget asked for since the last frame
        // is made now.
        internal static void LoadPending()
        {
            if (s_loading.Count == 0) return;
            var pending = s_loading.ToArray();
            s_loading.Clear();
            foreach (var instance in pending)
            {
                if (instance != null) instance.Load();
            }
        }

        public WidgetTemplate Widget => m_widget;

        public bool IsChangingStates => m_widget != null && m_widget.IsChangingStates;

        public bool HasPendingActions => !m_isReady && !m_failed;

        private void Load()
        {
            if (m_isReady || m_failed) return;
            var asset = m_widgetTemplate?.AssetString;
            var tree = ClientAssets.Build(asset);
            m_widget = tree != null ? tree.GetComponent<WidgetTemplate>() : null;
            if (m_widget == null)
            {
                if (tree != null) Destroy(tree);
                m_failed = true;
                Console.Error.WriteLine("WidgetInstance: no widget asset " + asset);
                return;
            }
            tree.transform.SetParent(transform, false);
            LayerUtils.SetLayer(tree, gameObject.layer);
            // A widget is ready once the widgets nested in it are: they are made with it.
            foreach (var nested in tree.GetComponentsInChildren<WidgetInstance>(true))
            {
                s_loading.Remove(nested);
                nested.Load();
            }
            foreach (var model in m_dataModels)
            {
                m_widget.BindDataModel(model);
            }
            tree.SetActive(!m_hidden);
            // The widget starts in its first state, as its asset says.
            if (!string.IsNullOrEmpty(m_widget.m_initialState)) m_widget.TriggerEvent(m_widget.m_initialState);
            m_isReady = true;
            foreach (var pair in m_readyListeners.ToArray())
            {
                pair.Key(pair.Value);
            }
            m_readyListeners.Clear();
        }

        public void RegisterReadyListener(Action<object> listener, object payload = null, bool callImmediatelyIfReady = true)
        {
            if (listener == null) return;
            if (m_isReady)
            {
                if (callImmediatelyIfReady) listener(payload);
                return;
            }
            m_readyListeners.Add(new KeyValuePair<Action<object>, object>(listener, payload));
        }

        /// <summary>Binds the model to the whole widget; one model of each type, the last wins.</summary>
        public void BindDataModel(IDataModel model)
        {
            if (model == null) return;
            m_dataModels.RemoveAll(m => m.GetType() == model.GetType());
            m_dataModels.Add(model);
            if (m_widget != null) m_widget.BindDataModel(model);
        }

        /// <summary>Sends the event to the widget's visual controllers.</summary>
        public void TriggerEvent(string eventName)
        {
            if (m_widget != null) m_widget.TriggerEvent(eventName);
        }

        public void Show()
        {
            m_hidden = false;
            if (m_widget != null) m_widget.gameObject.SetActive(true);
        }

        public void Hide()
        {
            m_hidden = true;
            if (m_widget != null) m_widget.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            s_loading.Remove(this);
        }
    }

    /// <summary>The root of a widget asset's tree.</summary>
    public partial class WidgetTemplate : MonoBehaviour
    {
        // The event the widget takes when it has been made, if any.
        public string m_initialState;
        private bool m_changingStates;

        public bool IsChangingStates => m_changingStates;

        public void BindDataModel(IDataModel model)
        {
            BindDataModel(model, gameObject, true, false);
        }

        /// <summary>Binds the model to the target and, when propagating, to the parts under it
        /// that show a model of its type (a card slot shows a card model). False when the target
        /// is not part of this widget.</summary>
        public bool BindDataModel(IDataModel model, GameObject target, bool propagateToChildren, bool overrideChildDataModels)
        {
            if (model == null || target == null) return false;
            if (target != gameObject && !target.transform.IsChildOf(transform)) return false;
            var parts = propagateToChildren ? target.GetComponentsInChildren<IBindable>(true) : target.GetComponents<IBindable>();
            foreach (var part in parts)
            {
                part.Bind(model, target, target == gameObject);
            }
            return true;
        }

        /// <summary>The visual controllers under the widget take the event, each switching to
        /// its state of that name.</summary>
        public void TriggerEvent(string eventName)
        {
            m_changingStates = true;
            try
            {
                foreach (var controller in GetComponentsInChildren<VisualController>(true))
                {
                    controller.SetState(eventName);
                }
            }
            finally
            {
                m_changingStates = false;
            }
        }
    }

    /// <summary>A part of a widget that shows a bound data model.</summary>
    internal interface IBindable
    {
        // atWidgetRoot: the model was bound to the whole widget rather than to a part of it.
        void Bind(IDataModel model, GameObject target, bool atWidgetRoot);
    }

    /// <summary>A state of a controller or clickable: its name and the actions it runs.</summary>
    [Serializable]
    public class State
    {
        public string m_name;
        public List<StateAction> m_actions = new List<StateAction>();

        public State(string name)
        {
            m_name = name;
        }
    }

    [Serializable]
    public class StateAction
    {
        public string m_description;
        private readonly Action m_run;

        public StateAction(string description, Action run)
        {
            m_description = description;
            m_run = run;
        }

        public void Run() => m_run?.Invoke();
    }

    [Serializable]
    public class StateCollection
    {
        public List<State> m_states = new List<State>();

        public State Get(string name)
        {
            foreach (var state in m_states)
            {
                if (state.m_name == name) return state;
            }
            return null;
        }

        public State GetOrAdd(string name)
        {
            var state = Get(name);
            if (state == null)
            {
                state = new State(name);
                m_states.Add(state);
            }
            return state;
        }
    }

    /// <summary>Switches a widget's look by state: each state's actions run when it is entered.</summary>
    public partial class VisualController : MonoBehaviour
    {
        public string Label;
        private StateCollection m_stateCollection = new StateCollection();

        public void AddAction(string state, string description, Action run)
        {
            m_stateCollection.GetOrAdd(state).m_actions.Add(new StateAction(description, run));
        }

        /// <summary>Enters the state; false when the controller has no state of that name.</summary>
        public bool SetState(string stateName)
        {
            var state = m_stateCollection.Get(stateName);
            if (state == null) return false;
            foreach (var action in state.m_actions.ToArray())
            {
                action.Run();
            }
            return true;
        }
    }

    /// <summary>A widget's clickable: the element's press, release and rollovers run the
    /// actions of its states "pressed", "released", "rollover" and "rollout".</summary>
    public partial class Clickable : MonoBehaviour
    {
        private StateCollection m_stateCollection = new StateCollection();
        private PegUIElement m_element;

        public void AddAction(string state, string description, Action run)
        {
            m_stateCollection.GetOrAdd(state).m_actions.Add(new StateAction(description, run));
        }

        private void Awake()
        {
            m_element = GetComponent<PegUIElement>();
            if (m_element == null) return;
            m_element.AddEventListener(UIEventType.PRESS, e => Run("pressed"));
            m_element.AddEventListener(UIEventType.RELEASE, e => Run("released"));
            m_element.AddEventListener(UIEventType.ROLLOVER, e => Run("rollover"));
            m_element.AddEventListener(UIEventType.ROLLOUT, e => Run("rollout"));
        }

        private void Run(string stateName)
        {
            var state = m_stateCollection.Get(stateName);
            if (state == null) return;
            foreach (var action in state.m_actions.ToArray())
            {
                action.Run();
            }
        }
    }
}
