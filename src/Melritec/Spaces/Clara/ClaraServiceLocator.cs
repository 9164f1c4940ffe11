using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Internal service resolution helpers for Clara that eliminate hardcoded singleton paths.
    /// Centralizes all service lookups in one place.
    /// </summary>
    internal static class ClaraServiceLocator
    {
        /// <summary>
        /// Find a MonoBehaviour by interface type in the scene.
        /// Returns null if not found (no exceptions).
        /// </summary>
        public static T FindByInterface<T>() where T : class
        {
            // Unity doesn't natively support FindObjectOfType<T>() for interfaces,
            // so we find all MonoBehaviours and check which ones implement the interface.
            var allMonoBehaviours = Object.FindObjectsOfType<MonoBehaviour>();

            foreach (var mb in allMonoBehaviours)
            {
                if (mb is T typedService)
                {
                    // The first match wins; with several implementers, which one is returned
                    // depends on the order of the search results.
                    return typedService;
                }
            }

            return null;
        }
    }
}
