/*
 * Shows one of two tooltips and a glow on a button while the pointer is over it, fading each in or
 * out through its own CanvasGroup. Pointer events set the hover flag and the left-button press
 * flag, then call UpdateVisibility. UpdateVisibility works out the three effects from those flags,
 * the Selectable's interactable state and whether the chat panel is open. While the pointer rests
 * on the button, Update polls the interactable and chat states, so a change there also refreshes
 * the effects. Each effect has its own fade coroutine, and disabling the component stops them all
 * and hides every group at once.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.UI
{
    public class ButtonTooltipController : MonoBehaviour,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler,
        UnityEngine.EventSystems.IPointerDownHandler,
        UnityEngine.EventSystems.IPointerUpHandler
    {
        [Header("Tooltip Objects")]
        [SerializeField] private GameObject normalTooltip;
        [SerializeField] private GameObject disabledTooltip;

        [Header("Glow")]
        [SerializeField] private GameObject glowEffect;

        [Header("Animation")]
        [SerializeField] private float fadeDuration = 0.15f;
        [SerializeField] private AnimationCurve fadeCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Header("Chat Reference")]
        [SerializeField] private ClaraChatUI chatUI;

        /// <summary>
        /// May be null. The button then counts as not interactable, so a hover shows the disabled
        /// tooltip and never the normal one or the glow.
        /// </summary>
        private UnityEngine.UI.Selectable selectable;
        private bool isHovered = false;
        private bool isPressed = false;

        // Track last known states for polling-based updates
        private bool lastInteractable;
        private bool lastChatOpen;

        private CanvasGroup normalTooltipGroup;
        private CanvasGroup disabledTooltipGroup;
        private CanvasGroup glowEffectGroup;

        // Per-effect fade coroutines so normal/disabled/glow don't cancel each other.
        private Coroutine normalTooltipFade;
        private Coroutine disabledTooltipFade;
        private Coroutine glowEffectFade;

        private void Awake()
        {
            selectable = GetComponent<UnityEngine.UI.Selectable>();
            ValidateReferences();

            normalTooltipGroup = EnsureCanvasGroup(normalTooltip);
            disabledTooltipGroup = EnsureCanvasGroup(disabledTooltip);
            glowEffectGroup = EnsureCanvasGroup(glowEffect);

            // Initialize state tracking
            if (selectable != null)
            {
                lastInteractable = selectable.interactable;
            }
        }

        private void Update()
        {
            // Nothing is polled while the pointer is away, since every effect is hidden then and
            // OnPointerEnter re-reads both states on entry.
            if (!isHovered)
            {
                return;
            }

            // Poll for state changes while hovering
            bool shouldUpdate = false;

            // Check for interactable state change
            if (selectable != null && selectable.interactable != lastInteractable)
            {
                lastInteractable = selectable.interactable;
                shouldUpdate = true;
            }

            // Check for chat open state change
            bool currentChatOpen = chatUI != null && chatUI.IsChatOpen;
            if (currentChatOpen != lastChatOpen)
            {
                lastChatOpen = currentChatOpen;
                shouldUpdate = true;
            }

            if (shouldUpdate)
            {
                UpdateVisibility();
            }
        }

        private void OnDisable()
        {
            // Stopping the coroutines leaves each fade wherever it was, so the alphas are reset to
            // 0 directly. Without clearing the flags, a re-enabled button would still count as
            // hovered or pressed until the pointer moved again.
            StopAllCoroutines();
            normalTooltipFade = null;
            disabledTooltipFade = null;
            glowEffectFade = null;
            ResetAlpha(normalTooltipGroup);
            ResetAlpha(disabledTooltipGroup);
            ResetAlpha(glowEffectGroup);

            isHovered = false;
            isPressed = false;
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            isHovered = true;
            // Refresh state tracking so Update() doesn't immediately re-fire an
            // update triggered by a state change that happened earlier
            if (selectable != null)
            {
                lastInteractable = selectable.interactable;
            }
            lastChatOpen = chatUI != null && chatUI.IsChatOpen;
            UpdateVisibility();
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            isHovered = false;
            // Leaving also ends the press, so a pointer that re-enters without a fresh press sees
            // the tooltips again.
            isPressed = false;
            UpdateVisibility();
        }

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Only respond to left mouse button
            if (eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
            {
                return;
            }

            isPressed = true;
            UpdateVisibility();
        }

        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Only respond to left mouse button
            if (eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
            {
                return;
            }

            isPressed = false;
            UpdateVisibility();
        }

        /// <summary>
        /// For a hovered, interactable button at rest, the normal tooltip and the glow show. While
        /// it is pressed both fade out and return on release, and with the chat open only the glow
        /// shows. A hovered button that is not interactable shows only the disabled tooltip,
        /// pressed or not.
        /// </summary>
        private void UpdateVisibility()
        {
            bool isInteractable = selectable != null && selectable.interactable;
            bool isChatOpen = chatUI != null && chatUI.IsChatOpen;

            // Determine which effect should be shown
            bool showNormal = isHovered && isInteractable && !isPressed && !isChatOpen;
            bool showDisabled = isHovered && !isInteractable;
            bool showGlow = isHovered && isInteractable && !isPressed;

            // Animate fades (tracked independently per effect)
            FadeTo(ref normalTooltipFade, normalTooltipGroup, showNormal ? 1f : 0f);
            FadeTo(ref disabledTooltipFade, disabledTooltipGroup, showDisabled ? 1f : 0f);
            FadeTo(ref glowEffectFade, glowEffectGroup, showGlow ? 1f : 0f);
        }

        /// <summary>
        /// A missing effect object has no group, so its effect is skipped. Each new fade starts
        /// from the group's current alpha, so a fade that reverses turns around midway instead of
        /// jumping.
        /// </summary>
        private void FadeTo(ref Coroutine tracker, CanvasGroup group, float targetAlpha)
        {
            if (group == null)
            {
                return;
            }

            // Stop only this group's existing fade so other groups keep animating
            if (tracker != null)
            {
                StopCoroutine(tracker);
            }

            tracker = StartCoroutine(FadeCoroutine(group, targetAlpha));
        }

        private System.Collections.IEnumerator FadeCoroutine(CanvasGroup group, float targetAlpha)
        {
            // StartCoroutine runs the body at once up to its first yield, so this is the alpha at
            // the moment FadeTo was called.
            float startAlpha = group.alpha;

            // If already at target, skip
            if (Mathf.Approximately(startAlpha, targetAlpha))
            {
                group.alpha = targetAlpha;
                yield break;
            }

            float elapsed = 0f;

            // A fade always lasts fadeDuration, however near the start was: from 0.5 down to 0 it
            // still takes the default 0.15 seconds. With fadeDuration of 0 or less the loop is
            // skipped and the target is set at once. Unscaled time keeps fades running while
            // Time.timeScale is 0.
            while (elapsed < fadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = fadeCurve.Evaluate(elapsed / fadeDuration);
                group.alpha = Mathf.Lerp(startAlpha, targetAlpha, t);
                yield return null;
            }

            // The last loop step can stop short of the curve's end, so the exact target is
            // written.
            group.alpha = targetAlpha;
        }

        private static CanvasGroup EnsureCanvasGroup(GameObject target)
        {
            if (target == null)
            {
                return null;
            }

            if (!target.TryGetComponent(out CanvasGroup group))
            {
                group = target.AddComponent<CanvasGroup>();
            }

            // Start invisible and ignore interactions while hidden
            group.alpha = 0f;
            // The fades change only alpha, so these settings hold while shown too: an effect never
            // takes pointer events from what lies under it.
            group.blocksRaycasts = false;
            group.interactable = false;

            return group;
        }

        private static void ResetAlpha(CanvasGroup group)
        {
            if (group != null)
            {
                group.alpha = 0f;
            }
        }

        private void ValidateReferences()
        {
            if (selectable == null)
            {
                Debug.LogWarning("[ButtonTooltipController] No Selectable found on this GameObject!");
            }
            if (normalTooltip == null)
            {
                Debug.LogWarning("[ButtonTooltipController] Normal tooltip reference is not assigned!");
            }
            if (disabledTooltip == null)
            {
                Debug.LogWarning("[ButtonTooltipController] Disabled tooltip reference is not assigned!");
            }
            if (glowEffect == null)
            {
                Debug.LogWarning("[ButtonTooltipController] Glow effect reference is not assigned!");
            }
        }
    }
}
