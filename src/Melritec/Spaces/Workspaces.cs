using System;
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Platform.SpacesPlatformClient;
using Spaces.Common;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// How an object placed in a workspace is kept.
    /// </summary>
    [Serializable]
    public class WorkspaceObjectProperties
    {
        public string name;
        public string identifier;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public Color color;
        public WorkspaceObject.WorkspaceObjectType type;
    }

    /// <summary>
    /// An object placed in the workspace.
    /// </summary>
    public class WorkspaceObject : MonoBehaviour
    {
        public enum WorkspaceObjectType
        {
            BuiltIn
        }

        public WorkspaceObjectProperties properties;
    }

    /// <summary>
    /// Creates the objects placed in the workspace and knows them.
    /// </summary>
    public class MediaController : SceneSingleton<MediaController>
    {
        [Tooltip("The built-in objects a workspace can hold, found by name.")]
        [SerializeField] private List<GameObject> builtInObjects = new List<GameObject>();

        private readonly List<WorkspaceObject> workspaceObjects = new List<WorkspaceObject>();

        public WorkspaceObjectProperties[] WorkspaceObjects => workspaceObjects.Where(o => o != null).Select(o => o.properties).ToArray();

        /// <summary>
        /// Places a copy of the built-in object of that name in the workspace as its properties
        /// say; a name it doesn't hold places nothing.
        /// </summary>
        public WorkspaceObject CreateWorkspaceObject(WorkspaceObjectProperties properties, bool fromSavedWorkspace)
        {
            GameObject builtIn = builtInObjects.FirstOrDefault(o => o != null && o.name == properties.name);
            if (builtIn == null)
            {
                Debug.LogWarning($"[MediaController] No built-in object named '{properties.name}'.");
                return null;
            }
            GameObject placed = Instantiate(builtIn, properties.position, properties.rotation);
            placed.transform.localScale = properties.scale;
            WorkspaceObject workspaceObject = placed.AddComponent<WorkspaceObject>();
            workspaceObject.properties = properties;
            workspaceObjects.Add(workspaceObject);
            return workspaceObject;
        }
    }

    /// <summary>
    /// The workspace the player is in, saved on the Spaces backend.
    /// </summary>
    public class WorkspaceController : MonoBehaviour
    {
        public string workspaceIdentifier;
        [SerializeField] private string workspaceName;

        /// <summary>
        /// Stores the workspace with its objects as they are now.
        /// </summary>
        public void SaveOnline()
        {
            SpacesPlatformClient.instance.SaveWorkspace(CurrentWorkspace(), null, null);
        }

        /// <summary>
        /// Whether the objects differ from the saved workspace; one never saved is dirty once it
        /// has objects.
        /// </summary>
        public void WorkspaceIsDirtyAsync(Action<bool> callback)
        {
            Workspace current = CurrentWorkspace();
            SpacesPlatformClient.instance.GetSingleWorkspaceInfo(
                saved => callback(ObjectsJson(saved.workspace.objects) != ObjectsJson(current.objects)),
                error => callback(current.objects.Length > 0),
                workspaceIdentifier);
        }

        private Workspace CurrentWorkspace()
        {
            return new Workspace
            {
                identifier = workspaceIdentifier,
                name = workspaceName,
                objects = MediaController.Instance != null ? MediaController.Instance.WorkspaceObjects : new WorkspaceObjectProperties[0],
            };
        }

        private static string ObjectsJson(WorkspaceObjectProperties[] objects)
        {
            return JsonUtility.ToJson(new Workspace { objects = objects });
        }
    }
}
