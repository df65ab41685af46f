/*
 * Drives a Rigidbody character from InputSimple input, producing running, variable-height jumps,
 * wall running and wall jumps, dashes, dives, spins and a grappling hook. Update turns button
 * presses into flags, timers and a few direct velocity changes. FixedUpdate applies the physics in
 * a fixed order each step: GroundCheck, the ground spring and platform carry, WallCheck, the
 * crouch collider swap, input shaping, dash, rotation, the horizontal velocity equations, the
 * grapple pull, the jump impulse and the spin float. GroundCheck and WallCheck fill groundHit,
 * wallHit, groundVel and the grounded flags that later steps and the next Update read.
 * GrappleLaunch runs as a coroutine, one pass per physics step, and passes control to FixedUpdate
 * through the grappling and grappled flags.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;

public class CharacterSimple : MonoBehaviour
{
	private Transform tr;
	[System.NonSerialized] public Rigidbody rb;
	/// <summary>
	/// Awake fills this from GetComponent&lt;Collider&gt;(). After each FixedUpdate exactly one of
	/// standCol and crouchCol is enabled.
	/// </summary>
	private Collider standCol;
	public Collider crouchCol;
	private CameraSimple cam;
	public UnityEvent jumpEvent;
	public LayerMask groundCheckMask;
	public LayerMask wallCheckMask;
	/// <summary>
	/// The last two wall colliders jumped from; landing clears both.
	/// </summary>
	private Collider prevWallJumped, currentWallJumped;
	private Collider lastGround, lastWall;
	public UnityEvent dashEvent;
	public Transform grapple;
	public UnityEvent grappleLaunchEvent;
	public UnityEvent spinEvent;
	/// <summary>
	/// Facing built from the last moveInputFinal that was not near zero; it keeps that value while
	/// input is idle. It sets the forward and side axes of the velocity equations and rotates the
	/// ring of ground rays.
	/// </summary>
	Quaternion moveRot = Quaternion.identity;
	/// <summary>
	/// Horizontal part of rb.velocity, refreshed at the start of both Update and FixedUpdate.
	/// </summary>
	[System.NonSerialized] public Vector3 flatVel = Vector3.zero;
	public float maxSpeed = 10, accel = 10, decel = 5, sideVelBoost = 0.5f, sideVelDecel = 2;
	bool justJumped, jumpButtonHold = false;
	float jumpStartTime = 0;
		public float jumpDuration = 0.5f, jumpForce = 10, jumpStartSpeed = 10, maxJumpStartSpeed = 10, jumpFalloff = 1,
			airAccel = 5, airDecel = 3, airSideVelBoost = 0.1f, airSideVelDecel = 1;
		/// <summary>
		/// Seconds with neither ground nor wall contact; either contact resets it. airGrounded
		/// still allows a jump while airTime is within airGroundTime after leaving support.
		/// </summary>
		float airTime = 0;
			bool airGrounded = false;
			public float airGroundTime = 0.1f, fallSpeed = 10, fallSpeedDrag = 1;
		[System.NonSerialized] public bool crouching = false;
		public float crouchSpeed = 5, crouchJumpDuration = 0.5f;
		/// <summary>
		/// Stays at 1 normally. It decays toward 0 at momentumDecayRate per second while crouching
		/// without a dash, or during dive end lag, and controls how much over-max speed is kept.
		/// </summary>
		float momentumFactor = 1;
		public float momentumDecayRate = 1;
		/// <summary>
		/// Fixed at jump start from trueJumpDuration, so crouching mid-jump does not change the
		/// jump's length.
		/// </summary>
		float chosenJumpDuration = 0.5f;
	Vector3 moveInput = Vector3.zero, moveInputTransformed = Vector3.zero, 
		lastInputTransformed = Vector3.zero;
	/// <summary>
	/// Camera-relative input clamped to length 1, then reshaped by the wall, wall jump and dash
	/// steps; it drives rotation and the target speed.
	/// </summary>
	[System.NonSerialized] public Vector3 moveInputFinal = Vector3.zero;
	[System.NonSerialized] public bool grounded = false;
	public float groundCheckRadius = 0.5f, groundCheckDistance = 1,
		groundCheckHeightStart = 0;
	public int groundCheckRays = 8;
	RaycastHit groundHit;
	/// <summary>
	/// The velocity that a MovingPlatform reports under the ground or wall point, zero otherwise.
	/// The body is carried by translation, so this is subtracted from rb.velocity on landing and
	/// added back on leaving support.
	/// </summary>
	[System.NonSerialized] public Vector3 groundVel;
	float groundAngVel = 0;
		public float targetGroundDist = 0.8f, groundForce = 100, groundForceDampening = 10,
			minGroundAngleDot = 0.5f, groundAngleDotSpeedFactor = 1,
			groundDotSlopeSpeedFactor = 0.2f, groundDotSlopeSpeedPower = 2, groundForceMin = 50;
			/// <summary>
			/// Invoked with the vertical velocity at touchdown and whether the character was
			/// diving.
			/// </summary>
			[System.Serializable]public class LandEventType : UnityEvent<float, bool>{}
			public LandEventType LandEvent = new LandEventType();
		[System.NonSerialized] public bool wallGrounded = false;
		public int wallCheckSections = 3, wallCheckRays = 5;
		public float wallCheckHeight = 1, wallCheckHeightStart = 0, wallCheckDistance = 0.5f,
			wallCheckRange = 0.5f;
		RaycastHit wallHit;
		/// <summary>
		/// Cleared and refilled by each WallCheck, then reduced to a single wallHit.
		/// </summary>
		List<RaycastHit> wallHits = new List<RaycastHit>();
		Vector3 wallVel;
		/// <summary>
		/// Seconds spent sliding down the current wall; it lengthens the decay of the float force.
		/// </summary>
		float wallGroundTime = 0;
			public float maxWallAngleDot = 0.5f, wallRunFloatForce = 10, wallRunForceFalloff = 1,
				wallStickForce = 10,
				minWallAccelFactor = 1, wallAccelFactorPower = 1;
			/// <summary>
			/// Direction of the wall stick force. It is reset to the raw normal on first contact,
			/// then slerped toward each new hit normal.
			/// </summary>
			Vector3 smoothWallNormal;
			public float wallNormalSmoothRate = 20;
			bool wallJumped = false;
			public float wallJumpStartForce = 10, wallJumpForce = 20;
			/// <summary>
			/// Horizontal wall normal at the moment of a wall jump. While wallJumpTime counts down
			/// from wallJumpDuration in the air, input is bent toward it.
			/// </summary>
			Vector3 wallJumpDir = Vector3.zero;
			float wallJumpTime = 0;
			public float wallJumpDuration = 1;
	bool usedAirJump;
	public float groundWallSameDelay = 0.1f;
	float sameColliderHitTime = -1;
	public float dashForce = 10, dashSpeed = 20, dashDuration = 0.5f;
	/// <summary>
	/// Counts down from dashDuration, and zero means not dashing. dashStoppedTime counts up while
	/// not dashing and must reach dashDelay before another dash can start.
	/// </summary>
	[System.NonSerialized] public float dashTime = 0;
	public float dashDelay = 0.5f;
	float dashStoppedTime = 0;
	Vector3 dashDir = Vector3.zero, dashDirStart = Vector3.zero;
	bool usedAirDash;
	/// <summary>
	/// grappling means the hook is in flight and grappled means it is attached; CancelGrapple
	/// clears both.
	/// </summary>
	[System.NonSerialized] public bool grappling = false, grappled = false;
	RaycastHit grappleHit;
	Vector3 grappleStart = Vector3.zero, grappleDir = Vector3.zero;
	public float grappleSpeed = 10, grappleReelSpeed = 5, grappleDistance = 10;
	float grappleProgressDist = 0;
	public float grappleForce = 10, grappleStickForce = 10,
		grappleDampening = 10;
	bool usedAirGrapple;
	/// <summary>
	/// Stored in the hit transform's local space, so the attach point follows a moving object.
	/// </summary>
	Vector3 localGrapplePoint = Vector3.zero;
	[System.NonSerialized] public Vector3 finalGrapplePoint = Vector3.zero;
	[System.NonSerialized] public bool spinning = false;
	public float spinDuration = 1;
	float spinStartTime = 0;
	public float spinDelay = 0.5f;
	float spinStoppedTime = 0;
	public float spinStartFloatSpeed = 1, spinFloatForce = 1, spinFloatSpeedLimit = 10;
	bool usedAirSpin = false;
	[System.NonSerialized] public bool diving = false;
		public float diveStartDelay = 0.2f, diveSpeed = 20, diveForce = 10,
			diveEndLag = 0.5f, diveEndLagSpeedFactor = 0.5f;
			/// <summary>
			/// diveEndLagFactor is diveEndLagSpeedFactor while diveEndTime is above zero and 1
			/// otherwise; it scales trueMaxSpeed.
			/// </summary>
			float diveEndLagFactor = 1, diveStartTime = 0;
		[System.NonSerialized] public float diveEndTime = 0;


    //VARIABLE AUTOMATION
    public Vector3 trueVelocity { get {	return rb != null ? (rb.velocity + groundVel) * Time.fixedDeltaTime : groundVel * Time.fixedDeltaTime; } }
	/// <summary>
	/// Takes maxSpeed, or crouchSpeed while crouching, times the dive lag factor, times a slope
	/// term. With groundAngleDotSpeedFactor 1 and a ground normal whose dot with forward is -0.2
	/// (facing uphill), 10 becomes 8; at +0.2 it becomes 12.
	/// </summary>
	float trueMaxSpeed { get { return ((!crouching ? maxSpeed : crouchSpeed) * diveEndLagFactor) * (1+Vector3.Dot(groundNormal, tr.forward)*groundAngleDotSpeedFactor); } }
	float trueJumpDuration { get { return (!crouching ? jumpDuration : crouchJumpDuration); } }
	float maxFallSpeed { get { return (!diving ? fallSpeed : diveSpeed); } }
	/// <summary>
	/// Without a ground hit, falls back to the bottom end of the centre ground ray.
	/// </summary>
	public Vector3 groundPoint { get { return (groundHit.collider != null) ?  
			groundHit.point : rb.position + Vector3.up*groundCheckHeightStart + Vector3.down * groundCheckDistance; } }
	public Vector3 groundNormal { get { return (groundHit.collider != null) ? groundHit.normal : Vector3.up; } }
	public Vector3 wallPoint { get { return (wallHit.collider != null) ?  
			wallHit.point : rb.position + tr.forward * wallCheckDistance; } }
	/// <summary>
	/// Without a wall hit, falls back to facing straight at a wall in front.
	/// </summary>
	public Vector3 wallNormal { get { return (wallHit.collider != null) ? wallHit.normal : -tr.forward; } }
	/// <summary>
	/// Converts the stored local point back to world space each call; with no hit transform it
	/// returns the character's own position.
	/// </summary>
	Vector3 grapplePoint { get { return grappleHit.transform != null ? grappleHit.transform.TransformPoint(localGrapplePoint) : transform.position; } }
	/// <summary>
	/// A value of 1 means the hook point is at full grapple range.
	/// </summary>
	public float normalizedGrappleDist { get { return Vector3.Distance(rb.position, finalGrapplePoint)/grappleDistance; } }

	void Awake()
	{
		tr = transform;
		rb = GetComponent<Rigidbody>();
		standCol = GetComponent<Collider>();
		// Unparented so that the world position FixedUpdate writes to the hook is not then moved
		// by the character's own transform.
		if (grapple != null)
            grapple.parent = null;
	}

	void FixedUpdate()
	{
		if (tr == null || rb == null)
			return;

		flatVel.Set(rb.velocity.x, 0, rb.velocity.z);

		// With duration 0.5, a held jump counts as released after 0.5 s and a let-go jump after
		// 0.25 s. Until then, the ground spring and slope projection are skipped so they do not
		// fight the jump.
		bool released = Time.timeSinceLevelLoad - jumpStartTime > chosenJumpDuration ||
            (!jumpButtonHold && Time.timeSinceLevelLoad - jumpStartTime > chosenJumpDuration * 0.5f);

		//GROUND
		bool prevGrounded = grounded;
		GroundCheck();

		if (grounded)
		{
			airTime = 0;

			Debug.DrawLine(rb.position, groundHit.point, Color.green);

			if (!prevGrounded)
			{
				// On touchdown, reports the impact and removes the platform velocity that was
				// added to rb.velocity on leaving.
				LandEvent.Invoke(rb.velocity.y, diving);
				rb.velocity -= groundVel;
			}

			if (!grappled)
			{
                if (released)
                {
                    // The damper is vertical speed times groundForceDampening. When falling, it is
                    // weakened by normal.y raised to the horizontal speed clamped to 1..10; for
                    // example normal.y 0.9 at speed 5 gives about 0.59.
                    float currentGroundDamper = rb.velocity.y * groundForceDampening * 
                        ((rb.velocity.y >= 0) ? 1 : Mathf.Pow(Vector3.Dot(groundHit.normal, Vector3.up), Mathf.Clamp(flatVel.magnitude, 1, 10)));
                    float groundUphillDamp = Mathf.Max(0, rb.velocity.y*-groundDotSlopeSpeedFactor);
                    
                    // groundUphillDamp is above zero only while falling. Facing down the slope
                    // then lowers this power, and with it the cap on the spring.
                    float groundAngleDampedForcePower = 1 - Mathf.Clamp01(Vector3.Dot(groundHit.normal, tr.forward) * groundUphillDamp);
                    
                    float groundDampedForce = Mathf.Pow(groundAngleDampedForcePower, 
                        groundDotSlopeSpeedPower);

                    // The spring pushes toward targetGroundDist but is capped. For example,
                    // distance 0.7 gives (0.8-0.7)*100 = 10 at rest. Falling at -10 while facing a
                    // slope whose normal has dot 0.3 with forward gives a power of 0.4, squared
                    // 0.16, so the cap is 50+50*0.16 = 58.
                    float finalGroundForce = Mathf.Min((targetGroundDist-groundHit.distance)*groundForce - currentGroundDamper,
                        groundForceMin + (groundForce-groundForceMin) * groundDampedForce);
                    
                    rb.AddForce(Vector3.up * finalGroundForce, ForceMode.Impulse);
			    }
            }

            // Moving-platform carry is done by moving the transform directly, and rotation by
            // the platform's own turn each step around world up (groundAngVel is half its rate in
            // radians per second, doubled back as in GetPointVelocity).
            tr.Translate(groundVel * Time.fixedDeltaTime, Space.World);
			tr.Rotate(Vector3.up, groundAngVel * 2f * Mathf.Rad2Deg * Time.fixedDeltaTime, Space.World);
			Debug.DrawRay(groundHit.point, groundVel, Color.red);

			wallGroundTime = 0;
			wallJumpTime = 0;
			wallJumpDir = Vector3.zero;
			prevWallJumped = null; currentWallJumped = null;
			// Touching the ground restores every one-use air action.
			usedAirJump = usedAirSpin = usedAirDash = usedAirGrapple = false;

			// Landing from a dive starts the end lag that slows trueMaxSpeed and, unless spinning
			// or grappling, turns the landing into a dash.
			if(diving)
			{
				diving = false;
				diveStartTime = 0;
				diveEndTime = diveEndLag;

				if (!grappling && !spinning)
				{
					crouching = InputSimple.GetCrouchButton() && !grappled;
					StartDash();
				}
			}

			// Presses a ground rigidbody with the character's weight at the point under the body.
			if(groundHit.rigidbody != null)
				groundHit.rigidbody.AddForceAtPosition(rb.mass * Physics.gravity, 
                    new Vector3(rb.position.x, groundHit.point.y, rb.position.z), ForceMode.Force);
        }
        else
		{
			// The wall jump steering window counts down only while airborne.
			if (wallJumpTime > 0)
				wallJumpTime = Mathf.Max(0, wallJumpTime - Time.fixedDeltaTime);

            if (diving)
            {
                // For the first diveStartDelay seconds, an upward impulse of -Physics.gravity is
                // applied each step; after that, a downward diveForce impulse. diveStartTime is
                // advanced later in this method.
                if (diveStartTime > diveStartDelay)
                    rb.AddForce(Vector3.down * diveForce, ForceMode.Impulse);
                else
                    rb.AddForce(-Physics.gravity, ForceMode.Impulse);
            }

            // The fall limit is fallSpeed, or diveSpeed while diving; beyond it, an upward impulse
            // proportional to the downward speed times fallSpeedDrag is applied.
            if (rb.velocity.y < -maxFallSpeed)
				rb.AddForce(Vector3.up * -rb.velocity.y * fallSpeedDrag, ForceMode.Impulse);
		}

		// Uses airTime before this step adds to it.
		airGrounded = (airTime <= airGroundTime);

		//WALLS	
		bool prevWallGrounded = wallGrounded;
		WallCheck();

		if (wallGrounded)
		{
			airTime = 0;
			usedAirGrapple = false;
			Debug.DrawLine(rb.position, wallHit.point, Color.yellow);

			if (!grounded)
			{
				float bonus = 1;

				// On first wall contact, or when coming off the ground, drops the platform
				// velocity and snaps the smoothed normal to the hit normal.
				if (!prevWallGrounded || prevGrounded)
				{
					rb.velocity -= groundVel;
					smoothWallNormal = wallHit.normal;
				}

				tr.Translate(groundVel * bonus * Time.fixedDeltaTime, Space.World);

				if (!grappled && !spinning)
				{
					// On first contact, any downward speed is removed so the wall run starts level
					// or rising.
					if(!prevWallGrounded)
						rb.velocity = new Vector3(rb.velocity.x, Mathf.Max(0, rb.velocity.y), rb.velocity.z);

					if (rb.velocity.y < 0)
					{
						// The float scales by falloff / max(time, falloff). With falloff 1 it is
						// at full strength for the first second of sliding, then 1/t, which is
						// half at 2 s.
						rb.AddForce(-Physics.gravity * wallRunFloatForce *
						(wallRunForceFalloff / Mathf.Max(wallGroundTime, wallRunForceFalloff)) * bonus, ForceMode.Impulse);

						wallGroundTime += Time.fixedDeltaTime;
					}

					smoothWallNormal = Vector3.Slerp(smoothWallNormal, wallHit.normal, wallNormalSmoothRate * Time.fixedDeltaTime);

					// Stick force is skipped during the wall jump window so it does not pull the
					// character back.
					if (wallJumpTime == 0)
					{
						// Applies only when the support moves down; walls whose normal.y is 0.25
						// or more then get no stick, and normal.y 0.1 gives 0.6.
						float yDamper = 1 - ((groundVel.y >= 0) ? 0 : Mathf.Clamp01(Vector3.Dot(wallHit.normal, Vector3.up) * 4));
							rb.AddForce(-smoothWallNormal * wallStickForce * bonus * yDamper, ForceMode.Impulse);
					}
				}
			}
			else
			{
				// While on the ground, a moving wall carries the character only by the part of its
				// velocity pointing out of the wall; a receding wall gives zero.
				tr.Translate(wallVel * Mathf.Clamp01(Vector3.Dot(wallHit.normal, wallVel.normalized)) * Time.fixedDeltaTime, Space.World);
            }
		}

		if (!grounded && !wallGrounded)
		{
			// On the step of leaving all support, platform velocity is handed to the rigidbody,
			// because carry by translation stops here.
			if (prevGrounded || prevWallGrounded)
				rb.velocity += groundVel;
			groundVel = Vector3.zero;
			groundAngVel = 0;

			airTime += Time.fixedDeltaTime;
		}

		if (sameColliderHitTime > 0)
			sameColliderHitTime = Mathf.Max(0, sameColliderHitTime - Time.fixedDeltaTime);
		
		//CROUCHING
		crouching = (InputSimple.GetCrouchButton() && grounded && !grappled);

		if (crouching)
        {
			if (!crouchCol.enabled)
				crouchCol.enabled = true;
			if (standCol.enabled)
				standCol.enabled = false;
        }
        else
        {
			if (crouchCol.enabled)
				crouchCol.enabled = false;
			if (!standCol.enabled)
				standCol.enabled = true;
		}

		// Decay applies when (crouching and not dashing) or during dive end lag; otherwise the
		// factor is restored to 1 at once.
		momentumFactor = (crouching && dashTime == 0 || diveEndTime > 0) ? Mathf.Clamp01(momentumFactor - momentumDecayRate*Time.fixedDeltaTime) : 1;

		//VELOCITY CONTROL INPUT
		moveInput = InputSimple.GetMoveInput();
		// Stick y becomes world z before the camera transform.
		moveInputTransformed = InputSimple.CameraTransformInput(new Vector3(moveInput.x, 0, moveInput.y));

		// Remembers the last real input direction; WallCheck uses it to choose between walls.
		if (moveInputTransformed.sqrMagnitude > 0.001f)
			lastInputTransformed = moveInputTransformed;

		// Caps length at 1 while keeping direction; zero input stays zero.
		moveInputFinal = moveInputTransformed.normalized * Mathf.Clamp01(moveInputTransformed.magnitude);

		if(wallGrounded && !grounded)
        {
			// Pushing into the wall becomes running along it at the same input strength; input
			// aimed straight into the wall projects to zero.
			moveInputFinal = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane
				(moveInputFinal, wallHit.normal), Vector3.up).normalized * moveInputFinal.magnitude;
        }
        else if (wallJumpTime > 0 && !grounded && !wallGrounded)//AT WALL JUMP
        {
			// The lerp weight is t*(1-dot)*0.5, where t is the remaining fraction. With half the
			// window left and input opposite to wallJumpDir, the weight is 0.5*2*0.5 = 0.5 toward
			// wallJumpDir*0.5; input already along wallJumpDir is left unchanged.
			moveInputFinal = Vector3.Lerp(moveInputFinal, wallJumpDir * (wallJumpTime/wallJumpDuration),
				(wallJumpTime/wallJumpDuration) * (1-Vector3.Dot(moveInputFinal.normalized, wallJumpDir)) * 0.5f);
        }

        //DASH VELOCITY
        if (dashTime > 0)
		{
            dashTime = Mathf.Max(0, dashTime - Time.fixedDeltaTime);
            dashStoppedTime = 0;

            // On a wall the dash follows the wall plane; otherwise it goes back to its start
            // direction each step.
            if (wallGrounded && !grounded)
                dashDir = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(dashDir, wallHit.normal), Vector3.up).normalized;
            else
                dashDir = dashDirStart;
            
            // The dash replaces input, so rotation and the velocity equations follow it.
            moveInputFinal = dashDir;

            // Pushes only while horizontal speed is below dashSpeed; on the ground the push
            // follows the slope.
            if (flatVel.magnitude < dashSpeed && !grappled)
			{
				Vector3 appliedDashDir = dashDir;
				if (grounded)
					appliedDashDir = Vector3.ProjectOnPlane(dashDir, groundHit.normal).normalized;
				rb.AddForce(appliedDashDir * dashForce, ForceMode.Impulse);

            }
        }
        else
		{
			dashDir = Vector3.zero;
			dashStoppedTime += Time.fixedDeltaTime;
		}
		
		if (diving)
		{
			diveStartTime += Time.fixedDeltaTime;
		}

		diveEndTime = Mathf.Max(0, diveEndTime - Time.fixedDeltaTime);
		diveEndLagFactor = (diveEndTime > 0) ? diveEndLagSpeedFactor : 1;


		//ROTATION
		if (moveInputFinal.sqrMagnitude > 0.001f)
		{
			// Facing snaps to input each step through rb.rotation, with no turn rate.
			moveRot = Quaternion.LookRotation(moveInputFinal.normalized, Vector3.up);
			rb.rotation = moveRot;
		}

		//VELOCITY CONTROL CALCULATION(S)

		//FORWARD AND SIDE MOVEMENT
		Vector3 moveForward = moveRot * Vector3.forward;
			Vector3 moveSide = moveRot * Vector3.right;
			Vector3 finalMaxInputVel = moveInputFinal * trueMaxSpeed;
		
		float forwardVel = Vector3.Dot(flatVel, moveForward), sideVel = Vector3.Dot(flatVel, moveSide);
		Debug.DrawRay(rb.position, moveForward * forwardVel, Color.blue);
		Debug.DrawRay(rb.position, moveSide * sideVel, Color.red);

		//vvv VARIABLE BODY / EQUATIONS ARE IMPORTANT STUFF vvv
		float forwardAccel = (!grounded ? airDecel : decel) * 
			//if inputting, decel by excess speed
			( (moveInputFinal.sqrMagnitude > 0.001f) ? 
				Mathf.Max(0, forwardVel - finalMaxInputVel.magnitude) * Mathf.Clamp01(Vector3.Dot(moveForward, flatVel.normalized)) * (1-momentumFactor*Mathf.Max(0,Vector3.Dot(flatVel.normalized, moveInputFinal.normalized)))
				//otherwise if moving against the direction of acceleration, decel in opposite
				+ (Vector3.Dot(flatVel.normalized, moveInputFinal.normalized) < 0 && moveInputFinal.sqrMagnitude > 0.001f ? forwardVel : 0)
				: forwardVel );

		// This is the gap between target speed and forward speed, floored at
		// -(1-input)*trueMaxSpeed, boosted by sideways speed, minus braking. With full input,
		// target 10 and forward speed 4 it gives 6; with no input and forward speed 4 on the
		// ground it gives -4 - 5*4 = -24.
		float finalForwardVel = Mathf.Max(( 1-moveInputFinal.magnitude )* -trueMaxSpeed, finalMaxInputVel.magnitude - forwardVel * Mathf.Clamp01(Vector3.Dot(moveForward, flatVel.normalized))) * //always move towards max speed
			( 1 + Mathf.Abs(sideVel) * (!grounded ? airSideVelBoost : sideVelBoost) ) - forwardAccel;//speed up if moving side

		// Sideways velocity is always opposed, never driven.
		float finalSideVel = -sideVel * (!grounded ? airSideVelDecel : sideVelDecel);
			Vector3 finalVel = moveRot * new Vector3(finalSideVel, 0, finalForwardVel);
		//^^^ VARIABLE BODY / EQUATIONS ARE IMPORTANT STUFF ^^^
		
		if(wallGrounded)
        {
			// When facing into the wall, the push is scaled down by how directly it faces the wall
			// and by wall steepness, and in the air the part going into the wall is removed.
			if(Vector3.Dot(moveForward, 
				Vector3.ProjectOnPlane(wallHit.normal, Vector3.up).normalized) < -0.1f)
            {
				finalVel *= Mathf.Clamp01(Vector3.Dot(-moveForward, 
					Vector3.ProjectOnPlane(wallHit.normal, Vector3.up).normalized)) * (1-Mathf.Abs(Vector3.Dot(wallHit.normal,Vector3.up)));
				if (!grounded)
					finalVel = Vector3.ProjectOnPlane(finalVel,
						Vector3.ProjectOnPlane(wallHit.normal, Vector3.up).normalized);
			}
		}

		if (grappled)
		{
			// Within this distance the grapple releases. With radius 0.5 and distance 1, a level
			// hook releases at 1 m and one straight above at 2 m.
			float dampStart = Mathf.Lerp(groundCheckRadius*2, groundCheckDistance*2, Mathf.Abs(Vector3.Dot((grapplePoint - rb.position).normalized, Vector3.up)));
			if (Vector3.Distance(rb.position, grapplePoint) > dampStart)
			{
				// Each step this adds an upward impulse of -gravity, strips velocity that is not
				// along the rope, and pulls along the rope in proportion to grappleReelSpeed minus
				// the current speed toward the hook.
				rb.AddForce(-Physics.gravity, ForceMode.Impulse);
				rb.AddForce(-rb.velocity * (1 - Vector3.Dot(rb.velocity.normalized, (grapplePoint - rb.position).normalized)), ForceMode.Impulse);

				rb.AddForce(
				(grapplePoint - rb.position).normalized *
				grappleForce * (grappleReelSpeed - rb.velocity.magnitude * Vector3.Dot(rb.velocity.normalized, (grapplePoint - rb.position).normalized)), ForceMode.Impulse);
			}
            else
            {
				CancelGrapple();
            }
		}
        else
        {
            if (grounded)
            {
                if (released)
                {
                    //cancel velocity out that goes into ground (with slope normal)
                    finalVel = Vector3.ProjectOnPlane(finalVel, groundHit.normal).normalized * finalVel.magnitude;
                    Debug.DrawRay(rb.position, finalVel);
                }

                //apply equal opposite force on ground
                if (groundHit.rigidbody != null)
                    groundHit.rigidbody.AddForceAtPosition(-finalVel * rb.mass, new Vector3(rb.position.x, groundHit.point.y, rb.position.z), ForceMode.Force);
            }

            float currentAccelFactor = 1;
            if (wallGrounded && moveInputFinal.sqrMagnitude > 0.001f)
            {
                // Scales airborne wall acceleration by speed over target speed raised to a power,
                // clamped to [minWallAccelFactor, 1]. With min 0.2, power 1 and speed 3 of 10, the
                // factor is 0.3.
                currentAccelFactor = Mathf.Clamp(Mathf.Pow(flatVel.magnitude / (trueMaxSpeed * moveInputFinal.magnitude), wallAccelFactorPower), minWallAccelFactor, 1);
            }
            // The impulse is proportional to the gap computed above, so speed closes in on the
            // target each step.
            rb.AddForce(finalVel * (!grounded ? airAccel * currentAccelFactor : accel),
				ForceMode.Impulse);
		}

		//FINAL INPUT
	
		//grapple
		if (grappling)
		{
			// The hook point travels along the ray in flight, tracks the attach point when
			// attached, and otherwise sits on the body.
			finalGrapplePoint = grappleStart + grappleDir * grappleProgressDist;
		}
		else if (grappled)
		{
			finalGrapplePoint = grapplePoint;
		}
        else
        {
			finalGrapplePoint = rb.position;
        }
		if (grapple != null)
			grapple.position = finalGrapplePoint;

		Debug.DrawLine(rb.position, finalGrapplePoint, Color.black);
		
		//jump
		if (jumpButtonHold && (!grounded || justJumped) && !grappled && !diving)
        {
			//variable jump
			if (Time.timeSinceLevelLoad - jumpStartTime <= chosenJumpDuration)
			{
				// Only while the jump is held and airborne, or just started. The curve is
				// sin(pi*(1-t/d)^falloff); with falloff 1 it is 0 at start and end and peaks at
				// the midpoint, while with falloff 2 the midpoint gives sin(pi/4) ≈ 0.71.
				rb.AddForce(Vector3.up * (!wallJumped?jumpForce:wallJumpForce) *
				Mathf.Sin(Mathf.PI * Mathf.Pow(1-(Time.timeSinceLevelLoad - jumpStartTime)/chosenJumpDuration, jumpFalloff)), ForceMode.Impulse);
			}
		}

		//SPIN
		if (spinning)
		{
			spinStoppedTime = 0;
			// The float fades linearly as upward speed nears spinFloatSpeedLimit; with limit 10
			// and rising speed 5 it is at half strength.
			if (!grounded)
				rb.AddForce(Vector3.up * spinFloatForce * (1-Mathf.Clamp01(Mathf.Max(0, rb.velocity.y)/spinFloatSpeedLimit)), ForceMode.Impulse);
			if(Time.timeSinceLevelLoad-spinStartTime > spinDuration)
            {
				spinning = false;
            }
        }
        else
			spinStoppedTime += Time.fixedDeltaTime;
	}

	void GroundCheck()
	{
		// Casts groundCheckRays rays on a circle of groundCheckRadius, rotated by moveRot, plus
		// one centre ray, all shifted one step ahead. The closest hit with normal.y of at least
		// minGroundAngleDot wins. 8 rays are 45 degrees apart; with 0 rays, nothing is cast and
		// the character is not grounded.
		groundHit = new RaycastHit();

        if (groundCheckRays > 0)
        {
            float shortestDist = float.PositiveInfinity;

            float angle = 0;
            for (int i = 0; i < groundCheckRays; i++)
            {
                Vector3 rayPoint = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                Ray ray = new Ray(rb.position + Vector3.up * groundCheckHeightStart + moveRot * rayPoint * groundCheckRadius + trueVelocity, Vector3.down * groundCheckDistance);

                RaycastHit hit = new RaycastHit();
                if (Physics.Raycast(ray, out hit, groundCheckDistance, groundCheckMask, QueryTriggerInteraction.Ignore)
                    && hit.distance < shortestDist 
                    && Vector3.Dot(hit.normal, Vector3.up) >= minGroundAngleDot)
                {
                    shortestDist = hit.distance;
                    groundHit = hit;
                }
                Debug.DrawRay(ray.GetPoint(0), Vector3.down * groundCheckDistance, Color.magenta);

                angle += (2 * Mathf.PI) / groundCheckRays;
            }

            RaycastHit middleHit = new RaycastHit();
            // The centre ray replaces the ring result only when strictly closer.
            if (Physics.Raycast(rb.position + Vector3.up * groundCheckHeightStart + trueVelocity,
                Vector3.down, out middleHit, groundCheckDistance, groundCheckMask, QueryTriggerInteraction.Ignore)
                && middleHit.distance < shortestDist
                && Vector3.Dot(middleHit.normal, Vector3.up) >= minGroundAngleDot)
            {
                shortestDist = middleHit.distance;
                groundHit = middleHit;
            }
            Debug.DrawRay(rb.position + Vector3.up * groundCheckHeightStart + trueVelocity,
                Vector3.down * groundCheckDistance, Color.magenta);
        }

        grounded = (groundHit.collider != null);
        

        if (grounded)
        {
			// Platform velocity is sampled under the body at the hit's height.
			groundVel = Vector3.zero;
			groundAngVel = 0;
			if (groundHit.collider.GetComponent<MovingPlatform>() != null)
            {
				groundVel = groundHit.collider.GetComponent<MovingPlatform>().GetPointVelocity(new Vector3(rb.position.x, groundHit.point.y, rb.position.z));
				groundAngVel = groundHit.collider.GetComponent<MovingPlatform>().angularVelocity.y;
            }
		}
	}
	void WallCheck()
	{
		// Needs more than one section and ray, since both are divided by count minus 1, and is
		// skipped while spinning or diving. Heights span -h/2..h/2: h=1 with 3 sections gives
		// -0.5, 0 and 0.5, and crouching drops the top one.
		wallHit = new RaycastHit();

		wallHits.Clear();

        if (wallCheckSections > 1 && wallCheckRays > 1 && !spinning && !diving)
        {
            for (int i = 0; i < wallCheckSections-(!crouching ? 0 : 1); i++)
            {
                float height = (wallCheckHeight * -0.5f) + wallCheckHeight * (i * (1f / (wallCheckSections - 1)));

                for (int j = 0; j < wallCheckRays; j++)
                {
                    // The fan spans wallCheckRange of a full turn, centred on forward: 0.5 covers
                    // -90 to +90 degrees, which is 45 degrees apart with 5 rays.
                    float angle = (2 * Mathf.PI) * (wallCheckRange * -0.5f + 
						wallCheckRange * (j * (1f/(wallCheckRays-1))));

                    Ray ray = new Ray(
                        rb.position + Vector3.up * (height+wallCheckHeightStart) +
                        (rb.velocity + groundVel * (!grounded ? 1 : 0)) * Time.fixedDeltaTime,
                        tr.TransformDirection(new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle))) * wallCheckDistance);

                    RaycastHit hit = new RaycastHit();
                    // Only near-vertical surfaces count, with |normal.y| at most maxWallAngleDot.
                    if (Physics.Raycast(ray, out hit, wallCheckDistance, wallCheckMask, QueryTriggerInteraction.Ignore)
						&& Mathf.Abs(Vector3.Dot(hit.normal, Vector3.up)) <= maxWallAngleDot)
                    {
						wallHits.Add(hit);
                    }
                    
                    Debug.DrawRay(ray.GetPoint(0), tr.TransformDirection(new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle))) * wallCheckDistance, Color.blue);
				}
			}
		}
		// Picks the wall most opposed to the last input direction; near ties go to the closest
		// hit. The first hit is always taken because wallHit starts empty.
		float wallMaxDot = -1;
		float wallShortestDist = float.PositiveInfinity;

		for (int i = 0; i < wallHits.Count; i++)
		{
			float dot = Vector3.Dot(lastInputTransformed.normalized, -wallHits[i].normal);
			if ( dot > wallMaxDot || wallHit.collider == null)
            {
				wallMaxDot = dot;
				wallShortestDist = wallHits[i].distance;
				wallHit = wallHits[i];
            }
            else if (Mathf.Approximately(dot, wallMaxDot))
				if(wallHits[i].distance < wallShortestDist)
				{
					wallShortestDist = wallHits[i].distance;
					wallHit = wallHits[i];
				}
		}

		wallGrounded = wallHit.collider != null;
		
		if(wallGrounded)
        {
            // In the air, the wall's platform velocity replaces groundVel; wallVel is kept
            // separately for the grounded push.
            if (!grounded)
            {
                groundVel = Vector3.zero;
                groundAngVel = 0;

                if (wallHit.collider.GetComponent<MovingPlatform>() != null)
                {
                    groundVel = wallHit.collider.GetComponent<MovingPlatform>().GetPointVelocity(new Vector3(rb.position.x, wallHit.point.y, rb.position.z));
                    groundAngVel = wallHit.collider.GetComponent<MovingPlatform>().angularVelocity.y;
                }
            }

            wallVel = Vector3.zero;
            if (wallHit.collider.GetComponent<MovingPlatform>() != null)
            {
				wallVel = wallHit.collider.GetComponent<MovingPlatform>().GetPointVelocity(new Vector3(rb.position.x, wallHit.point.y, rb.position.z));
            }
        }
		else
        {
			wallVel = Vector3.zero;
        }
	}

	void Update()
	{
		flatVel.Set(rb.velocity.x, 0, rb.velocity.z);

		if (!diving)
		{
			if (InputSimple.GetJumpButtonDown())
			{
				// Jumping while grappled releases the hook and, in the air, gives the jump start
				// speed there.
				if (grappled)
				{
					CancelGrapple();
					if (!grounded && !wallGrounded)
							rb.velocity = new Vector3(flatVel.x, Mathf.Clamp(rb.velocity.y, 0, maxJumpStartSpeed) + (usedAirJump?0:jumpStartSpeed),
								flatVel.z);
				}

			if (!jumpButtonHold && !justJumped)
			if (grounded || airGrounded || wallGrounded)
			if(!grappled)
			{
				jumpButtonHold = true;
				jumpStartTime = Time.timeSinceLevelLoad;
				justJumped = true;
					// Upward speed is clamped to [0, maxJumpStartSpeed], then jumpStartSpeed is
					// added. Falling at -3 becomes 10, and rising at 15 with a max of 10 becomes
					// 20.
					rb.velocity = new Vector3(flatVel.x, Mathf.Clamp(rb.velocity.y, 0, maxJumpStartSpeed) + (usedAirJump?0:jumpStartSpeed),
						flatVel.z);
				wallJumped = false;
					chosenJumpDuration = trueJumpDuration;
				jumpEvent.Invoke();

				if (wallGrounded && !grounded)
				{
					// A wall jump pushes away from the wall horizontally and opens the steering
					// window.
					wallJumpDir = Vector3.ProjectOnPlane(wallHit.normal, Vector3.up).normalized;
					rb.AddForce(wallJumpDir * wallJumpStartForce, ForceMode.VelocityChange);
					wallJumpTime = wallJumpDuration;
					wallJumped = true;
					prevWallJumped = currentWallJumped;
					currentWallJumped = wallHit.collider;
				}
			}
		}
		else if (!InputSimple.GetJumpButton())
		{
			// justJumped blocks a new jump and lets the jump force run on the ground. It clears
			// only once the character is supported and past half the jump duration.
			jumpButtonHold = false;
				if (grounded || wallGrounded)
				if (Time.timeSinceLevelLoad - jumpStartTime > chosenJumpDuration * 0.5f)
				{
						justJumped = false;
				}
		}
		}
		else
		{
			// Diving disables jumping.
			jumpButtonHold = false;
			justJumped = false;
		}

		//DIVE
		if (InputSimple.GetCrouchButtonDown())
		{
			// A dive is airborne only. It removes downward speed, cancels any dash and stops the
			// hook in flight.
			if(!diving && !grounded && !spinning && !grappled)
            {
				diving = true;
				rb.velocity = new Vector3(flatVel.x, Mathf.Max(0, rb.velocity.y), flatVel.z);
				diveStartTime = 0;
				diveEndTime = 0;
				dashTime = 0;
				if (grappling)
				{
					grappling = false;
				}
			}
		}

		
		//DASH
		if(
			InputSimple.GetDashButtonDown() 
			&& dashTime == 0 
			&& !(dashStoppedTime < dashDelay)
			)
			if (grounded || !usedAirDash)
			if(!grappled && !spinning && !diving)
			{
				// Needs no active dash, dashStoppedTime of at least dashDelay, and ground or an
				// unused air dash. An air dash uses it up and removes downward speed.
				StartDash();

				if (!grounded)
				{
					usedAirDash = true;
					rb.velocity = new Vector3(flatVel.x, Mathf.Max(0, rb.velocity.y), flatVel.z);
				}
			}

		//GRAPPLE
		if (InputSimple.GetGrappleButtonDown())
		{
			if(!grappling && !spinning && !diving)
            {
				if (!grappled)
				{
					// The first air launch also removes downward speed; pressing while attached
					// releases instead.
					StartCoroutine(GrappleLaunch());

					if (!grounded && !usedAirGrapple)
					{
						usedAirGrapple = true;
						rb.velocity = new Vector3(flatVel.x, Mathf.Max(0, rb.velocity.y), flatVel.z);
					}
					grappleLaunchEvent.Invoke();
				}
				else
				{
					CancelGrapple();
				}
            }
		}

		//SPIN
		if(InputSimple.GetSpinButtonDown())
        {
			if(!spinning && spinStoppedTime >= spinDelay && !grappling && !grappled && !diving)
            {
				// Allowed on the ground or in open air, not while clinging to a wall; the first
				// air spin adds an upward bump.
				if (grounded || !wallGrounded)
                {
					spinning = true;
					spinStartTime = Time.timeSinceLevelLoad;
					spinEvent.Invoke();

					if(!grounded && !usedAirSpin)
                    {
						rb.velocity = new Vector3(flatVel.x, Mathf.Clamp(rb.velocity.y, 0, maxJumpStartSpeed) + spinStartFloatSpeed,
							flatVel.z);

						usedAirSpin = true;
                    }
                }
            }
        }
	}

	void StartDash()
    {
		dashTime = dashDuration;
		// With no input it dashes along the current facing, otherwise along moveRot.
		dashDir = (moveInputFinal.sqrMagnitude <= 0.001f) ? tr.forward : moveRot * Vector3.forward;
		dashDirStart = dashDir;
		dashEvent.Invoke();
	}

	void CancelGrapple()
	{
		grappled = grappling = false;
		// Clearing the hit makes grapplePoint fall back to the character's position.
		grappleHit = new RaycastHit();
	}

	/// <summary>
	/// Each physics step, it casts from the start point to the current reach plus 0.1. A
	/// near-vertical hit attaches and cancels velocity, jump, dash and dive; a flatter hit bends
	/// the direction up the surface; otherwise the reach grows by grappleSpeed*dt. The loop ends on
	/// attach, when grappling is cleared, or past grappleDistance.
	/// </summary>
	IEnumerator GrappleLaunch()
	{
		grappling = true;
		grappled = false;

		grappleStart = rb.position;
		grappleDir = (wallGrounded && !grounded) ? Vector3.ProjectOnPlane(tr.forward, wallHit.normal).normalized : tr.forward;
		grappleHit = new RaycastHit();
		grappleProgressDist = 0;

		while(!grappled && grappling && grappleProgressDist <= grappleDistance)
        {
			Debug.DrawRay(grappleStart, grappleDir*grappleProgressDist);

			bool grappleHitBool = Physics.Raycast(grappleStart, grappleDir,
				out grappleHit, grappleProgressDist + 0.1f, wallCheckMask, QueryTriggerInteraction.Ignore);

			if (grappleHitBool
				&& Mathf.Abs(Vector3.Dot(grappleHit.normal, Vector3.up)) <= maxWallAngleDot)
			{
				grappled = true;
				localGrapplePoint = grappleHit.transform.InverseTransformPoint(grappleHit.point);
				rb.velocity = Vector3.zero;
				jumpButtonHold = false;
				justJumped = false;
				diveEndTime = 0;
				dashTime = 0;
				if (diving)
				{
					diving = false;
					diveEndTime = 0;
					diveStartTime = 0;
				}
			}
			else
			{
				grappleProgressDist += grappleSpeed*Time.fixedDeltaTime;
				if (grappleHitBool)
				{
					Vector3 dirVel = grappleDir * grappleSpeed * Time.fixedDeltaTime;

					// Lifts the aim by step length times the tangent of the slope: a 0.2 step on a
					// 30 degree slope rises about 0.115.
					grappleDir = (grappleHit.point +
					new Vector3(dirVel.x, dirVel.magnitude * Mathf.Tan(Vector3.Angle(grappleHit.normal, Vector3.up) * Mathf.Deg2Rad), dirVel.z) - grappleStart).normalized;
				}
			}

			yield return new WaitForFixedUpdate();
		}

        // Ends the flight state; grappled stays true if the hook attached.
        grappling = false;
    }
}
