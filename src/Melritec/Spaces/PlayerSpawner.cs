/*
 * Keeps the player inside the world by checking the player rig's height every LateUpdate and, once
 * it is at or below a threshold, moving the player to a randomly chosen PlayerSpawnLocation. When
 * the scene has no spawn locations, the player goes to the last recorded spawn pose, or to the
 * origin if none was recorded. Otherwise the move uses the current rig's Teleporter, or sets the
 * transform directly with any CharacterController switched off. The teleporter and direct paths
 * record the pose they used, and each move ends by resetting the player controller's motion.
 */
using UnityEngine;
using Melritec.Spaces.PlayerMovement;
using Pritatec.Teleporter;
using global::Spaces.Common;
using Melritec.Spaces.Utils;
using Melritec.Spaces.PlayerRig;

namespace Melritec.Spaces
{
    public class PlayerSpawner : MonoBehaviour
    {
        /// <summary>
        /// Compared with the rig's world y using &lt;=, so with the default a rig at exactly -100
        /// is respawned.
        /// </summary>
        [Tooltip("Move player back to start position when fallen below this height.")]
        [SerializeField] private float _respawnHeightThreshold = -100f;

        // other localplayer
        [SerializeField]
        private Transform localPlayer;

        // spawn start poses
        private PlayerSpawnLocation[] startPoses;

        /// <summary>
        /// A default Pose cannot be told apart from a recorded one, so this flag marks whether a
        /// real pose exists for the fallback.
        /// </summary>
        private Pose lastPlayerSpawnPose;
        private bool hasSpawnPose = false;

        public Pose LastPlayerSpawnPose => lastPlayerSpawnPose;

        /// <summary>
        /// Lets other code supply the pose used when a scene has no spawn locations.
        /// </summary>
        public void RecordSpawnPose(Pose pose)
        {
            lastPlayerSpawnPose = pose;
            hasSpawnPose = true;
        }

        void LateUpdate()
        {
            // While the rig stays below the threshold, this fires again every frame.
            if (SceneSingleton<SpacesPlayerRig>.Instance != null && SceneSingleton<SpacesPlayerRig>.Instance.transform.position.y <=
                _respawnHeightThreshold)
            {
                Debug.LogWarning("Player fell below respawn height threshold, moving back to start position.", gameObject);
                SetPlayerToStartPosition();
            }
        }


        /// <summary>
        /// Sets a start location from the spawn location scripts as the new player position.
        /// </summary>
        public void SetPlayerToStartPosition()
        {
            // Searched again on each call so that spawn points from a newly loaded scene are used.
            // GetRandomStartPose reads this array, so it must be filled before that method runs.
            startPoses = GameObject.FindObjectsOfType<PlayerSpawnLocation>();

            if (startPoses == null || startPoses.Length == 0)
            {
                Pose fallbackPose = hasSpawnPose ? lastPlayerSpawnPose : new Pose(Vector3.zero, Quaternion.identity);
                Debug.LogWarning("Could not find any PlayerSpawnLocations. Falling back to " + (hasSpawnPose ? "last known spawn pose." : "origin."));
                if (SceneSingleton<SpacesPlayerRig>.Instance != null)
                {
                    SceneSingleton<SpacesPlayerRig>.Instance.PositionOnGround = fallbackPose.position;
                    SceneSingleton<SpacesPlayerRig>.Instance.Rotation = fallbackPose.rotation;
                    // Makes physics see the new pose before the next simulation step.
                    Physics.SyncTransforms();
                    var desktopController = SceneSingleton<SpacesPlayerRig>.Instance.GetComponentInChildren<SpacesDesktopPlayerController>();
                    if (desktopController != null)
                    {
                        desktopController.InitMouseLook();
                    }
                }
                ResetPlayerMotion();
                return;
            }

            if (SpacesRigManager.Instance != null)
            {
                Teleporter teleporter = SpacesRigManager.Instance.CurrentRig.GetComponentInChildren<Teleporter>();
                if (teleporter != null)
                {
                    Pose pose = GetRandomStartPose();
                    // Passes the direction the spawn pose faces, which is its rotation applied to
                    // forward.
                    teleporter.MoveToPos(pose.position, pose.rotation * Vector3.forward);
                    lastPlayerSpawnPose = pose;
                    hasSpawnPose = true;
                }
                else
                {
                    // Used when the rig has no Teleporter; the direct move records the pose
                    // itself.
                    SetToStartPosition(SpacesRigManager.Instance.CurrentRig.transform);
                }
            }
            else
            {
                SetToStartPosition(localPlayer);
            }

            ResetPlayerMotion();
        }

        /// <summary>
        /// Looks for a player controller on the current rig first, then on the scene's player rig,
        /// then under localPlayer. If none is found, nothing is reset.
        /// </summary>
        private void ResetPlayerMotion()
        {
            ISpaces2DPlayerController playerController = null;
            if (SpacesRigManager.Instance != null && SpacesRigManager.Instance.CurrentRig != null)
                playerController = SpacesRigManager.Instance.CurrentRig.GetComponentInChildren<ISpaces2DPlayerController>();
            else if (SceneSingleton<SpacesPlayerRig>.Instance != null)
                playerController = SceneSingleton<SpacesPlayerRig>.Instance.GetComponentInChildren<ISpaces2DPlayerController>();
            else if (localPlayer != null)
                playerController = localPlayer.GetComponentInChildren<ISpaces2DPlayerController>();

            playerController?.ResetMotion();
        }

        /// <summary>
        /// Sets a transform to a random start position.
        /// </summary>
        /// <param name="trans"></param>
        private void SetToStartPosition(Transform trans)
        {
            // A missing target is skipped, and the last spawn pose is left unchanged.
            if (trans == null)
            {
                return;
            }

            Pose startPose = GetRandomStartPose();

            // The CharacterController is disabled during the move so the new position takes hold,
            // then enabled again. Desktop mouse look is re-initialised to the new rotation.
            CharacterController cc = trans.GetComponent<CharacterController>();
            if (cc != null)
            {
                cc.enabled = false;
                cc.transform.position = startPose.position;
                cc.transform.rotation = startPose.rotation;
                cc.enabled = true;
                if (cc.GetComponent<SpacesDesktopPlayerController>() != null)
                {
                    cc.GetComponent<SpacesDesktopPlayerController>().InitMouseLook();
                }
            }
            else
            {
                trans.position = startPose.position;
                trans.rotation = startPose.rotation;
            }

            // Recorded so that a later fall in a scene without spawn points returns here.
            lastPlayerSpawnPose = startPose;
            hasSpawnPose = true;
        }

        /// <summary>
        /// Random.Range with integers excludes its maximum, so three spawn points give an index of
        /// 0, 1 or 2.
        /// </summary>
        private Pose GetRandomStartPose()
        {
            return startPoses[Random.Range(0, startPoses.Length)].GetStartPose();
        }
    }
}
