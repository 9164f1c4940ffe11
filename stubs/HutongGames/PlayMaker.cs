// Stand-in for the PlayMaker library (outside code): the state actions' base classes, the FSM
// variables, the attributes the actions carry, and a PlayMakerFSM component that hosts a state
// machine built in code. Only what the project's actions call, plus the host's own building API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    /// <summary>The action's menu category in the editor. Only marks.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActionCategoryAttribute : Attribute
    {
        public ActionCategoryAttribute(string category)
        {
        }
    }

    /// <summary>The field must be set in the editor. Only marks.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class RequiredFieldAttribute : Attribute
    {
    }

    /// <summary>The editor checks that the field's object has the component. Only marks.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CheckForComponentAttribute : Attribute
    {
        public CheckForComponentAttribute(Type type)
        {
        }
    }

    /// <summary>How the editor shows a field.</summary>
    public enum UIHint
    {
        FsmGameObject,
        FsmObject,
        FsmInt,
        FsmFloat
    }

    /// <summary>How the editor shows the field. Only marks.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class UIHintAttribute : Attribute
    {
        public UIHintAttribute(UIHint hint)
        {
        }
    }

    /// <summary>The kind of object the action works on, for the editor. Only marks.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ActionTargetAttribute : Attribute
    {
        public ActionTargetAttribute(Type objectType, string fieldName, bool allowPrefabs)
        {
        }
    }

    /// <summary>The type of object an FsmObject field accepts. Only marks.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ObjectTypeAttribute : Attribute
    {
        public ObjectTypeAttribute(Type objectType)
        {
        }
    }

    /// <summary>The editor shows a float field as a slider. Only marks.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class HasFloatSliderAttribute : Attribute
    {
        public HasFloatSliderAttribute(float minValue, float maxValue)
        {
        }
    }

    /// <summary>
    /// A value an action field holds. With UseVariable it stands for an FSM variable, which is None
    /// until a value is set.
    /// </summary>
    public abstract class NamedVariable
    {
        public string Name { get; set; }

        public bool UseVariable { get; set; }

        /// <summary>True when it uses a variable that holds no value.</summary>
        public bool IsNone => UseVariable && !HasValue;

        protected bool HasValue { get; set; }
    }

    /// <summary>A value of the type, or a variable holding one.</summary>
    public abstract class FsmVariable<T> : NamedVariable
    {
        private T value;

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                HasValue = true;
            }
        }
    }

    public class FsmBool : FsmVariable<bool>
    {
        public static implicit operator FsmBool(bool value) => new FsmBool { Value = value };
    }

    public class FsmInt : FsmVariable<int> { }

    public class FsmFloat : FsmVariable<float>
    {
        public static implicit operator FsmFloat(float value) => new FsmFloat { Value = value };
    }

    public class FsmColor : FsmVariable<Color> { }

    public class FsmGameObject : FsmVariable<GameObject> { }

    /// <summary>An engine object value or variable (an asset, a component).</summary>
    public class FsmObject : FsmVariable<UnityEngine.Object> { }

    /// <summary>Which game object an FsmOwnerDefault names.</summary>
    public enum OwnerOption
    {
        UseOwner,
        SpecifyGameObject
    }

    /// <summary>The FSM's own game object, or a specified one.</summary>
    public class FsmOwnerDefault
    {
        public OwnerOption OwnerOption { get; set; }

        public FsmGameObject GameObject { get; set; } = new FsmGameObject();
    }

    /// <summary>An event by name; it moves the FSM where the active state has a transition for it.</summary>
    public class FsmEvent
    {
        public FsmEvent(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// One step of a state: OnEnter when the state is entered, OnUpdate each frame until Finish,
    /// OnExit when the state is left.
    /// </summary>
    public abstract class FsmStateAction
    {
        /// <summary>The FSM running the action.</summary>
        public Fsm Fsm { get; internal set; }

        /// <summary>True once the action called Finish in the active state.</summary>
        public bool Finished { get; internal set; }

        internal string StateName { get; set; }

        /// <summary>Sets the fields to their defaults, as adding the action in the editor does.</summary>
        public virtual void Reset()
        {
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnExit()
        {
        }

        /// <summary>The editor's check of the fields; empty when nothing is wrong.</summary>
        public virtual string ErrorCheck()
        {
            return string.Empty;
        }

        /// <summary>Marks the action finished: it gets no more OnUpdate.</summary>
        public void Finish()
        {
            Finished = true;
        }

        public void Log(string text)
        {
            Debug.Log(Prefix() + text);
        }

        public void LogError(string text)
        {
            Debug.LogError(Prefix() + text);
        }

        private string Prefix()
        {
            return $"[{Fsm?.Name}:{StateName}] {GetType().Name}: ";
        }
    }

    /// <summary>An action on a component of a game object, which it looks up with UpdateCache.</summary>
    public abstract class ComponentAction<T> : FsmStateAction where T : Component
    {
        protected T cachedComponent;

        protected AudioSource audio => cachedComponent as AudioSource;

        /// <summary>Looks up the component on the object; false (logged as an error) when there is none.</summary>
        protected bool UpdateCache(GameObject go)
        {
            cachedComponent = go == null ? null : go.GetComponent<T>();
            if (cachedComponent == null)
            {
                LogError($"Missing component: {typeof(T).Name} on {(go == null ? "(no GameObject)" : go.name)}");
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A state machine of named states, each with its actions and its transitions by event name.
    /// The PlayMakerFSM component that owns it runs it.
    /// </summary>
    public class Fsm
    {
        /// <summary>The event a state sends itself once all its actions have finished.</summary>
        internal const string FinishedEventName = "FINISHED";

        private readonly PlayMakerFSM host;
        private readonly List<State> states = new List<State>();
        private State activeState;
        private int entryCount;

        internal Fsm(PlayMakerFSM host)
        {
            this.host = host;
        }

        public string Name { get; set; } = "FSM";

        internal string ActiveStateName => activeState?.Name;

        /// <summary>The FSM's own game object when the owner default is unset or says so, else the specified object.</summary>
        public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault)
        {
            if (ownerDefault == null || ownerDefault.OwnerOption == OwnerOption.UseOwner)
            {
                return host.gameObject;
            }
            return ownerDefault.GameObject?.Value;
        }

        /// <summary>
        /// Takes the active state's transition for the event at once: OnExit on its actions, then the
        /// new state is entered. A null event, or one without a transition, does nothing.
        /// </summary>
        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent == null || activeState == null || !host.isActiveAndEnabled)
            {
                return;
            }
            if (!activeState.Transitions.TryGetValue(fsmEvent.Name ?? string.Empty, out var target))
            {
                return;
            }
            foreach (var action in activeState.Actions)
            {
                action.OnExit();
            }
            Enter(target);
        }

        internal void AddState(string name, FsmStateAction[] actions)
        {
            foreach (var action in actions)
            {
                action.Fsm = this;
                action.StateName = name;
                action.Reset();
                FillEmptyVariables(action);
            }
            states.Add(new State(name, actions));
        }

        internal void AddTransition(string fromState, string eventName, string toState)
        {
            FindState(fromState).Transitions[eventName] = FindState(toState);
        }

        /// <summary>Enters the first state added.</summary>
        internal void Start()
        {
            if (states.Count > 0)
            {
                Enter(states[0]);
            }
        }

        /// <summary>OnUpdate for each unfinished action of the active state.</summary>
        internal void Update()
        {
            var state = activeState;
            if (state == null)
            {
                return;
            }
            var entry = entryCount;
            foreach (var action in state.Actions)
            {
                if (action.Finished)
                {
                    continue;
                }
                action.OnUpdate();
                if (entryCount != entry)
                {
                    return;
                }
            }
            SendFinishedWhenDone(state);
        }

        private void Enter(State state)
        {
            activeState = state;
            var entry = ++entryCount;
            foreach (var action in state.Actions)
            {
                action.Finished = false;
            }
            foreach (var action in state.Actions)
            {
                action.OnEnter();
                if (entryCount != entry)
                {
                    return;
                }
            }
            SendFinishedWhenDone(state);
        }

        private void SendFinishedWhenDone(State state)
        {
            if (state.Actions.All(a => a.Finished))
            {
                Event(new FsmEvent(FinishedEventName));
            }
        }

        private State FindState(string name)
        {
            return states.FirstOrDefault(s => s.Name == name)
                ?? throw new ArgumentException($"The FSM has no state named {name}.", nameof(name));
        }

        /// <summary>
        /// A variable field left null gets an empty variable, as the editor shows every variable field
        /// with a value.
        /// </summary>
        private static void FillEmptyVariables(FsmStateAction action)
        {
            foreach (var field in action.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (typeof(NamedVariable).IsAssignableFrom(field.FieldType) && field.GetValue(action) == null)
                {
                    field.SetValue(action, Activator.CreateInstance(field.FieldType));
                }
            }
        }

        /// <summary>A named state: its actions in order and its transitions by event name.</summary>
        private sealed class State
        {
            public State(string name, FsmStateAction[] actions)
            {
                Name = name;
                Actions = actions;
            }

            public string Name { get; }

            public FsmStateAction[] Actions { get; }

            public Dictionary<string, State> Transitions { get; } = new Dictionary<string, State>();
        }
    }
}

/// <summary>
/// The component that runs an FSM on its game object. The host builds it in code (states with their
/// actions, transitions); the first state added is entered on Start, and each Update runs the
/// active state's unfinished actions. Disabled or destroyed, it stops running.
/// </summary>
public class PlayMakerFSM : MonoBehaviour
{
    public PlayMakerFSM()
    {
        Fsm = new HutongGames.PlayMaker.Fsm(this);
    }

    public HutongGames.PlayMaker.Fsm Fsm { get; }

    /// <summary>The active state's name; null before Start.</summary>
    public string ActiveStateName => Fsm.ActiveStateName;

    /// <summary>Adds a state; each action is Reset as adding it in the editor does, then its fields may be set.</summary>
    public void AddState(string name, params HutongGames.PlayMaker.FsmStateAction[] actions)
    {
        Fsm.AddState(name, actions);
    }

    /// <summary>Adds a transition; the event name "FINISHED" is taken when all the state's actions have finished.</summary>
    public void AddTransition(string fromState, string eventName, string toState)
    {
        Fsm.AddTransition(fromState, eventName, toState);
    }

    public void SendEvent(string eventName)
    {
        Fsm.Event(new HutongGames.PlayMaker.FsmEvent(eventName));
    }

    private void Start()
    {
        Fsm.Start();
    }

    private void Update()
    {
        Fsm.Update();
    }
}
