/*
 * Tests how a context provider describes itself and derives its target ID from its display name.
 * Each test first clears the provider's cached aggregator, so state from an earlier test does not
 * carry over. IDs fold separators into underscores and fall back to "Unknown" when nothing is
 * left. Duplicate names among active providers are numbered.
 */
using Melritec.Spaces.ClaraContext;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.ClaraContext
{
    public class ContextProviderTests : SceneTest
    {
        public ContextProviderTests() => ClaraContextProvider.ClearCachedAggregator();

        [Fact]
        public void DescribesItselfUnderAnIdFoldedFromItsDisplayName()
        {
            var light = Spawn<ClaraContextProvider>("Switch", null, ("displayName", "Light Switch — Test UI"), ("description", "Turns the lamp on."));
            var plain = Spawn<ClaraContextProvider>("Door (1)");

            // The dash and its spaces collapse to one underscore. Without a display name the
            // GameObject name "Door (1)" is used, and without a description the text ends after
            // the ID.
            Assert.Equal("Light Switch — Test UI (ID: Light_Switch_Test_UI): Turns the lamp on.", light.BuildContextDescription());
            Assert.Equal("Door (1) (ID: Door_1)", plain.BuildContextDescription());
        }

        [Theory]
        [InlineData(" A, b!", "A_b")]
        [InlineData("!!!", "Unknown")]
        public void SeparatorsFoldAndNothingLeftIsUnknown(string displayName, string expected)
        {
            var provider = Spawn<ClaraContextProvider>("Object", null, ("displayName", displayName));

            Assert.Equal(expected, provider.TargetId);
        }

        [Fact]
        public void DuplicatesAreNumberedInHierarchyOrderAndInactiveOnesAreNot()
        {
            var room = new GameObject("Room").transform;
            var second = Spawn<ClaraContextProvider>("B", room, ("displayName", "Lamp"));
            var first = Spawn<ClaraContextProvider>("A", null, ("displayName", "Lamp"));
            var hidden = Spawn<ClaraContextProvider>("C", null, ("displayName", "Lamp"));
            hidden.gameObject.SetActive(false);

            // A at the root gets 1 and B under Room gets 2. The inactive C keeps the bare name.
            Assert.Equal("Lamp1", first.TargetId);
            Assert.Equal("Lamp2", second.TargetId);
            Assert.Equal("Lamp", hidden.TargetId);

            second.gameObject.SetActive(false);
            // Once only one active Lamp remains, it loses its number.
            Assert.Equal("Lamp", first.TargetId);

            second.gameObject.SetActive(true);
            // A provider named "Lamp1" keeps that ID, and the two Lamps are renumbered 2 and 3
            // around it.
            var other = Spawn<ClaraContextProvider>("D", null, ("displayName", "Lamp1"));
            Assert.Equal("Lamp1", other.TargetId);
            Assert.Equal("Lamp2", first.TargetId);
            Assert.Equal("Lamp3", second.TargetId);
        }
    }
}
