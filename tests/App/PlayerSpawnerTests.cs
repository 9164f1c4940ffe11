/*
 * Checks that the player spawner sends a rig that has dropped far below the scene to a spawn
 * location, or else to a recorded pose or the origin, and zeroes the rig controller's velocity.
 * Each test first steps the engine once so the spawner, rig manager and rig start up. It then
 * moves the rig to y = -150 and steps again so the spawner reacts on that frame.
 */
using System.Linq;
using Melritec.Spaces;
using Melritec.Spaces.PlayerMovement;
using Melritec.Spaces.PlayerRig;
using Pritatec.Teleporter;
using UnityEngine;
using Xunit;

namespace Spaces.Tests.App
{
    public class PlayerSpawnerTests : SceneTest
    {
        /// <summary>
        /// Two distinct markers; the asserts accept either one, since which marker the spawner
        /// picks is not checked.
        /// </summary>
        private readonly Vector3[] spawnPoints = { new(5f, 0f, 0f), new(-5f, 0f, 2f) };

        private void SpawnLocations()
        {
            foreach (var point in spawnPoints)
            {
                new GameObject("Spawn").AddComponent<PlayerSpawnLocation>().transform.position = point;
            }
        }

        /// <summary>A desktop rig with its player controller (moving), picked by the rig manager.</summary>
        private SpacesPlayerRig Rig(bool teleporter = false, bool characterController = false)
        {
            var rig = Spawn<SpacesPlayerRig>("Desktop Rig");
            var body = rig.gameObject.AddComponent<SpacesDesktopPlayerController>();
            // A downward speed of 30 units per second, so a velocity reset to zero after the
            // respawn can be seen rather than being true from the start.
            body.velocity = new Vector3(0f, -30f, 0f);
            if (teleporter) new GameObject("Teleporter").AddComponent<Teleporter>().transform.SetParent(rig.transform);
            if (characterController) rig.gameObject.AddComponent<CharacterController>();
            // The manager is created before the spawner, with the rig set in its desktopRig field.
            Spawn<SpacesRigManager>("Rigs", null, ("desktopRig", rig));
            Spawn<PlayerSpawner>("Spawner");
            return rig;
        }

        private static Vector3 Velocity(SpacesPlayerRig rig) => rig.GetComponent<SpacesDesktopPlayerController>().velocity;

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(false, false)]
        public void AFallenRigGoesToASpawnLocationAtRest(bool teleporter, bool characterController)
        {
            SpawnLocations();
            var rig = Rig(teleporter, characterController);
            // The first step lets the components start before the fall is staged.
            EngineHost.Step(0.02f);

            rig.transform.position = new Vector3(0f, -150f, 0f);
            EngineHost.Step(0.02f);

            Assert.Contains(rig.transform.position, spawnPoints);
            Assert.Equal(Vector3.zero, Velocity(rig));
            Assert.Contains("Player fell below respawn height threshold, moving back to start position.", Warnings);
            // When a CharacterController is present, it must be enabled again after the rig is
            // moved.
            if (characterController) Assert.True(rig.GetComponent<CharacterController>().enabled);
        }

        [Fact]
        public void WithoutSpawnLocationsTheRigGoesToItsLastPoseOrTheOrigin()
        {
            var rig = Rig();
            var spawner = Object.FindObjectOfType<PlayerSpawner>();
            EngineHost.Step(0.02f);

            rig.transform.position = new Vector3(3f, -150f, 3f);
            EngineHost.Step(0.02f);
            Assert.Equal(Vector3.zero, rig.transform.position);
            Assert.Contains("Could not find any PlayerSpawnLocations. Falling back to origin.", Warnings);

            // A recorded pose takes the place of the origin fallback, as the next fall shows: the
            // rig lands at (1, 2, 3) at rest.
            spawner.RecordSpawnPose(new Pose(new Vector3(1f, 2f, 3f), Quaternion.identity));
            rig.transform.position = new Vector3(3f, -150f, 3f);
            EngineHost.Step(0.02f);
            Assert.Equal(new Vector3(1f, 2f, 3f), rig.transform.position);
            Assert.Equal(Vector3.zero, Velocity(rig));
        }

        [Fact]
        public void WithoutARigManagerTheLocalPlayerIsMoved()
        {
            SpawnLocations();
            var player = new GameObject("Local Player").transform;
            // With no rig manager, the spawner moves the transform given in its localPlayer field.
            // SetPlayerToStartPosition is called directly, without waiting for a fall.
            var spawner = Spawn<PlayerSpawner>("Spawner", null, ("localPlayer", player));

            spawner.SetPlayerToStartPosition();

            Assert.Contains(player.position, spawnPoints);
            Assert.Equal(player.position, spawner.LastPlayerSpawnPose.position);
        }
    }
}
