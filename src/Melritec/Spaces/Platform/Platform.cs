using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.Platform
{
    /// <summary>
    /// A room of the platform's content list.
    /// </summary>
    [Serializable]
    public class Content
    {
        public string identifier;
        public string locationName;
    }

    /// <summary>
    /// A workspace as the backend keeps it: its name and its objects.
    /// </summary>
    [Serializable]
    public class Workspace
    {
        public string identifier;
        public string name;
        public WorkspaceObjectProperties[] objects;
    }

    /// <summary>
    /// The rooms this user may enter.
    /// </summary>
    public class ContentListManager : MonoBehaviour
    {
        public static ContentListManager instance;

        [SerializeField] private List<Content> contentList = new List<Content>();

        private void Awake()
        {
            instance = this;
        }

        public List<Content> GetContentList()
        {
            return contentList;
        }
    }
}
