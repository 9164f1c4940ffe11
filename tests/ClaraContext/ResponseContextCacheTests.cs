/*
 * Checks the static ClaraResponseContextCache: stored context strings come back under generated
 * keys, the entry count is bounded by LruCapacity with least-recently-used eviction, and a scene
 * reset empties it. ClearAll in the constructor removes entries left by earlier tests.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Melritec.Spaces.ClaraContext;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.ClaraContext
{
    public class ResponseContextCacheTests : SceneTest
    {
        public ResponseContextCacheTests() => ClaraResponseContextCache.ClearAll();

        [Fact]
        public void StoresUnderFreshKeysAndReadsThemBack()
        {
            var key = ClaraResponseContextCache.Store("world: lab", "lab");

            // Keys are "ss_" followed by eight lowercase hex digits.
            Assert.Matches(new Regex("^ss_[0-9a-f]{8}$"), key);
            Assert.True(ClaraResponseContextCache.TryGet(key, out var context));
            Assert.Equal("world: lab", context);
            // A miss returns false and sets the out value to null.
            Assert.False(ClaraResponseContextCache.TryGet("ss_00000000", out context));
            Assert.Null(context);
            Assert.Equal((key, "lab"), ClaraResponseContextCache.List().Single());
        }

        [Fact]
        public void EvictsTheLeastRecentlyUsedPastCapacity()
        {
            var keys = Enumerable.Range(0, ClaraResponseContextCache.LruCapacity).Select(i => ClaraResponseContextCache.Store($"c{i}", null)).ToList();
            // Reading keys[0] makes it the most recently used, so the Store past capacity must
            // evict keys[1], the oldest entry not touched since.
            ClaraResponseContextCache.TryGet(keys[0], out _);

            ClaraResponseContextCache.Store("newest", null);

            Assert.Equal(ClaraResponseContextCache.LruCapacity, ClaraResponseContextCache.Count);
            Assert.True(ClaraResponseContextCache.TryGet(keys[0], out _));
            Assert.False(ClaraResponseContextCache.TryGet(keys[1], out _));
        }

        [Fact]
        public void ASceneUnloadClearsEverything()
        {
            ClaraResponseContextCache.Store("world: lab", null);

            // Reset stands in for a scene unload here; the cache must empty itself in response.
            EngineHost.Reset();

            Assert.Equal(0, ClaraResponseContextCache.Count);
        }
    }
}
