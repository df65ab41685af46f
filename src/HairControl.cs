/*
 * Drives a chain of hair segments each physics step in one of three modes chosen from
 * CharacterSimple's flags: free sway, a sweep around the character while spinning, or a line out
 * to the grapple point. Awake records the first segment's rest pose and parent, then Initialize
 * detaches every segment, so from then on each one is placed in world space every step.
 * FixedUpdate picks the mode and blade spin, then calls the matching update on each segment in
 * chain order. GetGrapplePathPoint supplies the grapple curve, and the static HairLook maps a
 * direction frame onto the bone axes.
 */
using UnityEngine;

public class HairControl : MonoBehaviour
{
    private Transform tr;
    private Rigidbody rb;
    private CharacterSimple characterControl;
    private CharacterAnimation characterAnim;

    public enum HairMode { Free, Spin, Grapple }

    public Transform characterHolder;
    public Transform hand;
    public Transform blade;
    public HairSegment[] hairSegments;
    private Transform hairParent;

    public HairMode mode = HairMode.Free;

    //when spinning
    public float spinRate = 1.0f;
    private float spinRadius = 1f;
    public float spinRadiusMin = 1f;
    public float spinRadiusMax = 1f;
    private float spinDir = 0f;
    private float spinCurve = 0f;
    public float spinCurveMax = 0f;
    public float spinCurveTwist = 1.0f;
    public float spinCurveTwistDistFactor = 1.0f;
    public float spinEffectPower = 1.0f;

    //BLADE
    private float bladeStartOffset = 0f;
    public float bladeTipPos = 0f;
    public float bladeSpinSpeed = 1.0f;
    private float bladeSpin = 0f;

    //start pose
    private Vector3 hairStart = Vector3.zero;
    private Quaternion hairStartRot = Quaternion.identity;

    private Vector3 smoothGrapplePoint = Vector3.zero;

    private Vector3 smoothVel = Vector3.down;

    private void Awake()
    {
        tr = transform;
        rb = GetComponent<Rigidbody>();
        characterControl = GetComponent<CharacterSimple>();
        characterAnim = GetComponent<CharacterAnimation>();

        if (hairSegments.Length > 0)
        {
            // Read before the Initialize loop, because Initialize unparents each segment. The rest
            // pose is kept in hairParent's local space, so later TransformPoint and
            // TransformDirection calls follow the character.
            hairParent = hairSegments[0].transform.parent;
            hairStart = hairSegments[0].transform.localPosition;
            hairStartRot = hairSegments[0].transform.localRotation;
            // Rest local x of the blade, restored at the start of every FixedUpdate.
            bladeStartOffset = blade.localPosition.x;

            for (int i = 0; i < hairSegments.Length; i++)
            {
                // Normalized position along the chain is i/(n-1): with 5 segments the values are
                // 0, 0.25, 0.5, 0.75 and 1, and a lone segment gets 0. Only segment 0 is flagged as
                // the base.
                hairSegments[i].Initialize(i == 0, (i * 1f) / Mathf.Max(1, hairSegments.Length - 1), tr);
            }
        }
    }

    private void FixedUpdate()
    {
        // hairParent stays null only when hairSegments is empty, so the component does nothing
        // without segments.
        if (hairParent == null)
            return;

        //movement state
        smoothGrapplePoint = Vector3.Lerp(smoothGrapplePoint, characterControl.finalGrapplePoint, 10f * Time.fixedDeltaTime);
        smoothVel = Vector3.Lerp(smoothVel, Vector3.Lerp(Vector3.down, -rb.velocity.normalized, rb.velocity.magnitude * 0.05f), 20f * Time.fixedDeltaTime).normalized;
        Vector3 opVel = Vector3.Lerp(-characterHolder.forward, Vector3.up, characterControl.flatVel.sqrMagnitude).normalized;

        //reset default blade position
        blade.localPosition = Vector3.right * bladeStartOffset;

        //set mode and setup
        if (characterControl.spinning)
        {
            mode = HairMode.Spin;
            bladeSpin = bladeSpinSpeed;
        }
        else if (characterControl.grappling || characterControl.grappled)
        {
            mode = HairMode.Grapple;

            //trim blade if grapple already shot
            if (characterControl.grappled)
            {
                bladeSpin = 0f;
                blade.localPosition = Vector3.right * bladeTipPos;
            }
            else
            {
                bladeSpin = bladeSpinSpeed;
            }
        }
        else
        {
            mode = HairMode.Free;
            // In free mode the spin rate is the squared length of the character's velocity plus
            // ground velocity; a combined speed of 3 gives 9.
            bladeSpin = (characterControl.rb.velocity + characterControl.groundVel).sqrMagnitude;
        }

        //BLADE SPIN
        blade.Rotate(Vector3.forward, bladeSpin * Time.fixedDeltaTime, Space.Self);

        //update hair segments
        if (mode == HairMode.Free)
        {
            //free dynamic movement
            for (int i = 0; i < hairSegments.Length; i++)
            {
                hairSegments[i].UpdateFree();
            }
        }
        else if (mode == HairMode.Spin)
        {
            //go in the same direction as the animation the character is doing
            spinDir = Mathf.Atan2(characterAnim.holderChildBack.x, characterAnim.holderChildBack.z);
            // Rises from 0 to 1 and back to 0 as spinProgress runs from 0 to 1. spinEffectPower
            // moves the peak: power 1 peaks at progress 0.5, power 2 at about 0.71.
            float spinPow = Mathf.Sin(Mathf.Pow(characterAnim.spinProgress, spinEffectPower) * Mathf.PI);
            spinCurve = (spinCurveMax * spinPow);
            // At the peak the radius is spinRadiusMin + spinRadiusMax.
            spinRadius = spinRadiusMin + (spinRadiusMax * spinPow);

            for (int i = 0; i < hairSegments.Length; i++)
            {
                // Each segment gets its own end point on a circle at hand height around the
                // character, advanced by i × spinCurve radians so later segments trail around the
                // circle. The twist angle is divided by 1 + i × spinCurveTwistDistFactor.
                // UpdateSpin then places the segment between the base rest point and that end
                // point at its normalized index.
                hairSegments[i].UpdateSpin(hairParent.TransformPoint(hairStart), new Vector3(tr.position.x, hand.position.y, tr.position.z) + new Vector3(Mathf.Sin(spinDir + i * spinCurve), 0f, Mathf.Cos(spinDir + i * spinCurve)) * spinRadius, Quaternion.AngleAxis(spinCurve * spinCurveTwist / (1f + (i * spinCurveTwistDistFactor)), Vector3.up));
            }
        }
        else if (mode == HairMode.Grapple)
        {
            for (int i = 0; i < hairSegments.Length; i++)
            {
                // The chain fraction is raised to a power of Clamp(1.1 - normalizedGrappleDist,
                // 0.1, 1). At full grapple distance the exponent is 0.1, which pushes segments
                // toward the far end; the middle one moves from 0.5 to about 0.93. Segments run in
                // order, so the previous segment has already moved this step; segment 0 passes
                // itself but takes the base branch instead.
                hairSegments[i].UpdateGrapple(GetGrapplePathPoint(Mathf.Pow((i * 1f) / Mathf.Max(1, hairSegments.Length - 1), Mathf.Clamp(1.1f - characterControl.normalizedGrappleDist, 0.1f, 1f))), -tr.forward, hairSegments[Mathf.Max(0, i - 1)].transform, hairParent.TransformDirection(hairStartRot * Vector3.left));
            }
        }
		else //force valid state
		{
			mode = HairMode.Free;
		}
    }

    /// <summary>
    /// Flips dir, projects the rest forward and up axes onto the plane perpendicular to it, and
    /// builds a rotation from their cross products with dir.
    /// </summary>
    public Quaternion HairLook(Vector3 dir)
    {
        dir = -dir.normalized;
        Vector3 forward = Vector3.ProjectOnPlane(hairParent.TransformDirection(hairStartRot * Vector3.forward), dir).normalized;
        Vector3 up = Vector3.ProjectOnPlane(hairParent.TransformDirection(hairStartRot * Vector3.up), dir).normalized;
        return Quaternion.LookRotation(Vector3.Cross(dir, up), Vector3.Cross(dir, forward));
    }

    /// <summary>
    /// Every segment update sends its LookRotation through here. Base bones face the frame's up
    /// with their up along its left; other bones face its down with their up along its right.
    /// </summary>
    public static Quaternion HairLook(Quaternion rot, bool isBase)
    {
        if (isBase)
            return Quaternion.LookRotation(rot * Vector3.up, rot * Vector3.left);
        else
            return Quaternion.LookRotation(rot * Vector3.down, rot * Vector3.right);
    }

    /// <summary>
    /// t = 0 is the base rest point, t = 0.5 the hand, and t = 1 finalGrapplePoint. The first half
    /// bows toward the character's back by Max(0, sin(2πt)^0.2 - 0.4): 0 at both ends and 0.6 at t
    /// = 0.25.
    /// </summary>
    private Vector3 GetGrapplePathPoint(float t)
    {
        t = Mathf.Clamp01(t);
        if (t < 0.5f)
            return Vector3.Lerp(hairParent.TransformPoint(hairStart), hand.position, t * 2f) - characterHolder.forward * Mathf.Max(0, Mathf.Pow(Mathf.Sin(t * 2 * Mathf.PI), 0.2f) - 0.4f);
        else
            return Vector3.Lerp(hand.position, characterControl.finalGrapplePoint, (t - 0.5f) * 2f);
    }

    /// <summary>
    /// While spinning, draws the spin circle, a marker at the current heading and a dot on each
    /// segment. While grappling, draws the path sampled in 0.01 steps of t.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (hairParent != null)
        {
            if (characterControl.spinning)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawWireSphere(new Vector3(tr.position.x, hairParent.position.y, tr.position.z), spinRadius);
                Gizmos.DrawSphere(new Vector3(tr.position.x, hairParent.position.y, tr.position.z) + new Vector3(Mathf.Sin(spinDir), 0f, Mathf.Cos(spinDir)) * spinRadius, 0.05f);
                Gizmos.color = Color.green;
                for (int i = 0; i < hairSegments.Length; i++)
                {
                    Gizmos.DrawSphere(hairSegments[i].transform.position, 0.02f);
                }
            }

            if (characterControl.grappling || characterControl.grappled)
            {
                Gizmos.color = new Color(1f, 0f, 0f, 0.5f);
                for (float i = 0; i <= 1f; i += 0.01f)
                {
                    Gizmos.DrawWireSphere(GetGrapplePathPoint(i), 0.02f);
                }
            }
        }
    }
}

/// <summary>
/// Hair segment config
/// </summary>
[System.Serializable]
public class HairSegment
{
    public Transform transform;
    private Transform parent;
    private Transform character;

    private float normalizedIndex = 1f;
    private bool isBase = false;

    //DYNAMIC

    public float rotationDirRate = 1.0f;
    public float angularVelSmoothing = 1.0f;
    public float rotationRate = 1.0f;
    public float velocityFactor = 0.1f;
    public float downLookAmount = 1.0f;
    public float backLookAmount = 1.0f;
    public float stretch = 0f;

    /// <summary>
    /// Starting at infinity makes the first free updates snap to the target. The spin and grapple
    /// updates set this to 0, so after returning to free mode a segment eases back with a speed
    /// that grows by 2 per step until it reaches 1/fixedDeltaTime, then snaps again. The base
    /// always snaps.
    /// </summary>
    private float lerpSpeed = Mathf.Infinity;

    public float charCollideRadius = 0f;
    public float collideAvoidForce = 0f;

    private Vector3 localStart = Vector3.zero;
    private Vector3 velocity = Vector3.zero;
    private Vector3 velPrev = Vector3.zero;
    private Vector3 accel = Vector3.zero;
    private Quaternion rotVel = Quaternion.identity;

    private Vector3 prevPos = Vector3.zero;

    private Quaternion targetRot = Quaternion.identity;
    private Vector3 angularVel = Vector3.zero;

    /// <summary>
    /// Stores the parent and rest local position, then detaches the segment. Its world pose then no
    /// longer follows the parent, and the parent serves only as the reference frame for targets.
    /// </summary>
    public void Initialize(bool first, float index, Transform root)
    {
        normalizedIndex = index;
        isBase = first;
        character = root;
        parent = transform.parent;
        localStart = transform.localPosition;
        transform.parent = null;
    }

    public void UpdateFree()
    {
        // Rest point in the former parent's space, pushed along its local left by stretch.
        Vector3 target = parent.TransformPoint(localStart + Vector3.left * stretch);

        if (lerpSpeed < 1f / Time.fixedDeltaTime && !isBase)
        {
            transform.position = Vector3.Lerp(transform.position, target, Mathf.Min(50f, lerpSpeed) * Time.fixedDeltaTime); //allows a bit of extensiom/dilation effect
            lerpSpeed += 2f;
        }
        else
        {
            transform.position = target;
        }

        velPrev = velocity;
        // Velocity and acceleration are finite differences of the segment's own world position
        // over the fixed step.
        velocity = (transform.position - prevPos) / Time.fixedDeltaTime;
        accel = (velocity - velPrev) / Time.fixedDeltaTime;

        prevPos = transform.position;

        //collide avoid
        Vector3 colAvd = Vector3.zero;
        Vector3 posXZ = new Vector3(transform.position.x, 0f, transform.position.z);
        Vector3 charPosXZ = new Vector3(character.position.x, 0f, character.position.z);
        float charDist = Vector3.Distance(posXZ, charPosXZ);
        // Measured on XZ only. Inside charCollideRadius the outward push fades linearly from the
        // centre to zero at the edge; at half the radius it is 0.5 × offset × collideAvoidForce.
        if (charDist < charCollideRadius)
            colAvd = (posXZ - charPosXZ) * collideAvoidForce * (1f - (charDist / charCollideRadius));

        // Blends the velocity and acceleration directions equally and scales by speed. Subtracting
        // colAvd means the aim below, which uses -averagedVel, gains the outward push.
        Vector3 averagedVel = Vector3.Lerp(velocity.normalized, accel.normalized, 0.5f) * velocity.magnitude - colAvd;

        //ROTATION        
        Vector3 bankingUpAxis =  Vector3.Lerp(-character.forward, Vector3.up, new Vector3(averagedVel.x, 0f, averagedVel.z).sqrMagnitude).normalized;

        Vector3 restWorldAxis = Vector3.Lerp(- character.forward * backLookAmount, Vector3.down, downLookAmount);
        // The aim moves from the rest axis toward the opposite of motion by speed ×
        // velocityFactor; speed 5 with factor 0.1 is halfway. The target is eased by
        // rotationDirRate × dt.
        targetRot = Quaternion.Lerp(targetRot, HairControl.HairLook(Quaternion.LookRotation(Vector3.Lerp(restWorldAxis, -averagedVel.normalized, averagedVel.magnitude * velocityFactor), bankingUpAxis), isBase), rotationDirRate * Time.fixedDeltaTime);
        rotVel = Quaternion.Inverse(transform.rotation) * targetRot;
        // The remaining rotation to the target becomes an angular rate (vector part × w / dt),
        // which is smoothed and then applied through Rotate as degrees scaled by rotationRate.
        angularVel = Vector3.Lerp(angularVel, new Vector3(rotVel.x, rotVel.y, rotVel.z) * rotVel.w / Time.fixedDeltaTime, angularVelSmoothing * Time.fixedDeltaTime);
        transform.Rotate(angularVel * rotationRate);

    }

    /// <summary>
    /// Places the segment on the straight line from start to end at its normalized index and aims
    /// it along that line before applying twist.
    /// </summary>
    public void UpdateSpin(Vector3 start, Vector3 end, Quaternion twist)
    {
        lerpSpeed = 0f;

        transform.position = Vector3.Lerp(start, end, normalizedIndex);
        transform.rotation = twist * HairControl.HairLook(Quaternion.LookRotation((end - start).normalized, Vector3.up), isBase);
    }

    /// <summary>
    /// The base aims along startDir, and other segments aim away from the previous segment, with
    /// up blending from world up to backDir along the chain.
    /// </summary>
    public void UpdateGrapple(Vector3 point, Vector3 backDir, Transform prevSegment, Vector3 startDir)
    {
        lerpSpeed = 0f;
        transform.position = point;
        if (isBase)
            transform.rotation = HairControl.HairLook(Quaternion.LookRotation(startDir, Vector3.up), isBase);
        else
            transform.rotation = HairControl.HairLook(Quaternion.LookRotation((transform.position - prevSegment.position).normalized, Vector3.Slerp(Vector3.up, backDir, normalizedIndex)), isBase);

    }
}
