/*
 * Exercises ClaraEventTrigger in a scene: each test spawns triggers with their serialized fields
 * set by name, fires them with raw string values, and checks two things. One is the per-instance
 * typed UnityEvents; the other is the static OnEventTriggered stream of target IDs. The fixture
 * subscribes to that static event in its constructor and unsubscribes in Dispose, so each instance
 * collects only the IDs raised during its own test. Other tests check the static ActiveTriggers
 * set and the text BuildContextDescription produces.
 */
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.ClaraContext;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Spaces.Tests.ClaraContext
{
    public class EventTriggerTests : SceneTest
    {
        /// <summary>
        /// Receives target IDs from the static event through the list's Add method group; Dispose
        /// must remove the same fired.Add so the delegates compare equal.
        /// </summary>
        private readonly List<string> fired = new();

        public EventTriggerTests() => ClaraEventTrigger.OnEventTriggered += fired.Add;

        public override void Dispose()
        {
            // Unsubscribing before the base teardown keeps a static handler from outliving this
            // instance and collecting IDs raised by later tests.
            ClaraEventTrigger.OnEventTriggered -= fired.Add;
            base.Dispose();
        }

        /// <summary>
        /// Wires the untyped listener and every typed listener into one list, so a test sees
        /// "fired" followed by whatever typed value got through; the asserts rely on that order.
        /// </summary>
        private ClaraEventTrigger Trigger(string eventName, ClaraEventParameterType type, List<object> received)
        {
            var onTriggered = new UnityEvent();
            onTriggered.AddListener(() => received.Add("fired"));
            var ints = new ClaraIntEvent();
            ints.AddListener(v => received.Add(v));
            var floats = new ClaraFloatEvent();
            floats.AddListener(v => received.Add(v));
            var strings = new ClaraStringEvent();
            strings.AddListener(v => received.Add(v));
            var bools = new ClaraBoolEvent();
            bools.AddListener(v => received.Add(v));
            return Spawn<ClaraEventTrigger>(eventName, null, ("eventName", eventName), ("parameterType", type),
                ("onTriggered", onTriggered), ("onTriggeredInt", ints), ("onTriggeredFloat", floats),
                ("onTriggeredString", strings), ("onTriggeredBool", bools));
        }

        [Fact]
        public void TriggerPassesItsTypedValueAndRaisesItsTargetId()
        {
            var received = new List<object>();
            // The expected ID "Set_Dimmer" shows that spaces in the event name become underscores.
            // The parsed 0.75 reaches only the float listener.
            var dimmer = Trigger("Set Dimmer", ClaraEventParameterType.Float, received);

            dimmer.Trigger("0.75");

            Assert.Equal(new object[] { "fired", 0.75f }, received);
            Assert.Equal(new[] { "Set_Dimmer" }, fired);
        }

        /// <summary>
        /// None passes no value at all, and a null raw string still hands String an empty string.
        /// Bool trims surrounding space, reads "Yes" as true and reads "0" as false.
        /// </summary>
        [Theory]
        [InlineData(ClaraEventParameterType.None, null, new object[] { "fired" })]
        [InlineData(ClaraEventParameterType.Int, "-3", new object[] { "fired", -3 })]
        [InlineData(ClaraEventParameterType.String, null, new object[] { "fired", "" })]
        [InlineData(ClaraEventParameterType.Bool, " Yes ", new object[] { "fired", true })]
        [InlineData(ClaraEventParameterType.Bool, "0", new object[] { "fired", false })]
        public void EachParameterTypeParsesItsValue(ClaraEventParameterType type, string raw, object[] expected)
        {
            var received = new List<object>();
            Trigger("Switch", type, received).Trigger(raw);

            Assert.Equal(expected, received);
            // Warnings must stay empty, so each of these inputs counts as a successful parse.
            Assert.Empty(Warnings);
        }

        /// <summary>
        /// "1.5" is not an int, "abc" is not a float, and a blank string is not a bool; each must
        /// still raise the untyped event and the static ID.
        /// </summary>
        [Theory]
        [InlineData(ClaraEventParameterType.Int, "1.5")]
        [InlineData(ClaraEventParameterType.Float, "abc")]
        [InlineData(ClaraEventParameterType.Bool, " ")]
        public void ABadValueWarnsAndTheTriggerStillFires(ClaraEventParameterType type, string raw)
        {
            var received = new List<object>();
            Trigger("Switch", type, received).Trigger(raw);

            // Only "fired" is expected, so a failed parse skips the typed listener instead of
            // passing it a default value.
            Assert.Equal(new object[] { "fired" }, received);
            Assert.Equal(new[] { "Switch" }, fired);
            Assert.Contains(Warnings, w => w.StartsWith("[ClaraEventTrigger] 'Switch': could not parse"));
        }

        [Fact]
        public void ActiveTriggersFollowEnableDisableAndActiveInContext()
        {
            // Door is enabled and in context; Lamp is enabled but not in context, so it stays out
            // of the set.
            var door = Spawn<ClaraEventTrigger>("Door", null, ("activeInContext", true));
            var lamp = Spawn<ClaraEventTrigger>("Lamp");
            Assert.Contains(door, ClaraEventTrigger.ActiveTriggers);
            Assert.DoesNotContain(lamp, ClaraEventTrigger.ActiveTriggers);

            // Membership needs both conditions: turning ActiveInContext on while disabled must not
            // add the door, and re-enabling it must.
            door.enabled = false;
            Assert.DoesNotContain(door, ClaraEventTrigger.ActiveTriggers);
            door.ActiveInContext = true;
            Assert.DoesNotContain(door, ClaraEventTrigger.ActiveTriggers);
            door.enabled = true;
            lamp.ActiveInContext = true;
            // Both sides are sorted by name because the enumeration order of ActiveTriggers is not
            // part of the contract checked here.
            Assert.Equal(new[] { door, lamp }.OrderBy(t => t.name), ClaraEventTrigger.ActiveTriggers.OrderBy(t => t.name));

            lamp.ActiveInContext = false;
            Assert.DoesNotContain(lamp, ClaraEventTrigger.ActiveTriggers);
        }

        [Fact]
        public void ContextDescriptionNamesTheValueType()
        {
            var door = Spawn<ClaraEventTrigger>("Door", null, ("eventName", "Open Door"), ("parameterType", ClaraEventParameterType.Int), ("description", "Opens it by degrees."));
            var bell = Spawn<ClaraEventTrigger>("Bell");

            // The full form is event name, ID with spaces replaced, a "[value: int]" tag for a
            // typed parameter, then the description after a colon. With no type and no description
            // only "Name (ID: X)" is left.
            Assert.Equal("Open Door (ID: Open_Door) [value: int]: Opens it by degrees.", door.BuildContextDescription());
            Assert.Equal("Bell (ID: Bell)", bell.BuildContextDescription());
        }
    }
}
