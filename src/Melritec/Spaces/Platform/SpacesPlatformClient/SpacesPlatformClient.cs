/*
 * Sends JSON requests to the Spaces backend and hands each parsed ApiMessage, or an error string,
 * to the caller's callbacks. Both public calls run the shared Send coroutine on this component, so
 * it must stay active until the reply comes. Callers reach it through the static instance set in
 * Awake.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Melritec.Spaces.Platform.SpacesPlatformClient
{
    /// <summary>
    /// A message of the Spaces backend.
    /// </summary>
    [Serializable]
    public class ApiMessage
    {
        public Workspace workspace;
        public string error;
    }

    /// <summary>
    /// Talks to the Spaces backend.
    /// </summary>
    public class SpacesPlatformClient : MonoBehaviour
    {
        public static SpacesPlatformClient instance;

        [SerializeField] private string backendUrl;
        [SerializeField] private string apiKey;

        private void Awake()
        {
            instance = this;
        }

        public void GetSingleWorkspaceInfo(Action<ApiMessage> onSuccess, Action<string> onError, string workspaceIdentifier)
        {
            StartCoroutine(Send("GET", "workspaces/" + workspaceIdentifier, null, onSuccess, onError));
        }

        public void SaveWorkspace(Workspace workspace, Action<ApiMessage> onSuccess, Action<string> onError)
        {
            string body = JsonUtility.ToJson(new ApiMessage { workspace = workspace });
            // The workspace travels wrapped in an ApiMessage's workspace field and is sent to its
            // own identifier's path.
            StartCoroutine(Send("PUT", "workspaces/" + workspace.identifier, body, onSuccess, onError));
        }

        private IEnumerator Send(string method, string path, string body, Action<ApiMessage> onSuccess, Action<string> onError)
        {
            // TrimEnd drops a trailing slash so the path joins cleanly: a backendUrl of "api/"
            // with path "workspaces/7" gives "api/workspaces/7", not "api//workspaces/7".
            using (var request = new UnityWebRequest($"{backendUrl.TrimEnd('/')}/{path}", method))
            {
                // GET passes a null body, so no upload handler or content type is set.
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                    request.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                }
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("X-API-Key", apiKey);

                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    string error = request.error;
                    try
                    {
                        // A failed reply may carry the backend's own error text, which replaces
                        // the transport error. A body that isn't JSON makes FromJson throw, and
                        // the catch below keeps request.error.
                        ApiMessage message = JsonUtility.FromJson<ApiMessage>(request.downloadHandler.text);
                        if (!string.IsNullOrEmpty(message?.error))
                        {
                            error = message.error;
                        }
                    }
                    catch (Exception)
                    {
                        // Not a backend message: the request's own error stands.
                    }
                    Debug.LogWarning($"[SpacesPlatformClient] {method} {path} failed: {error}");
                    onError?.Invoke(error);
                    // Stops here, so onSuccess is never called after onError.
                    yield break;
                }

                onSuccess?.Invoke(JsonUtility.FromJson<ApiMessage>(request.downloadHandler.text));
            }
        }
    }
}
