using System;
using Spaces.Common;
using UnityEngine;

namespace Melritec.Spaces.Customization
{
    /// <summary>
    /// What an organization's customization allows.
    /// </summary>
    [Serializable]
    public class CustomizationSetting
    {
        public bool allowSaveWorkspaceForModerators;
        public bool allowSaveWorkspaceForParticipants;
    }

    /// <summary>
    /// Holds the customization of this space.
    /// </summary>
    public class CustomizationLoader : SceneSingleton<CustomizationLoader>
    {
        public CustomizationSetting customizationSetting = new CustomizationSetting();
    }
}
