using System;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.Clara
{
	/// <summary>
	/// Optional helper for creating a reusable "Restart?" confirmation popup for the Clara Agent.
	/// This is completely separate from the main Clara Agent system and can be used independently.
	/// 
	/// Usage:
	/// 1. Add this script to a GameObject in your scene
	/// 2. Assign your UI references in the inspector
	/// 3. Use the event system to handle popup interactions
	/// 4. Optionally use the Animator for smooth show/hide transitions
	/// </summary>
	public class ClaraRestartPopup : MonoBehaviour
	{
		[Header("UI References")]
		[SerializeField] private GameObject popupPanel;
		[SerializeField] private Button confirmRestartButton;
		[SerializeField] private Button cancelButton;
		
		[Header("Animation (Optional)")]
		[SerializeField] private Animator popupAnimator;
		[SerializeField] private string showTrigger = "Show";
		[SerializeField] private string hideTrigger = "Hide";
		
		// Events for popup interactions
		public event Action OnRestartConfirmed;
		public event Action OnPopupClosed;
		
		private void Awake()
		{
			// Ensure all references are properly assigned
			ValidateReferences();
			
			// Setup button listeners
			SetupButtonListeners();
			
			// Start with popup hidden
			if (popupPanel != null)
			{
				// Start hidden so Show is the only way the panel appears.
				popupPanel.SetActive(false);
			}
		}
		
		private void OnDestroy()
		{
			// Clean up button listeners to prevent memory leaks
			RemoveButtonListeners();
		}
		
		/// <summary>
		/// Validates that all required UI references are assigned.
		/// </summary>
		private void ValidateReferences()
		{
			if (popupPanel == null)
				Debug.LogWarning("[ClaraRestartPopup] Popup panel reference is not assigned!");
				
			if (confirmRestartButton == null)
				Debug.LogWarning("[ClaraRestartPopup] Confirm restart button reference is not assigned!");
				
			if (cancelButton == null)
				Debug.LogWarning("[ClaraRestartPopup] Cancel button reference is not assigned!");
		}
		
		/// <summary>
		/// Sets up button click listeners.
		/// </summary>
		private void SetupButtonListeners()
		{
			if (confirmRestartButton != null)
			{
				confirmRestartButton.onClick.AddListener(HandleConfirmRestart);
			}
			
			if (cancelButton != null)
			{
				cancelButton.onClick.AddListener(HandleCancel);
			}
		}
		
		/// <summary>
		/// Removes button click listeners.
		/// </summary>
		private void RemoveButtonListeners()
		{
			if (confirmRestartButton != null)
			{
				confirmRestartButton.onClick.RemoveListener(HandleConfirmRestart);
			}
			
			if (cancelButton != null)
			{
				cancelButton.onClick.RemoveListener(HandleCancel);
			}
		}
		
		/// <summary>
		/// Shows the restart confirmation popup.
		/// </summary>
		public void Show()
		{
			if (popupPanel != null)
			{
				// The panel is turned on before the trigger fires, so the animator plays on an
				// active object.
				popupPanel.SetActive(true);
			}
			
			// Trigger animation if available
			if (popupAnimator != null && !string.IsNullOrEmpty(showTrigger))
			{
				popupAnimator.SetTrigger(showTrigger);
			}
		}
		
		/// <summary>
		/// Hides the restart confirmation popup.
		/// </summary>
		public void Hide()
		{
			// Trigger hide animation if available
			if (popupAnimator != null && !string.IsNullOrEmpty(hideTrigger))
			{
				// With an animator the panel stays active; the Hide animation is expected to hide
				// it, so IsVisible can stay true after Hide.
				popupAnimator.SetTrigger(hideTrigger);
			}
			else if (popupPanel != null)
			{
				popupPanel.SetActive(false);
			}
			
			// Fire closed event
			OnPopupClosed?.Invoke();
		}
		
		/// <summary>
		/// Handles the confirm restart button click.
		/// </summary>
		private void HandleConfirmRestart()
		{
			// Restart fires before Hide, so OnRestartConfirmed handlers run before OnPopupClosed.
			OnRestartConfirmed?.Invoke();
			Hide();
		}
		
		/// <summary>
		/// Handles the cancel button click.
		/// </summary>
		private void HandleCancel()
		{
			Hide();
		}
		
		/// <summary>
		/// Gets whether the popup is currently visible.
		/// </summary>
		public bool IsVisible => popupPanel != null && popupPanel.activeSelf;
	}
}
