/*
 * A canvas-hosted variant of the button that drives UI Images in place of the SpriteRenderer and
 * takes input from event-system pointer callbacks. A left mouse press clicks at once and springs
 * back. Pointer events of the VR type are routed into the base far-hover and far-release handling,
 * while far pressure itself reaches the button through OnFarAnalogPress. The trigger collider is
 * sized from the image rect and scaled against the canvas.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Pritatec
{
	public class VRUIButton : VRButton, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, IDragHandler
	{
		public Image bgImage;
		[FormerlySerializedAs("TouchBaseImage")]
		public Image touchSpriteImage;

		private bool isPointerOver;
		public UnityEvent onPointerEnter;
		public UnityEvent onPointerExit;

		/// <summary>
		/// Waits one frame and forces a canvas update, so rect sizes are laid out before
		/// SetupCollider reads them.
		/// </summary>
		protected new IEnumerator Start()
		{
			yield return null;
			Canvas.ForceUpdateCanvases();
			base.Start();
		}
		protected override void OnEnable()
		{
			if ( bgImage == null )
				bgImage = GetComponent<Image>();

			// A collider still at size (1,1,1) is treated as unsized and is fitted here.
			if ( boxCollider.size == Vector3.one )
				SetupCollider();
			InteractabilityChanged( Interactable );
		}

		/// <summary>
		/// Pointer callbacks report only enter and exit, so the hover depth is reapplied every
		/// frame while the mouse is over the button and it is not clicked.
		/// </summary>
		private void Update()
		{
			if ( IsInteractable )
			{
				if ( isPointerOver && !isClicked )
				{
					CurrentButtonHeight = mouseOverButtonHeightFactor * maxButtonHeight;
					ChangeTouchSpritePosition( CurrentButtonHeight );
					ToHightlighColorAndSprite();
				}
			}
		}
		protected override void ToDefaultColorAndSprite()
		{
			bgImage.color = defaultColor;
			if ( defaultSprite != null && useSpriteSwap )
				touchSpriteImage.sprite = defaultSprite;
		}
		protected override void ToClickedColorAndSprite()
		{
			bgImage.color = clickedColor;
			if ( clickedSprite != null && useSpriteSwap )
				touchSpriteImage.sprite = clickedSprite;
		}
		protected override void ToHightlighColorAndSprite()
		{
			bgImage.color = highlightColor;
			if ( defaultSprite != null && useSpriteSwap )
				touchSpriteImage.sprite = defaultSprite;
		}
		protected override void ToDisabledColorAndSprite()
		{
			bgImage.color = disabledColor;
			if ( defaultSprite != null && useSpriteSwap )
				touchSpriteImage.sprite = defaultSprite;
		}
		protected override void InteractabilityChanged( bool value )
		{
			Interactable = value;
			// Hover is cleared and any running spring is stopped, so toggling interactability
			// starts from a fixed height.
			isPointerOver = false;

			if ( bgImage == null )
				bgImage = GetComponent<Image>();


			if ( Interactable )
			{
				ToDefaultColorAndSprite();
				CurrentButtonHeight = maxButtonHeight;
			}
			else
			{
				isClicked = false;
				ToDisabledColorAndSprite();
				CurrentButtonHeight = 0f;
			}

			if ( touchSpriteTransform == null )
				touchSpriteTransform = touchSpriteImage.transform;

			if ( springBehaviourRoutine != null )
				StopCoroutine( springBehaviourRoutine );

			ChangeTouchSpritePosition( CurrentButtonHeight );
		}

		/// <summary>
		/// The depth is divided by the canvas's local z scale, so it matches the non-canvas button
		/// in world units. With a canvas scale of 0.01 and max 0.1, the depth becomes 30 local
		/// units centred at -10. Width and height use rect units directly.
		/// </summary>
		protected override void SetupCollider()
		{
			boxCollider.isTrigger = true;
			float canvasScale = 1f;
			Canvas canvas = GetComponentInParent<Canvas>();
			if ( canvas != null )
				canvasScale = 1f / canvas.transform.localScale.z;
			float zSize = MinOverpressDistance + maxButtonHeight;
			zSize *= canvasScale;
			boxCollider.center = new Vector3( 0, 0, -maxButtonHeight * canvasScale );
			boxCollider.size = new Vector3( bgImage.rectTransform.rect.width, bgImage.rectTransform.rect.height, zSize );
		}

		public void OnPointerDown( PointerEventData eventData )
		{
			if ( !IsInteractable )
				return;
			// Only left presses count.
			if ( eventData.button != PointerEventData.InputButton.Left )
				return;

			//  VR input (far ray) arrives as SWX_VRPointerEventData and is pressed through the
			//  far-interaction path instead.
			if ( eventData is SWX_VRPointerEventData )
				return;

			// The click happens at full depth, and the spring then returns the button to rest.
			CurrentButtonHeight = 0f;
			ChangeTouchSpritePosition( CurrentButtonHeight );

			if ( springBehaviourRoutine == null )
				springBehaviourRoutine = StartCoroutine( SpringBehaviourRoutine() );

			HandleClick();
		}

		public void OnDrag( PointerEventData eventData )
		{}

		public void OnPointerUp( PointerEventData eventData )
		{
			if ( !IsInteractable )
				return;
			if ( eventData.button != PointerEventData.InputButton.Left )
				return;

			// Far releases are passed on with their controller, so only that controller's pressure
			// is dropped.
			if ( eventData is SWX_VRPointerEventData far )
				OnFarRelease( far.Controller );
		}

		public void OnPointerEnter( PointerEventData eventData )
		{
			if ( !IsInteractable )
				return;

			if ( eventData is SWX_VRPointerEventData )
			{
				OnFarHoverEnter();
			}
			else
			{
				isPointerOver = true;
			}

			// A running spring is stopped, so no second one can start beside it.
			if ( springBehaviourRoutine != null )
				StopCoroutine( springBehaviourRoutine );
			springBehaviourRoutine = null;
			onPointerEnter?.Invoke();
		}

		public void OnPointerExit( PointerEventData eventData )
		{
			// Cleared before the interactability check, so the mouse-hover depth in Update cannot
			// stick on a disabled button.
			isPointerOver = false;

			if ( !IsInteractable )
				return;

			if ( eventData is SWX_VRPointerEventData far )
			{
				OnFarHoverExit( far.Controller );
			}
			else if ( springBehaviourRoutine == null )
			{
				springBehaviourRoutine = StartCoroutine( SpringBehaviourRoutine() );
			}

			onPointerExit?.Invoke();
		}
	}
}
