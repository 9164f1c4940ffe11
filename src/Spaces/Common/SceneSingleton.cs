using UnityEngine;

namespace Spaces.Common
{
    /// <summary>
    /// A component the scene holds once; Instance finds it and is null when there is none.
    /// </summary>
    public class SceneSingleton<T> : MonoBehaviour where T : SceneSingleton<T>
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<T>();
                }
                return instance;
            }
        }
    }
}
