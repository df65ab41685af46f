/*
 * Drives a separate visual model, characterHolder, from the Rigidbody and from state exposed by
 * CharacterSimple. Awake unparents the holder. Each FixedUpdate then places it at the body's
 * predicted position, offsets it so feet or hands meet the ground or wall, and turns it towards a
 * smoothed facing with a lean from turning speed. The same step writes blend values, flags and
 * layer weights to the Animator. The public Trigger and Start methods let callers signal events
 * such as jump, landing, dash, spin and grapple; they set triggers or timers that FixedUpdate runs
 * down.
 */
using UnityEngine;

public class CharacterAnimation : MonoBehaviour
{
  private Transform tr;
  private Rigidbody rb;
  private CharacterSimple characterControl;

  private Animator animControl;
  public Transform characterHolder;
  private Quaternion rotPrev = Quaternion.identity;
  private Transform holderChild;
  public Transform[] footAnchors;
  public Transform[] handAnchors;

  /// <summary>
  /// The first child's forward is set to the holder's up during spins, so its up points along the
  /// facing and -up is backward. Without a child, this object's back is used.
  /// </summary>
  public Vector3 holderChildBack
  {
    get
    {
      if(holderChild != null)
        return -holderChild.up;
      else
        return -transform.forward;
    }
  }

  /// <summary>
  /// Facing that the holder turns towards. forwardAngle is the smoothed yaw in radians, and upAngle
  /// is the smoothed y part of the facing.
  /// </summary>
  private Vector3 targetForward = Vector3.forward;
  private float forwardAngle = 0f;
  private float upAngle = 0f;
  public float smoothRotateRate = 1f;

  private Vector3 tiltDir = Vector3.up;
  public float tiltAngle = 30f;
  public float tiltAmount = 0.1f;
  public float tiltSmoothness = 1f;
  private float rotSpeed = 0f;

  /// <summary>
  /// Eased towards (speed/maxSpeed)^5, so slope pitching only matters near top speed. At half speed
  /// the target is about 0.03.
  /// </summary>
  private float slopeBlend = 0f;

  public float maxWalkAnimSpeed = 1f;
  private float crouchBlend = 0f;
  public float crouchBlendRate = 1f;
  private float slideBlend = 0f;
  public float slideBlendRate = 1f;
  public float slideSpeedMin = 10f;
  public float slideSpeedMax = 20f;

  public float fallBlendOffset = 0.5f;
  public float fallBlendFactor = 0.1f;

  /// <summary>
  /// Counts down from hunchStart; its sine gives the landing layer's weight.
  /// </summary>
  private float hunchTime = 0f;
  public float hunchRate = 1f;
  public float hunchStart = Mathf.PI;
  private float hunchAmount = 1f;
  public float hunchSpeedLimit = 10f;

  public float wallRunSpeedFactor = 0.1f;

  public int spinRotations = 3;
  /// <summary>
  /// Remaining spin angle, unwound to 0 as spinTime counts down.
  /// </summary>
  private float spinRadians = 0f;
  private float spinTime = 0f;
  public float spinDecayPower = 1f;
  public float spinEndLag = 0.1f;

  private float grappleReach = 0f;

  public float idleBreatheAmount = 1f;
  public float breatheIncreaseRate = 1f;
  public float breatheDecreaseRate = 1f;
  private float breatheAmount = 0f;

  public float groundDotOffset = 0f;
  public float groundDotOffsetSlide = 0f;

  private Vector3 anchorOffset = Vector3.zero;
  public float anchorOffsetSmoothing = 1f;

  // Initialization
  private void Awake()
  {
    tr = transform;
    rb = GetComponent<Rigidbody>();
    // Both components are used unchecked in FixedUpdate.
    characterControl = GetComponent<CharacterSimple>();

    targetForward = tr.forward;
    forwardAngle = Mathf.Atan2(targetForward.x, targetForward.z);

    if(characterHolder != null)
    {
      rotPrev = characterHolder.rotation;
      // Detached so the holder no longer inherits the body's transform; FixedUpdate sets its world
      // pose directly.
      characterHolder.parent = null;
      animControl = characterHolder.GetComponentInChildren<Animator>();
      // The holder is expected to have a child; the first one is the spin pivot.
      holderChild = characterHolder.GetChild(0);
    }
  }

  // Physics updates
  private void FixedUpdate()
  {
    if(characterHolder == null || animControl == null) return;

    // Get relevant values
    float speed = characterControl.flatVel.magnitude;
    // Speed 5 against a maxSpeed of 10 gives 0.5.
    float speedBlend = Mathf.Clamp01(speed / characterControl.maxSpeed);

    slopeBlend = Mathf.Lerp(slopeBlend, Mathf.Pow(speed / characterControl.maxSpeed, 5), slideBlendRate * Time.fixedDeltaTime);

    // Copy position
    characterHolder.position = tr.position + (rb.velocity * Time.fixedDeltaTime);

    // Copy rotation
    rotPrev = characterHolder.rotation;

    // Calculate forward target
    if(!characterControl.spinning)
    {
      if(characterControl.grappled)
      {
        targetForward = (characterControl.finalGrapplePoint - tr.position).normalized;
      }
      else if(characterControl.wallGrounded && !characterControl.grounded)
      {
        // Removing the part that points into the wall leaves a facing along the wall.
        targetForward = Vector3.ProjectOnPlane(tr.forward, Vector3.ProjectOnPlane(characterControl.wallNormal, Vector3.up)).normalized; // Get rotation towards vertical wall plane

        // Facing straight into the wall leaves a zero vector, so a direction along the wall is
        // taken from the cross product instead.
        if(targetForward.sqrMagnitude == 0f)
          targetForward = Vector3.Cross(characterControl.wallNormal, characterHolder.up).normalized;
      }
      else if(characterControl.grounded)
      {
        // The y part is replaced by -cos of the angle between ground normal and facing. On flat
        // ground that angle is 90°, giving no pitch. Facing downhill it is under 90°, giving a
        // downward pitch. slopeBlend weights the result.
        targetForward = Vector3.Slerp(tr.forward, new Vector3(tr.forward.x, -Mathf.Cos(Vector3.Angle(characterControl.groundNormal, tr.forward) * Mathf.Deg2Rad), tr.forward.z).normalized, slopeBlend);
      }
      else
      {
        targetForward = tr.forward;
      }
    }
    else
    {
      // While spinning, the last facing is kept but flattened.
      targetForward = new Vector3(targetForward.x, 0f, targetForward.z).normalized;
    }

    // Calculate ground anchoring
    if(characterControl.grounded)
    {
      // For each foot, the distance from the body along the normal is compared with the ground
      // point's. A foot 1.1 below the body when the ground is 1.0 below gives a lift of 0.1. Only
      // positive gaps count.
      float furthestUpDist = 0f;

      for(int i = 0; i < footAnchors.Length; i++)
      {
        float anchorDist = Vector3.Distance(Vector3.Project(tr.position, characterControl.groundNormal), Vector3.Project(footAnchors[i].position, characterControl.groundNormal)) - Vector3.Distance(Vector3.Project(tr.position, characterControl.groundNormal), Vector3.Project(characterControl.groundPoint, characterControl.groundNormal));

        if(anchorDist > furthestUpDist) furthestUpDist = anchorDist;
      }

      // On a slope, 1 - dot(normal, up) grows from 0 on flat ground, and it lowers the target by
      // an offset blended between the normal and slide values.
      anchorOffset = Vector3.Lerp(anchorOffset, Vector3.up * (furthestUpDist - (1f - Vector3.Dot(characterControl.groundNormal, Vector3.up)) * Mathf.Lerp(groundDotOffset, groundDotOffsetSlide, slideBlend)), anchorOffsetSmoothing * Time.fixedDeltaTime);
    }
    // Calculate wall anchoring
    else if(characterControl.wallGrounded && !characterControl.grounded)
    {
      // The lean eases towards up projected onto the wall plane.
      tiltDir = Vector3.Slerp(tiltDir, Vector3.ProjectOnPlane(Vector3.up, characterControl.wallNormal).normalized, tiltSmoothness * Time.fixedDeltaTime);

      float furthestUpDist = 0f;

      for(int i = 0; i < footAnchors.Length; i++)
      {
        float anchorDist = Vector3.Distance(Vector3.Project(tr.position, characterControl.wallNormal), Vector3.Project(footAnchors[i].position, characterControl.wallNormal)) - Vector3.Distance(Vector3.Project(tr.position, characterControl.wallNormal), Vector3.Project(characterControl.wallPoint, characterControl.wallNormal));

        if(anchorDist > furthestUpDist) furthestUpDist = anchorDist;
      }

      // Only hands lying between the body and the wall count.
      for(int i = 0; i < handAnchors.Length; i++)
      {
        if(Vector3.Dot((tr.position - handAnchors[i].position).normalized, characterControl.wallNormal) > 0f)
        {
          float anchorDist = Vector3.Distance(Vector3.Project(tr.position, characterControl.wallNormal), Vector3.Project(handAnchors[i].position, characterControl.wallNormal)) - Vector3.Distance(Vector3.Project(tr.position, characterControl.wallNormal), Vector3.Project(characterControl.wallPoint, characterControl.wallNormal));

          if(anchorDist > furthestUpDist) furthestUpDist = anchorDist;
        }
      }

      // Pushes the holder out along the wall normal.
      anchorOffset = Vector3.Lerp(anchorOffset, characterControl.wallNormal * furthestUpDist, anchorOffsetSmoothing * Time.fixedDeltaTime);
    }
    else
    {
      // In the air, the offset eases back to zero.
      anchorOffset = Vector3.Lerp(anchorOffset, Vector3.zero, anchorOffsetSmoothing * Time.fixedDeltaTime);
    }

    characterHolder.position += anchorOffset;

    // Smooth forward rotation
    float targetForwardAngle = Mathf.Atan2(targetForward.x, targetForward.z);

    // Atan2 gives values in [-π, π], so the current angle is shifted one turn to make Lerp take
    // the short way. For example, current 3.0 and target -3.0 become -3.28 to -3.0.
    if(forwardAngle - targetForwardAngle > Mathf.PI)
    {
      forwardAngle -= Mathf.PI * 2f;
    }
    else if(targetForwardAngle - forwardAngle > Mathf.PI)
    {
      forwardAngle += Mathf.PI * 2f;
    }

    forwardAngle = Mathf.Lerp(forwardAngle, targetForwardAngle, smoothRotateRate * Time.fixedDeltaTime);
    upAngle = Mathf.Lerp(upAngle, targetForward.y, smoothRotateRate * Time.fixedDeltaTime);

    // Set rotation
    characterHolder.rotation = Quaternion.LookRotation(new Vector3(Mathf.Sin(forwardAngle), upAngle, Mathf.Cos(forwardAngle)).normalized, tiltDir);

    // Set tilt
    rotSpeed = Mathf.Lerp(rotSpeed, Vector3.Angle(characterHolder.forward, rotPrev * Vector3.forward) * -Mathf.Sign(Vector3.Cross(characterHolder.forward, rotPrev * Vector3.forward).y) * tiltAmount * (characterControl.grounded ? 1f : 0f), tiltSmoothness * Time.fixedDeltaTime);

    // rotSpeed, just computed, is the degrees turned since rotPrev, signed by turn direction,
    // times tiltAmount, and zero off the ground. tiltAngle 30, rotSpeed 1 and speedBlend 0.5 give
    // 15°.
    float targetTiltAngle = tiltAngle * Mathf.Deg2Rad * rotSpeed * speedBlend;
    // A level frame yawed to the holder, so the lean rolls around the facing.
    Quaternion holderRot = Quaternion.LookRotation(characterHolder.forward, Vector3.up);

    if(characterControl.grounded)
    {
      tiltDir = holderRot * new Vector3(Mathf.Sin(targetTiltAngle), Mathf.Cos(targetTiltAngle), 0f);
    }
    else if(!characterControl.wallGrounded)
    {
      tiltDir = Vector3.Slerp(tiltDir, Vector3.up, tiltSmoothness * Time.fixedDeltaTime); // Return tilt towards up
    }

    // Set animation variables
    crouchBlend = Mathf.Lerp(crouchBlend, characterControl.crouching ? 1f : 0f, crouchBlendRate * Time.fixedDeltaTime);

    animControl.SetFloat("CrouchBlend", crouchBlend);

    animControl.SetBool("Grounded", characterControl.grounded);

    animControl.SetFloat("MoveInput", characterControl.moveInputFinal.magnitude);

    animControl.SetBool("Crouching", characterControl.crouching);

    // A dash forces the blend to 1. Otherwise the speed fraction between slideSpeedMin and
    // slideSpeedMax is raised to the 10th power, so halfway gives about 0.001.
    if(characterControl.dashTime > 0f) slideBlend = Mathf.Lerp(slideBlend, 1f, slideBlendRate * Time.fixedDeltaTime);
    else                               slideBlend = Mathf.Lerp(slideBlend, Mathf.Pow(Mathf.Clamp01((speed - slideSpeedMin) / (slideSpeedMax - slideSpeedMin)), 10), slideBlendRate * Time.fixedDeltaTime);

    animControl.SetFloat("SlideBlend", slideBlend);

    animControl.SetFloat("Speed", speed);
    animControl.SetFloat("WalkBlend", speedBlend);
    // Playback is never slower than normal; with maxWalkAnimSpeed 1 it stays at 1.
    animControl.SetFloat("WalkAnimSpeed", Mathf.Clamp(speed / characterControl.maxSpeed, 1f, maxWalkAnimSpeed));
    animControl.SetFloat("CrouchWalkSpeed", characterControl.moveInputFinal.magnitude);

    // Falling at 5 with offset 0.5 and factor 0.1 gives 1, and rising at 5 gives 0.
    animControl.SetFloat("FallBlend", Mathf.Clamp01(fallBlendOffset - rb.velocity.y * fallBlendFactor));

    animControl.SetBool("WallGrounded", characterControl.wallGrounded && !characterControl.grounded);
    // Centered on 0.5 and pushed to one side by the wall's side relative to the holder's right,
    // more strongly with speed.
    float wallRunBlend = 0.5f + Vector3.Dot(characterHolder.right, characterControl.wallNormal) * (0.1f + speed * wallRunSpeedFactor);
    animControl.SetFloat("WallRunBlend", Mathf.Clamp01(wallRunBlend));

    animControl.SetBool("Diving", characterControl.diving);

    animControl.SetBool("Dashing", characterControl.dashTime > 0f);

    animControl.SetBool("Spinning", characterControl.spinning);
    if(holderChild != null && spinTime > 0f)
    {
      spinTime = Mathf.Max(0f, spinTime - Time.fixedDeltaTime);

      // Full turns times (remaining fraction)^spinDecayPower. With 3 rotations, half the time left
      // and power 1, that gives 3π.
      spinRadians = Mathf.Lerp(0f, spinRotations * Mathf.PI * 2f, Mathf.Pow(spinTime / (characterControl.spinDuration + spinEndLag), spinDecayPower));

      // The child's forward stays along the holder's up, and its up rotates around it by
      // -spinRadians.
      holderChild.localRotation = Quaternion.LookRotation(Vector3.up, new Vector3(Mathf.Sin(-spinRadians), 0f, Mathf.Cos(-spinRadians)));
    }

    // Runs at half rate while diveEndTime is positive. With hunchStart π, sin rises from 0 to a
    // peak at π/2 and falls to 0, so the layer fades in and out.
    hunchTime = Mathf.Max(0f, hunchTime - hunchRate * (characterControl.diveEndTime > 0f ? 0.5f : 1f) * Time.fixedDeltaTime);
    animControl.SetLayerWeight(1, Mathf.Clamp01(Mathf.Sin(hunchTime) * hunchAmount));

    animControl.SetBool("Grappled", characterControl.grappled);

    // Grappling arm length
    if(characterControl.grappling)
      grappleReach = Mathf.Clamp01(grappleReach + 50f * Time.fixedDeltaTime);
    else
      grappleReach = Mathf.Clamp01(grappleReach - 10f * Time.fixedDeltaTime);

    // The arm layer extends over 1/50 s and retracts over 1/10 s.
    animControl.SetLayerWeight(2, grappleReach);

    // Breathing
    if(characterControl.moveInputFinal.sqrMagnitude > 0.01f || !characterControl.grounded || characterControl.spinning)
    {
      // The target is never below the current amount: idle plus input magnitude on the ground, or
      // idle plus 1 in the air or while spinning.
      float targetBreatheAmount = Mathf.Max(breatheAmount, idleBreatheAmount + ((characterControl.grounded && !characterControl.spinning) ? characterControl.moveInputFinal.magnitude : 1f));

      // Rises at twice breatheIncreaseRate, capped at the target and at 1.
      breatheAmount = Mathf.Min(1f, Mathf.Min(targetBreatheAmount, breatheAmount + breatheIncreaseRate * 2f * Time.fixedDeltaTime));
    }
    else
    {
      // Eases down, but not below the idle amount.
      breatheAmount = Mathf.Max(idleBreatheAmount, breatheAmount - breatheDecreaseRate * Time.fixedDeltaTime);
    }

    animControl.SetFloat("BreatheBlend", breatheAmount);
  }

  public void TriggerJump()
  {
    animControl.SetTrigger("Jump");
  }

  public void TriggerLand(float landVel, bool diving)
  {
    // A new hunch starts only when the previous one has nearly run out.
    if(hunchTime < 0.1f)
    {
      hunchTime = hunchStart;

      // A dive forces full strength: -(-limit)/limit = 1. Otherwise a landVel of -5 with a limit
      // of 10 gives 0.5.
      if(diving) landVel = -hunchSpeedLimit;

      hunchAmount = Mathf.Clamp01(-landVel / hunchSpeedLimit);
    }
  }

  public void StartDash()
  {
    if(!characterControl.crouching)
      animControl.SetTrigger("DashStart");
  }

  public void StartSpin()
  {
    // The same total is the divisor at spinRadians, so the fraction starts at 1.
    spinTime = characterControl.spinDuration + spinEndLag;
  }

  public float spinProgress
  {
    get
    {
      // 0 when a spin starts, 1 once it has fully unwound, and 1 before any spin.
      return 1f - (spinRadians / (spinRotations * Mathf.PI * 2f));
    }
  }

  public void StartGrapple()
  {
    animControl.SetTrigger("GrappleLaunch");
  }

  private void OnDrawGizmos()
  {
    if(characterHolder != null)
      DrawChildren(characterHolder);
  }

  /// <summary>
  /// Recurses through the whole hierarchy, drawing a small sphere and red, green and blue rays for
  /// right, up and forward.
  /// </summary>
  private void DrawChildren(Transform t)
  {
    Gizmos.color = new Color(1f, 1f, 0f, 0.5f);

    Gizmos.DrawWireSphere(t.position, 0.02f);

    Gizmos.color = new Color(1f, 0f, 0f, 0.5f);
    Gizmos.DrawRay(t.position, t.right * 0.1f);

    Gizmos.color = new Color(0f, 1f, 0f, 0.5f);
    Gizmos.DrawRay(t.position, t.up * 0.1f);

    Gizmos.color = new Color(0f, 0f, 1f, 0.5f);
    Gizmos.DrawRay(t.position, t.forward * 0.1f);

    if(t.childCount > 0)
    {
      for(int i = 0; i < t.childCount; i++)
      {
        DrawChildren(t.GetChild(i));
      }
    }
  }
}
