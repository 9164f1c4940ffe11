using System;
using System.Collections;
using Melritec.Spaces.Platform;
using Spaces.Common;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melritec.Spaces
{
    /// <summary>
    /// Which room the player is in, and the way back to the start room.
    /// </summary>
    public class RoomController : MonoBehaviour
    {
        public enum RoomType
        {
            StartRoom,
            Room,
            Workspace
        }

        [Serializable]
        public class RoomInviteInfo
        {
            public RoomType roomType;
            public string sessionSuffix;
        }

        public static RoomController instance;

        [SerializeField] private RoomInviteInfo currentRoom = new RoomInviteInfo();
        [SerializeField] private string startRoomScene = "StartRoom";

        public bool IsLoading { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        public RoomInviteInfo GetCurrentRoomInfo()
        {
            return currentRoom;
        }

        /// <summary>
        /// Loads the start room; from the start room itself only when reload is asked for.
        /// </summary>
        public void GotoStartroom(bool reload)
        {
            if (IsLoading || (currentRoom.roomType == RoomType.StartRoom && !reload))
            {
                return;
            }
            StartCoroutine(LoadStartRoom());
        }

        private IEnumerator LoadStartRoom()
        {
            IsLoading = true;
            yield return null;
            SceneManager.LoadScene(startRoomScene);
            currentRoom = new RoomInviteInfo { roomType = RoomType.StartRoom };
            IsLoading = false;
        }
    }

    /// <summary>
    /// The room being loaded or last loaded.
    /// </summary>
    public class RoomLoadingHelper : MonoBehaviour
    {
        public string locationIdentifier;
    }

    /// <summary>
    /// Asks whether to enter a room or a workspace.
    /// </summary>
    public class RoomEnteringPopup : SceneSingleton<RoomEnteringPopup>
    {
        [SerializeField] private GameObject panel;
        [SerializeField] private TextMeshProUGUI title;

        public void Show(Content room, Action onEntered)
        {
            Show(room.locationName);
        }

        public void Show(Workspace workspace, Action onEntered)
        {
            Show(workspace.name);
        }

        private void Show(string name)
        {
            title.text = name;
            panel.SetActive(true);
        }
    }
}
