/*
 * A press button driven by three kinds of input: hand or finger colliders inside a trigger box,
 * mouse events on the collider, and per-controller analog pressure from far interaction. Each path
 * sets CurrentButtonHeight, which is clamped between 0 and maxButtonHeight.
 * ChangeTouchSpritePosition then moves the touch sprite to that height, and the color and sprite
 * are swapped. Reaching full depth calls HandleClick, which plays audio and invokes OnClick. A
 * spring coroutine raises the height back to rest when contact ends. Near presses latch through
 * nearClickLatched, and far presses latch through a click-owning controller that FixedUpdate
 * re-arms. Disabling the button, or making it non-interactable, clears all press state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Pritatec
{
	/// <summary>
	/// SetupCollider reshapes this BoxCollider into the trigger volume that finger presses are
	/// detected in.
	/// </summary>
	[RequireComponent(typeof(BoxCollider))]
	public class VRButton : MonoBehaviour, IFarPressable
	{
		[Header("General Settings")]
		[Tooltip( "Determines if the button can be interacted with." )]
		[SerializeField] protected bool Interactable = true;

		/// <summary>
		/// Besides the resting offset, this value sets the collider depth and every height
		/// threshold: the click re-arm band is 10% of it and the far-hover rest is 80% of it.
		/// </summary>
		[Tooltip( "Resting distance of the sprite to touch towards the background sprite." )]
		[Range( 0.01f, 1f )]
		[SerializeField] protected float maxButtonHeight = 0.1f;

		[Tooltip( "The image that is being touched and moved by the finger." )]
		[SerializeField] private SpriteRenderer touchSpriteRenderer;

		[Tooltip( "Determines whether to also use sprite swap or only color change for button visual feedback." )]
		[SerializeField] protected bool useSpriteSwap = false;

		[Tooltip( "The sprite to be used when the button is not pressed." )]
		[SerializeField] protected Sprite defaultSprite;

		[Tooltip( "The sprite to be used when the button is pressed." )]
		[SerializeField] protected Sprite clickedSprite;

		[Tooltip( "Determines whether only index fingers can press the button." )]
		[SerializeField] public bool indexFingerOnly;

		[Tooltip( "The VR Button takes the audiosource on this or its parent object and calls play when clicked." )]
		[SerializeField] public bool playAudioSource = true;

		[Tooltip( "Allow this button to be pressed via far interaction (beam ray)." )]
		[SerializeField] protected bool allowFarInteraction = true;
		public bool IsInteractable
		{
			get { return Interactable; }
			// Press state is cleared before switching off, so a touch or far press in progress
			// cannot fire or stay latched while disabled.
			set
			{
				if ( !value )
				{
					ClearPressState();
				}
				InteractabilityChanged( value );
			}
		}

		/// <summary>
		/// Far interaction is offered only while both the flag and interactability are on.
		/// </summary>
		public bool AllowFarInteraction => allowFarInteraction && Interactable;

		[Header("Colors")]
		[Tooltip( "The default color of the button." )]
		[SerializeField] public Color defaultColor = Color.white;

		[Tooltip( "The color of the button when it is highlighted." )]
		[SerializeField] public Color highlightColor = Color.white;

		[Tooltip( "The color of the button when it is clicked." )]
		[SerializeField] public Color clickedColor = Color.white;

		[Tooltip( "The color of the button when it is disabled." )]
		[SerializeField] public Color disabledColor = Color.white;

		[Header("Event")]
		[Tooltip( "The event that will be invoked when the button is clicked." )]
		public ButtonClickedEvent OnClick = new ButtonClickedEvent();
		[System.Serializable]
		public class ButtonClickedEvent : UnityEvent
		{}

		private float currentButtonHeight;
		public float mouseOverButtonHeightFactor = 0.5f;
		protected float CurrentButtonHeight
		{
			get => currentButtonHeight;
			// Plane distances can be negative once a finger passes the surface. The clamp turns
			// them into 0, which is the click depth. For example, with maxButtonHeight 0.1, -0.02
			// is stored as 0 and 0.15 is stored as 0.1.
			set => currentButtonHeight = Mathf.Clamp( value, 0, maxButtonHeight );
		}
		/// <summary>
		/// Twice the rest height, but never below 0.1. For example, 0.03 gives 0.06 and becomes
		/// 0.1, while 0.1 gives 0.2.
		/// </summary>
		protected float MinOverpressDistance => maxButtonHeight * 2f < 0.1f ? 0.1f : maxButtonHeight * 2f;

		/// <summary>
		/// Colliders that entered from in front of the current surface. Only these drive the sprite
		/// position.
		/// </summary>
		private List<Collider> registeredColliders = new List<Collider>();

		protected bool isClicked;
		private bool nearClickLatched;        // near-touch OnClick already fired this press
		public bool IsClicked => isClicked;
		/// <summary>
		/// OnTriggerStay fires once per overlapping collider. This flag limits UpdateSpritePosition
		/// to one pass per physics step, and FixedUpdate resets it.
		/// </summary>
		private bool positionUpdated;

		protected SpriteRenderer bgSprite;
		protected Transform touchSpriteTransform;
		protected BoxCollider boxCollider;
		protected AudioSource ownAS;
		protected Coroutine springBehaviourRoutine;

		protected virtual void Awake()
		{
			bgSprite = GetComponent<SpriteRenderer>();
			if ( touchSpriteRenderer != null )
				touchSpriteTransform = touchSpriteRenderer.transform;
			boxCollider = GetComponent<BoxCollider>();
			ownAS = GetComponentInParent<AudioSource>();
			CurrentButtonHeight = maxButtonHeight;
			// Sprite swapping is turned off unless both sprites are assigned.
			if ( defaultSprite == null || clickedSprite == null )
				useSpriteSwap = false;
		}

		protected virtual void Start()
		{
			SetupCollider();
		}

		protected virtual void OnEnable()
		{
			if ( defaultSprite != null && useSpriteSwap )
				touchSpriteRenderer.sprite = defaultSprite;
			// Reapplying interactability restores the colors and rest height after OnDisable
			// switched the button to its disabled look.
			InteractabilityChanged( Interactable );
		}

		private void ClearPressState()
		{
			isClicked = false;
			nearClickLatched = false;
			m_FarPressures.Clear();
			registeredColliders.Clear();
		}

		protected virtual void OnDisable()
		{
			ClearPressState();
			// The far owner and hover count are reset too, so a re-enabled button starts with no
			// hover and no pending far click.
			m_FarClickOwner = null;
			m_FarHoverCount = 0;
			StopAllCoroutines();
			springBehaviourRoutine = null;
			ToDisabledColorAndSprite();
		}

		protected virtual void FixedUpdate()
		{
			// FixedUpdate runs before the trigger callbacks of the same physics step, so each step
			// gets one fresh position update.
			positionUpdated = false;
			RearmFarClickOnRelease();
		}
		protected virtual void OnTriggerStay( Collider other )
		{
			if ( !gameObject.activeInHierarchy )
				return;
			if ( !Interactable )
				return;

			// Check if fingertip or hand was touched
			if ( indexFingerOnly )
			{
				if ( !IsIndexFinger( other.transform ) )
					return;
			}
			else
			{
				if ( !IsHand( other.transform ) )
					return;
			}

			// A new collider registers only if it is farther from the plane than the current
			// surface. With the button at rest at 0.1, a fingertip at 0.12 registers, while one
			// first seen at 0.05 (already inside) is ignored. Registering also stops any running
			// spring.
			if ( !registeredColliders.Contains( other ) )
			{
				// Check if button was near enough to the background
				// to register as a press
				if ( CalculateShortestDistance( other ) > CurrentButtonHeight )
				{
					registeredColliders.Add( other );
					positionUpdated = false;
					if ( springBehaviourRoutine != null )
					{
						StopCoroutine( springBehaviourRoutine );
						springBehaviourRoutine = null;
					}

				}
				else
					return;

			}

			UpdateSpritePosition();
		}

		/// <summary>
		/// Only registered colliders count. When the last one leaves, the latches are cleared and
		/// the spring returns the button to rest.
		/// </summary>
		protected virtual void OnTriggerExit( Collider other )
		{
			if ( !gameObject.activeInHierarchy )
				return;
			if ( !Interactable )
				return;

			if ( !registeredColliders.Contains( other ) )
				return;

			registeredColliders.Remove( other );

			if ( registeredColliders.Count == 0 )
			{
				ToDefaultColorAndSprite();
				isClicked = false;
				nearClickLatched = false;

				if ( springBehaviourRoutine != null )
				{
					StopCoroutine( springBehaviourRoutine );
				}

				springBehaviourRoutine = StartCoroutine( SpringBehaviourRoutine() );
			}
		}

		/// <summary>
		/// Walks up the parent chain until a transform with the tag is found or the root is passed.
		/// </summary>
		protected virtual bool IsHand( Transform candidate )
		{
			// Recursively search the collider's parent for the "Hands" tag
			if ( candidate.CompareTag( TagData.handTag ) )
				return true;

			return candidate.parent != null && IsHand( candidate.parent );
		}

		protected virtual bool IsIndexFinger( Transform candidate )
		{
			// Recursively search the collider's parent for the index finger tag
			if ( candidate.CompareTag( TagData.indexFingerTag ) )
				return true;

			return candidate.parent != null && IsIndexFinger( candidate.parent );
		}

		/// <summary>
		/// With maxButtonHeight 0.1, the depth is 0.2 + 0.1 = 0.3 centred at local z -0.1. The box
		/// therefore spans local z -0.25 to 0.05, mostly on the pressing side of the plane. Its
		/// footprint is the background sprite size.
		/// </summary>
		protected virtual void SetupCollider()
		{
			boxCollider.isTrigger = true;
			float zSize = MinOverpressDistance + maxButtonHeight;
			boxCollider.center = new Vector3( 0, 0, -maxButtonHeight );
			boxCollider.size = new Vector3( bgSprite.size.x, bgSprite.size.y, zSize );
		}

		/// <summary>
		/// Uses the nearest registered collider. A height of exactly 0 clicks once per press. A
		/// height of at least 10% of the rest height clears the latches and shows highlight or
		/// default colors. Heights in between keep the current state. With max 0.1, a click fires
		/// at 0 and re-arms only once the finger is back at 0.01 or more.
		/// </summary>
		protected virtual void UpdateSpritePosition()
		{
			if ( positionUpdated )
				return;

			// Update sprite position based on closest registered finger touch
			float shortestDistance = Mathf.Infinity;
			Collider closestFinger = null;
			foreach ( var fingerCol in registeredColliders )
			{
				float dist = CalculateShortestDistance( fingerCol );
				if ( dist < shortestDistance )
				{
					shortestDistance = dist;
					closestFinger = fingerCol;
				}
			}

			CurrentButtonHeight = shortestDistance;

			if ( CurrentButtonHeight == 0f && !nearClickLatched )
			{
				nearClickLatched = true;
				HandleClick( closestFinger );
			}
			else if ( CurrentButtonHeight >= 0.1f * maxButtonHeight )
			{
				if ( CurrentButtonHeight < maxButtonHeight )
					ToHightlighColorAndSprite();
				else
					ToDefaultColorAndSprite();

				isClicked = false;
				nearClickLatched = false;
			}
			// The sprite follows the finger on every pass, whichever state branch ran.
			ChangeTouchSpritePosition( CurrentButtonHeight );
			positionUpdated = true;
		}

		protected virtual void ToDefaultColorAndSprite()
		{
			bgSprite.color = defaultColor;
			if ( defaultSprite != null && useSpriteSwap )
				touchSpriteRenderer.sprite = defaultSprite;
		}
		protected virtual void ToClickedColorAndSprite()
		{
			bgSprite.color = clickedColor;
			if ( clickedSprite != null && useSpriteSwap )
				touchSpriteRenderer.sprite = clickedSprite;
		}
		protected virtual void ToHightlighColorAndSprite()
		{
			bgSprite.color = highlightColor;
			if ( defaultSprite != null && useSpriteSwap )
				touchSpriteRenderer.sprite = defaultSprite;
		}
		protected virtual void ToDisabledColorAndSprite()
		{
			bgSprite.color = disabledColor;
			if ( defaultSprite != null && useSpriteSwap )
				touchSpriteRenderer.sprite = defaultSprite;
		}

		/// <summary>
		/// The plane runs through the button origin with its normal along -forward. The collider's
		/// centre is projected onto the plane, and the collider's point closest to that projection
		/// gives the depth. The signed distance is positive on the pressing side and negative past
		/// the plane.
		/// </summary>
		protected virtual float CalculateShortestDistance( Collider fingerTipColl )
		{
			// DE: Nehme den kürzesten Vektor vom Finger zur virtuellen Plane im BG vorne

			// EN: Take the shortest vector from the finger to the virtual plane in the BG in front

			Plane plane = new Plane( -transform.forward, transform.position );
			Vector3 fingerTipPos = fingerTipColl.bounds.center;
			Vector3 projectedPos = plane.ClosestPointOnPlane( fingerTipPos );
			Vector3 ptToMesh = fingerTipColl.ClosestPoint( projectedPos );
			return plane.GetDistanceToPoint( ptToMesh );
		}

		/// <summary>
		/// Pulses the controller found among the collider's parents, if there is one, then runs the
		/// shared click.
		/// </summary>
		protected virtual void HandleClick( Collider fingerColl )
		{
			SWX_Controller controller =  fingerColl.GetComponentInParent<Pritatec.SWX_Controller>();
			if ( controller != null )
				controller.TriggerHapticPulse( 1000, 0.1f );
			HandleClick();
		}
		/// <summary>
		/// Every input path ends here. OnClick is invoked last, after the state, colors and audio
		/// are set.
		/// </summary>
		protected virtual void HandleClick()
		{
			isClicked = true;
			ToClickedColorAndSprite();

			if ( ownAS != null && ownAS.clip != null && playAudioSource )
				ownAS.Play();

			OnClick?.Invoke();
		}

		/// <summary>
		/// Converts a world distance into local z by dividing by the world z scale, capped at 1
		/// world unit. For example, 0.05 with lossyScale.z 0.5 gives local z -0.1. When the scale
		/// is not positive, the previous position is kept.
		/// </summary>
		protected virtual void ChangeTouchSpritePosition( float distanceFromBG )
		{
			if ( touchSpriteTransform == null )
				return;

			Vector3 localPos = touchSpriteTransform.localPosition;
			if ( touchSpriteTransform.lossyScale.z > 0f )
				localPos.z = -Mathf.Clamp01( distanceFromBG ) / touchSpriteTransform.lossyScale.z;
			touchSpriteTransform.localPosition = localPos;
		}
		protected virtual void InteractabilityChanged( bool value )
		{
			Interactable = value;

			// Looked up here as well, in case this runs before Awake has cached it.
			if ( bgSprite == null )
				bgSprite = GetComponent<SpriteRenderer>();


			if ( Interactable )
			{
				ToDefaultColorAndSprite();
				CurrentButtonHeight = maxButtonHeight;
			}
			else
			{
				isClicked = false;
				nearClickLatched = false;
				ToDisabledColorAndSprite();
				CurrentButtonHeight = 0f;
			}

			if ( touchSpriteTransform == null )
				touchSpriteTransform = touchSpriteRenderer.transform;

			ChangeTouchSpritePosition( CurrentButtonHeight );
		}

		/// <summary>
		/// Raises the height by maxButtonHeight times 2π per second, so full travel from 0 takes
		/// about 1/(2π) ≈ 0.16 s whatever the rest height is. The clamp stops it exactly at rest.
		/// </summary>
		protected virtual IEnumerator SpringBehaviourRoutine()
		{
			while ( CurrentButtonHeight < maxButtonHeight )
			{
				CurrentButtonHeight += maxButtonHeight * Time.deltaTime * 2f * Mathf.PI;
				ChangeTouchSpritePosition( CurrentButtonHeight );
				yield return null;
			}

			ToDefaultColorAndSprite();
			isClicked = false;
			springBehaviourRoutine = null;
		}

		public void OnMouseDown()
		{
			// Clicks that land on blocking UI are ignored.
			if ( UIhit() )
				return;
			if ( !Interactable )
				return;

			Debug.Log( "OnMouseDown " + gameObject.name );

			// Jumps straight to full depth, so a mouse press clicks at once without any travel.
			currentButtonHeight = 0f;
			ChangeTouchSpritePosition( CurrentButtonHeight );

			HandleClick();

			// An OnClick handler may have turned interactability off, and then no spring is
			// started.
			if ( !Interactable )
				return;

			// StartCoroutine needs an active object.
			if ( springBehaviourRoutine == null && gameObject.activeInHierarchy )
			{
				springBehaviourRoutine = StartCoroutine( SpringBehaviourRoutine() );
			}
		}

		public void OnMouseOver()
		{
			// UI covering the button is treated like the pointer leaving it.
			if ( UIhit() )
				OnMouseExit();
			if ( !Interactable )
				return;

			if ( !isClicked && !UIhit() )
			{
				// Hovering lowers the button to the hover fraction. At 0.5 that is half of the
				// rest height.
				CurrentButtonHeight = mouseOverButtonHeightFactor * maxButtonHeight;
				ChangeTouchSpritePosition( CurrentButtonHeight );
				ToHightlighColorAndSprite();
			}
		}

		public void OnMouseExit()
		{
			if ( !Interactable )
				return;
			// Springs back only if no spring is already running.
			if ( springBehaviourRoutine == null )
			{
				springBehaviourRoutine = StartCoroutine( SpringBehaviourRoutine() );
			}
		}


		//  Far presses are per-controller. The click (OnClick) fires once per press and re-arms
		//  only after the owning controller's pressure leaves the click band. When several presses
		//  are live the strongest one owns it; when it releases the next candidate takes over.
		private bool FarClickLatched => m_FarClickOwner != null;

		/// <summary>
		/// A far hover rests at 80% of the rest height.
		/// </summary>
		private const float farHoverHeightFraction = 0.8f;
		/// <summary>
		/// Used both as the pressure at or below which the owner releases and as the height
		/// fraction at which isClicked clears.
		/// </summary>
		private const float farReleasePressure = 0.2f;

		// How many controllers currently hover this button.
		private int m_FarHoverCount;

		/// <summary>
		/// Latest pressure reading for each far controller currently pressing.
		/// </summary>
		private readonly Dictionary<SWX_Controller, float> m_FarPressures = new Dictionary<SWX_Controller, float>( 2 );
		private SWX_Controller m_FarClickOwner;

		/// <summary>
		/// Polls the owner's own trigger and grip each physics step. The owner releases once both
		/// are at 0.2 or below, even if no release event arrives.
		/// </summary>
		private void RearmFarClickOnRelease()
		{
			if ( m_FarClickOwner != null && Mathf.Max( m_FarClickOwner.TriggerValue, m_FarClickOwner.GripValue ) <= farReleasePressure )
				ReleaseFarClickOwner();
		}

		/// <summary>
		/// The owner's reading is dropped. If the strongest remaining controller is still at click
		/// depth, it inherits ownership, so the same press cannot click a second time.
		/// </summary>
		private void ReleaseFarClickOwner()
		{
			m_FarPressures.Remove( m_FarClickOwner );
			m_FarClickOwner = null;
			// Another hand may still hold the button: transfer the pending click to it.
			if ( IsAtFarClickDepth( GetMaxFarPressure( out var next ) ) )
				m_FarClickOwner = next;
		}

		/// <summary>
		/// The height is lerped from 0.8·max to 0 by pressure, and the result is tested against
		/// 0.1·max. The test reduces to pressure ≥ 0.875 for any rest height. Lerp clamps the
		/// pressure, so values above 1 act as 1.
		/// </summary>
		private bool IsAtFarClickDepth( float pressure )
		{
			return Mathf.Lerp( farHoverHeightFraction * maxButtonHeight, 0f, pressure ) <= 0.1f * maxButtonHeight;
		}

		private float GetMaxFarPressure()
		{
			return GetMaxFarPressure( out _ );
		}

		/// <summary>
		/// Comparison is strict, so a tie keeps the first controller enumerated. Readings of 0 or
		/// below are never picked, and in that case the method returns 0 and a null presser.
		/// </summary>
		private float GetMaxFarPressure( out SWX_Controller presser )
		{
			presser = null;
			float maxPressure = 0f;

			foreach ( var pair in m_FarPressures )
			{
				if ( pair.Value <= maxPressure )
					continue;

				maxPressure = pair.Value;
				presser = pair.Key;
			}

			return maxPressure;
		}

		/// <summary>
		/// Any spring is stopped and the pressure is mapped to a height. The click fires once, when
		/// click depth is reached and no owner is set. isClicked clears when the height is at least
		/// 0.2·max, which means pressure ≤ 0.75.
		/// </summary>
		private void ApplyFarButtonState( float maxPressure, SWX_Controller hapticTarget )
		{
			if ( springBehaviourRoutine != null )
			{
				StopCoroutine( springBehaviourRoutine );
				springBehaviourRoutine = null;
			}

			float restingHeight = farHoverHeightFraction * maxButtonHeight;
			CurrentButtonHeight = Mathf.Lerp( restingHeight, 0f, maxPressure );
			ChangeTouchSpritePosition( CurrentButtonHeight );

			if ( IsAtFarClickDepth( maxPressure ) && !FarClickLatched )
			{
				// The strongest presser owns the click so the release reconcile (which removes
				// that controller's reading) cannot strand the remaining pressers.
				GetMaxFarPressure( out var presser );
				// Falls back to the controller that sent this reading when no stored reading is
				// positive.
				m_FarClickOwner = presser != null ? presser : hapticTarget;
				HandleClick();

				if ( hapticTarget != null )
					hapticTarget.TriggerHapticPulse( 1000, 0.1f );
			}
			else if ( !isClicked )
			{
				ToHightlighColorAndSprite();
			}

			if ( CurrentButtonHeight >= farReleasePressure * maxButtonHeight )
				isClicked = false;
		}

		public virtual void OnFarHoverEnter()
		{
			// The count is kept even while non-interactable, so it stays paired with the exits.
			m_FarHoverCount++;

			if ( !Interactable )
				return;

			if ( springBehaviourRoutine != null )
			{
				StopCoroutine( springBehaviourRoutine );
				springBehaviourRoutine = null;
			}

			CurrentButtonHeight = farHoverHeightFraction * maxButtonHeight;
			ChangeTouchSpritePosition( CurrentButtonHeight );
			ToHightlighColorAndSprite();
		}

		public virtual void OnFarHoverExit( SWX_Controller controller )
		{
			m_FarHoverCount = Mathf.Max( 0, m_FarHoverCount - 1 );
			// The leaving controller's pressure no longer counts toward depth.
			m_FarPressures.Remove( controller );

			if ( !Interactable )
				return;

			isClicked = false;

			// Another controller still pressing this button: keep the button at its own depth.
			if ( m_FarHoverCount > 0 )
			{
				float maxPressure = GetMaxFarPressure();
				if ( maxPressure > 0.01f )
				{
					ApplyFarButtonState( maxPressure, null );
				}
				else
				{
					if ( springBehaviourRoutine != null )
						StopCoroutine( springBehaviourRoutine );
					springBehaviourRoutine = null;
					CurrentButtonHeight = farHoverHeightFraction * maxButtonHeight;
					ChangeTouchSpritePosition( CurrentButtonHeight );
					ToHightlighColorAndSprite();
				}
				return;
			}

			if ( springBehaviourRoutine != null )
				StopCoroutine( springBehaviourRoutine );

			if ( gameObject.activeInHierarchy )
				springBehaviourRoutine = StartCoroutine( SpringBehaviourRoutine() );
		}

		public virtual void OnFarAnalogPress( float pressure, SWX_Controller controller )
		{
			if ( !Interactable )
				return;

			// The strongest reading sets the depth, and this controller receives the haptic pulse
			// if a click fires.
			m_FarPressures[controller] = pressure;
			ApplyFarButtonState( GetMaxFarPressure(), controller );
		}

		public virtual void OnFarRelease( SWX_Controller controller )
		{
			// Ownership is released before the interactability check, so a far click cannot stay
			// latched while the button is disabled.
			m_FarPressures.Remove( controller );
			if ( m_FarClickOwner == controller )
				ReleaseFarClickOwner();

			if ( !Interactable )
				return;

			// Another hand still pressing? Keep the button at its pressed height instead
			// of letting it spring back.
			float maxPressure = GetMaxFarPressure();
			// Another controller still pressing keeps the button at that controller's depth.
			if ( maxPressure > 0.01f )
			{
				ApplyFarButtonState( maxPressure, null );
				return;
			}

			isClicked = false;
			if ( springBehaviourRoutine != null )
				StopCoroutine( springBehaviourRoutine );
			springBehaviourRoutine = null;
			CurrentButtonHeight = farHoverHeightFraction * maxButtonHeight;
			ChangeTouchSpritePosition( CurrentButtonHeight );
			ToHightlighColorAndSprite();
		}

		/// <summary>
		/// Decides whether UI under the mouse should swallow the mouse event. Hits on screen-space
		/// or overlay canvases always swallow it. World-space hits swallow it only when they are
		/// more than 0.01 nearer than the button surface.
		/// </summary>
		protected virtual bool UIhit()
		{
			if ( EventSystem.current == null )
				return false;

			//Set up the new Pointer Event
			PointerEventData m_PointerEventData = new PointerEventData( EventSystem.current );
			//Set the Pointer Event Position to that of the mouse position
			m_PointerEventData.position = Input.mousePosition;

			//Create a list of Raycast Results
			List<RaycastResult> results = new List<RaycastResult>();

			//Raycast using the Graphics Raycaster and mouse click position
			EventSystem.current.RaycastAll( m_PointerEventData, results );

			if ( results.Count == 0 )
				return false;

			// A button that sits on a Canvas itself always counts as hit UI. Otherwise a world-space
			// UI element only swallows the click when it lies in front of the button's surface
			// (its box collider, or else its distance from the camera).
			if ( GetComponentInParent<Canvas>() != null )
				return true;

			Camera interactionCamera = Camera.main;
			// Without a main camera the depth cannot be compared, so any hit counts as blocking.
			if ( interactionCamera == null )
				return true;

			Ray ray = interactionCamera.ScreenPointToRay( Input.mousePosition );
			float surfaceDistance;
			if ( boxCollider != null && boxCollider.Raycast( ray, out RaycastHit surfaceHit, float.MaxValue ) )
				surfaceDistance = surfaceHit.distance;
			else
				surfaceDistance = Vector3.Distance( interactionCamera.transform.position, transform.position );

			foreach ( var result in results )
			{
				Canvas canvas = result.gameObject != null ? result.gameObject.GetComponentInParent<Canvas>() : null;
				if ( canvas == null || canvas.renderMode != RenderMode.WorldSpace )
					return true;

				if ( result.distance < surfaceDistance - 0.01f )
					return true;
			}

			return false;
		}
	}
}
