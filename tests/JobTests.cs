// One short test a job of ../shared/jobs.md, through the demo scene as the example builds it.
using System;
using System.IO;
using System.Linq;
using SpaceNavigatorDriver;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test that drives the game first calls Scene.Load, then advances it with Scene.Step, passing
/// input names such as "Jump" or axis values such as "Vertical=1", and checks Scene.Character,
/// Scene.Body and the DemoScene objects; the last two tests call Program instead.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Drops y so speeds and directions are compared on the ground plane only; (3, -9.8, 4) becomes
    /// (3, 0, 4), with magnitude 5.
    /// </summary>
    static Vector3 Flat(Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }

    [Fact]
    public void Run_SpeedsUpAlongTheCameraAndStops()
    {
        Scene.Load();
        Scene.Step(50);
        Scene.Step(50, "Mouse X=0.02");
        Vector3 cameraForward = Flat(Camera.main.transform.forward).normalized;
        // The mouse input must have turned the camera so that its flat forward leans toward +x by
        // more than 0.3 of its length.
        Assert.True(cameraForward.x > 0.3f);

        Scene.Step(40, "Vertical=1");
        Vector3 velocity = Flat(Scene.Body.velocity);
        Assert.InRange(velocity.magnitude, 9.5f, 10.5f);
        // A dot product above 0.99 between unit vectors keeps the velocity within about 8 degrees
        // of the camera's forward, as acos 0.99 is about 8.1 degrees.
        Assert.True(Vector3.Dot(velocity.normalized, cameraForward) > 0.99f);
        Assert.True(Vector3.Dot(DemoScene.player.transform.forward, cameraForward) > 0.99f);

        // With no input for 50 steps, horizontal speed must fall below 0.1, so the run stops
        // instead of drifting on.
        Scene.Step(50);
        Assert.True(Flat(Scene.Body.velocity).magnitude < 0.1f);
    }

    [Fact]
    public void StandAndLand_HoversGroundedAndLandsOnce()
    {
        Scene.Load();
        int lands = 0;
        // The handler ignores both arguments and only counts calls, so a second landing within the
        // 100 steps fails the test.
        Scene.Character.LandEvent.AddListener((speed, diving) => lands++);
        Scene.Step(100);
        Assert.True(Scene.Character.grounded);
        Assert.Equal(1, lands);
        Assert.InRange(Scene.Body.position.y, 0.6f, Scene.Character.targetGroundDist);
        Assert.True(DemoScene.animator.layerWeights[1] > 0f);
    }

    [Fact]
    public void Jump_LiftsHigherWhileHeldAndFiresOnce()
    {
        float[] heights = new float[3];
        for (int run = 0; run < 3; run++)
        {
            // Tapped, held, and held without a grapple transform, which Awake allows
            if (run < 2)
                Scene.Load();
            else
                Scene.Load(() => DemoScene.character.grapple = null);
            Scene.Step(50);
            Scene.Step(1, "Jump");
            // Run 0 passes 0 steps, so Jump is held only for the single frame above; runs 1 and 2
            // hold it 24 frames more, 25 in all.
            Scene.Step(run > 0 ? 24 : 0, "Jump");
            for (int i = 0; i < 100; i++)
            {
                Scene.Step(1);
                heights[run] = Math.Max(heights[run], Scene.Body.position.y);
            }
            // Checked inside the loop, so each of the three runs must fire the Jump trigger
            // exactly once, however long the button was held.
            Assert.Equal(1, Scene.Triggers("Jump"));
        }
        Assert.True(heights[0] > 3f);
        // A held jump must peak more than one unit above the tapped one, and so must run 2, whose
        // grapple is null.
        Assert.True(heights[1] > heights[0] + 1f);
        Assert.True(heights[2] > heights[0] + 1f);
    }

    [Fact]
    public void Crouch_SwapsCollidersAndLimitsSpeed()
    {
        Scene.Load();
        Scene.Step(50);
        // Read while standing, before any crouch input, so that the same object can be checked as
        // disabled and then enabled again.
        Collider stand = DemoScene.player.GetComponent<Collider>();
        Scene.Step(60, "Crouch", "Vertical=1");
        Assert.True(Scene.Character.crouching);
        Assert.True(Scene.Character.crouchCol.enabled);
        Assert.False(stand.enabled);
        Assert.InRange(Flat(Scene.Body.velocity).magnitude, 4.5f, Scene.Character.crouchSpeed + 0.1f);

        // Crouch is left out of the inputs here, so one frame without it must end crouching and
        // swap the colliders back.
        Scene.Step(1, "Vertical=1");
        Assert.False(Scene.Character.crouching);
        Assert.True(stand.enabled);
        Assert.False(Scene.Character.crouchCol.enabled);
    }

    [Fact]
    public void Dash_BurstsAlongTheFacingAndFires()
    {
        Scene.Load();
        Scene.Step(50);
        Scene.Step(1, "Dash");
        Assert.True(Scene.Character.dashTime > 0f);
        Assert.Equal(1, Scene.Triggers("DashStart"));
        Scene.Step(25);
        Vector3 velocity = Flat(Scene.Body.velocity);
        // Only z is checked, so the burst is expected along +z; it must beat maxSpeed by 1 without
        // exceeding dashSpeed, and 25 frames later dashTime must be exactly 0, not below it.
        Assert.InRange(velocity.z, Scene.Character.maxSpeed + 1f, Scene.Character.dashSpeed);
        Assert.Equal(0f, Scene.Character.dashTime);
    }

    [Fact]
    public void Dive_HangsFallsFastAndSlidesOnLanding()
    {
        Scene.Load();
        Scene.Step(50);
        Scene.Step(1, "Jump");
        Scene.Step(20);
        Scene.Step(1, "Crouch");
        Assert.True(Scene.Character.diving);
        Scene.Step(9, "Crouch");
        // Nine more frames with Crouch held, and the body must still be rising: the dive hangs
        // before it falls.
        Assert.True(Scene.Body.velocity.y > 0f);

        float fastest = 0f;
        // Steps one frame at a time until diving clears and keeps the most negative vertical
        // speed; fastest starts at 0, so only downward speeds count.
        while (Scene.Character.diving)
        {
            fastest = Math.Min(fastest, Scene.Body.velocity.y);
            Scene.Step(1, "Crouch");
        }
        Assert.True(fastest < -Scene.Character.fallSpeed);
        Assert.True(Scene.Character.grounded);
        Assert.True(Scene.Character.dashTime > 0f);
        Assert.True(Scene.Character.crouching);
    }

    [Fact]
    public void Dive_LandingStartsTheEndLag()
    {
        Scene.Load();
        Scene.Step(50);
        Scene.Step(1, "Jump", "Vertical=-1");
        Scene.Step(20, "Vertical=-1");
        Scene.Step(1, "Crouch", "Vertical=-1");
        while (Scene.Character.diving)
            Scene.Step(1, "Vertical=-1");
        float lag = Scene.Character.diveEndTime;
        // Up to 0.03 may already have been counted off within the landing frame.
        Assert.InRange(lag, Scene.Character.diveEndLag - 0.03f, Scene.Character.diveEndLag);

        // The lag counts down to 0 and holds the speed down until it ends
        int steps = 0;
        float speed = 0f;
        while (Scene.Character.diveEndTime > 0f)
        {
            // Sampled before each step, so after the loop speed holds the horizontal speed of the
            // last frame that still had lag left.
            speed = Flat(Scene.Body.velocity).magnitude;
            Scene.Step(1, "Vertical=-1");
            // Each frame must lower the lag strictly, so a countdown that stalls fails at once
            // instead of looping.
            Assert.True(Scene.Character.diveEndTime < lag);
            lag = Scene.Character.diveEndTime;
            steps++;
        }
        Assert.InRange(steps, 23, 25);
        Assert.True(speed < Scene.Character.maxSpeed * Scene.Character.diveEndLagSpeedFactor + 1f);
        Scene.Step(50, "Vertical=-1");
        Assert.True(Flat(Scene.Body.velocity).magnitude > Scene.Character.maxSpeed - 0.5f);
    }

    [Fact]
    public void WallRun_HoldsTheFallAndWallJumpPushesAway()
    {
        Scene.Load();
        Scene.PlaceAndLand(new Vector3(5f, 2f, 5f));
        Scene.Step(20, "Horizontal=1");
        Scene.Step(1, "Horizontal=1", "Jump");
        Scene.Step(79, "Horizontal=1", "Vertical=-1");
        // After 79 frames pressing toward +x with Vertical=-1 held, the player must be on the wall
        // and not the ground, falling slower than 0.5 while running toward -z faster than 9.
        Assert.True(Scene.Character.wallGrounded);
        Assert.False(Scene.Character.grounded);
        Assert.True(Scene.Body.velocity.y > -0.5f);
        Assert.True(Scene.Body.velocity.z < -9f);

        float x = Scene.Body.position.x;
        Scene.Step(1, "Horizontal=1", "Vertical=-1", "Jump");
        // Only Vertical stays held, so Horizontal=1 no longer presses toward +x while the push
        // away from the wall is measured.
        Scene.Step(10, "Vertical=-1");
        Assert.True(Scene.Body.velocity.x < -3f);
        Assert.True(Scene.Body.position.x < x - 1f);
    }

    [Fact]
    public void Grapple_HooksTheWallReelsInAndLetsGo()
    {
        Scene.Load();
        Scene.PlaceAndLand(new Vector3(3f, 2f, 0f));
        Scene.Step(3, "Horizontal=1");
        Scene.Step(25);
        Scene.Step(1, "Grapple");
        Assert.True(Scene.Character.grappling);
        Assert.Equal(1, Scene.Triggers("GrappleLaunch"));

        int frames = 0;
        // frames counts over both waits: the first takes at most 100 steps, and the second stops
        // once the shared count reaches 300.
        while (!Scene.Character.grappled && frames++ < 100)
            Scene.Step(1);
        Scene.Step(2);
        Assert.True(Scene.Character.grappled);
        Assert.Equal(9.5f, Scene.Character.finalGrapplePoint.x, 0.05f);

        while (Scene.Character.grappled && frames++ < 300)
            Scene.Step(1);
        Assert.False(Scene.Character.grappled || Scene.Character.grappling);
        // Ending beyond x = 8, from a start near x = 3, shows that the reel pulled the body toward
        // the hook point at x = 9.5 before letting go.
        Assert.True(Scene.Body.position.x > 8f);
    }

    [Fact]
    public void Spin_TurnsTheModelAndEnds()
    {
        Scene.Load();
        Scene.Step(50);
        Quaternion rest = DemoScene.model.localRotation;
        Scene.Step(1, "Spin");
        Assert.True(Scene.Character.spinning);
        Scene.Step(10);
        Quaternion turn = Quaternion.Inverse(rest) * DemoScene.model.localRotation;
        // turn is the rotation since rest; |w| below 0.99 means a turn of more than about 16
        // degrees, since w is the cosine of half the angle and acos 0.99 is about 8.1 degrees.
        Assert.True(Math.Abs(turn.w) < 0.99f);
        Scene.Step(45);
        Assert.False(Scene.Character.spinning);

        // In the air, falling: the spin lifts
        Scene.Step(1, "Jump");
        // Waits until the body falls faster than 2 a second, so a vertical speed above 0.5 one
        // frame after the spin input must come from the spin.
        while (Scene.Body.velocity.y > -2f)
            Scene.Step(1);
        Scene.Step(1, "Spin");
        Assert.True(Scene.Character.spinning);
        Assert.True(Scene.Body.velocity.y > 0.5f);
    }

    [Fact]
    public void MovingPlatforms_CarryTheRiderAndHandOverTheirVelocity()
    {
        Scene.Load();
        Scene.Step(1);
        Transform platform = DemoScene.lineMove.transform;
        MovingPlatform mover = platform.GetComponent<MovingPlatform>();
        Scene.PlaceAndLand(platform.position + Vector3.up * 2f);
        while (Math.Abs(mover.velocity.z) < 1.5f)
            Scene.Step(1);
        Vector3 start = platform.position;
        // The rider's offset from the platform; after 15 frames it must differ by less than 0.1
        // while the platform itself has moved more than 0.3.
        Vector3 offset = Scene.Body.position - platform.position;
        Scene.Step(15);
        Assert.True(Scene.Character.grounded);
        Assert.True(Vector3.Distance(platform.position, start) > 0.3f);
        Assert.True(Vector3.Distance(Scene.Body.position - platform.position, offset) < 0.1f);

        Scene.Step(1, "Jump");
        while (Scene.Character.grounded)
            Scene.Step(1);
        Assert.True(Math.Abs(mover.velocity.z) > 0.5f);
        // In the first airborne frame the body's z velocity must match the platform's within 0.3,
        // while the platform still moves faster than 0.5.
        Assert.Equal(mover.velocity.z, Scene.Body.velocity.z, 0.3f);
    }

    [Fact]
    public void MovingPlatforms_RiderPushesADynamicBodyDown()
    {
        Scene.Load();
        Scene.PlaceAndLand(new Vector3(-2f, 2f, -14f));
        Scene.Step(20);
        Assert.True(DemoScene.groundBody.velocity.y < 0f);
        Assert.True(DemoScene.groundBody.position.y < 0f);
    }

    [Fact]
    public void FallReset_PutsThePlayerBackAtTheStart()
    {
        Scene.Load();
        // Moved out to x = 30, where the BlobShadow test finds nothing below, so the body falls.
        DemoScene.player.transform.position = new Vector3(30f, 2f, 0f);
        int frames = 0;
        // Waits for the drop to y = -9 and then for the body to come back to y = 0 or above; the
        // shared count caps both waits at 300 frames.
        while (Scene.Body.position.y > -9f && frames++ < 200)
            Scene.Step(1);
        while (Scene.Body.position.y < 0f && frames++ < 300)
            Scene.Step(1);
        Assert.True(Vector3.Distance(Scene.Body.position, new Vector3(0f, 2f, 0f)) < 0.01f);
        Assert.True(Scene.Body.velocity.magnitude < 0.25f);
    }

    [Fact]
    public void OrbitCamera_FollowsTurnsAndResetsBehind()
    {
        Scene.Load();
        Scene.Step(150);
        Transform cam = Camera.main.transform;
        // After 150 frames the camera must be 10 from the body, within 0.1, and more than 9 behind
        // it along -z.
        Assert.Equal(10f, Vector3.Distance(cam.position, Scene.Body.position), 0.1f);
        Assert.True(cam.position.z < Scene.Body.position.z - 9f);

        // In the open it keeps its distance through a jump
        Scene.Step(1, "Jump");
        Scene.Step(24, "Jump");
        for (int i = 0; i < 80; i++)
        {
            Scene.Step(1);
            // Checked on the ground plane every frame, so the jump may change the camera's height
            // but must not bring it nearer than 9.9 horizontally.
            Assert.True(Vector3.Distance(Flat(cam.position), Flat(Scene.Body.position)) > 9.9f);
        }

        Scene.Step(50, "Mouse X=0.02");
        Assert.True(cam.position.x < -5f);
        Scene.Step(1, "Camera Reset");
        Scene.Step(60);
        Assert.True(Math.Abs(cam.position.x) < 0.01f);
        Assert.True(cam.position.z < Scene.Body.position.z - 9f);

        // Full stick reads 2, so at lookSpeed degrees a second for each unit, over its one second
        // ramp it turns about lookSpeed degrees
        Scene.Step(50, "Right Stick X=1");
        // Yaw is measured from +z toward +x in degrees, so a forward of (0.5, 0, 0.866) gives 30;
        // the reset leaves it near 0, so yaw equals the turn.
        float yaw = (float)Math.Atan2(cam.forward.x, cam.forward.z) * Mathf.Rad2Deg;
        Assert.Equal(DemoScene.cameraSimple.lookSpeed, yaw, 2f);
    }

    [Fact]
    public void OrbitCamera_PullsInWhenAWallComesBetween()
    {
        Scene.Load();
        Scene.PlaceAndLand(new Vector3(7f, 2f, 0f));
        Scene.Step(200);
        Scene.Step(100, "Mouse X=-0.02");
        // Turning the camera the other way from x = 7 for 100 frames must bring a wall between
        // them, pulling the camera within 3 of the body.
        Assert.True(Vector3.Distance(Camera.main.transform.position, Scene.Body.position) < 3f);

        // The wall strictly between them, the camera's sphere clear of it: it eases in
        Scene.Load();
        Scene.Step(50);
        Scene.Step(92, "Mouse X=0.02");
        DemoScene.player.transform.position = new Vector3(14f, 2f, 0f);
        Scene.Step(1);
        Assert.True(Camera.main.transform.position.x < 8f);
        Scene.Step(150);
        Assert.True(Camera.main.transform.position.x > 10.5f);
    }

    [Fact]
    public void GameControls_ClickLocksRestartReloadsEscapeQuits()
    {
        Scene.Load();
        Scene.Step(1, "Mouse0");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);

        Scene.Step(50, "Vertical=1");
        GameObject before = DemoScene.player;
        Scene.Step(1, "Restart");
        // Restart must build a new player object, not move the old one.
        Assert.NotSame(before, DemoScene.player);
        // Compared as text, so the position only has to match to the precision that Vector3's
        // ToString prints.
        Assert.Equal(new Vector3(0f, 2f, 0f).ToString(), Scene.Body.position.ToString());

        Scene.Step(1, "Escape");
        Assert.True(Engine.quit);
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
    }

    [Fact]
    public void ModelAnimation_FollowsFacesAndSetsTheAnimator()
    {
        Scene.Load();
        Scene.Step(50);
        Scene.Step(120, "Vertical=-1");
        Transform holder = DemoScene.model.parent;
        // The holder has no parent, so it sits at the scene root, yet it must stay within 0.3 of
        // the body horizontally and 0.01 to 0.3 above it.
        Assert.Null(holder.parent);
        Assert.True(Vector3.Distance(Flat(holder.position), Flat(Scene.Body.position)) < 0.3f);
        Assert.InRange(holder.position.y - Scene.Body.position.y, 0.01f, 0.3f);
        // Running toward -z, the holder must face within about 26 degrees of -z, as acos 0.9 is
        // 25.8 degrees.
        Assert.True(holder.forward.z < -0.9f);

        Animator animator = DemoScene.animator;
        Assert.Equal(10f, animator.floats["Speed"], 0.3f);
        Assert.Equal(1f, animator.floats["WalkBlend"], 0.05f);
        Assert.True(animator.bools["Grounded"]);
        Assert.False(animator.bools["WallGrounded"]);
        Assert.True(animator.layerWeights.ContainsKey(2));
    }

    [Fact]
    public void HairAndBlade_FollowTheModes()
    {
        Scene.Load();
        Scene.PlaceAndLand(new Vector3(3f, 2f, 0f));
        Scene.Step(3, "Horizontal=1");
        Scene.Step(25);
        HairSegment[] hair = DemoScene.hair.hairSegments;
        Assert.Equal(HairControl.HairMode.Free, DemoScene.hair.mode);
        // In Free mode each segment hangs lower than the one before it, from root to tip.
        for (int i = 1; i < hair.Length; i++)
            Assert.True(hair[i].transform.position.y < hair[i - 1].transform.position.y);

        Scene.Step(1, "Spin");
        Scene.Step(10);
        Assert.Equal(HairControl.HairMode.Spin, DemoScene.hair.mode);
        // No segment's rotation may turn NaN during the spin, and the tip must swing more than 1
        // from the body on the ground plane.
        Assert.All(hair, segment => Assert.False(float.IsNaN(segment.transform.rotation.w)));
        Vector3 tip = hair[hair.Length - 1].transform.position - Scene.Body.position;
        Assert.True(Flat(tip).magnitude > 1f);

        Scene.Step(60);
        Quaternion bladeTurn = DemoScene.blade.localRotation;
        Scene.Step(1, "Grapple");
        Scene.Step(40);
        Assert.True(Scene.Character.grappled);
        Assert.Equal(HairControl.HairMode.Grapple, DemoScene.hair.mode);
        // In Grapple mode the blade must sit exactly at bladeTipPos along its local x, its turn
        // must differ from before the grapple, and the hair tip must lie past the blade toward +x.
        Assert.Equal(DemoScene.hair.bladeTipPos, DemoScene.blade.localPosition.x);
        Assert.NotEqual(bladeTurn.w, DemoScene.blade.localRotation.w);
        Assert.True(hair[hair.Length - 1].transform.position.x > DemoScene.blade.position.x);
    }

    [Fact]
    public void BlobShadow_LiesUnderThePlayerAndHidesOverNothing()
    {
        Scene.Load();
        Scene.Step(50, "Vertical=1");
        Scene.Step(30);
        Transform shadow = DemoScene.shadow.transform;
        Assert.True(DemoScene.shadow.GetComponent<MeshRenderer>().enabled);
        // The shadow must lie on the ground at y = 0, under the body within 0.01, and face
        // straight down.
        Assert.Equal(0f, shadow.position.y, 0.01f);
        Assert.True(Vector3.Distance(Flat(shadow.position), Flat(Scene.Body.position)) < 0.01f);
        Assert.True(shadow.forward.y < -0.99f);

        DemoScene.player.transform.position = new Vector3(30f, 2f, 0f);
        Scene.Step(1);
        Assert.False(DemoScene.shadow.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void AxisLocks_ReadBackWhatWriteSaved()
    {
        // A Guid in the name makes the key new to this run.
        string name = "Test " + Guid.NewGuid();
        StringWriter output = new StringWriter();
        Assert.Equal(0, Program.Locks(new[] { "locks", name, "Y", "All" }, output));
        Locks locks = new Locks(name);
        locks.Read();
        Assert.True(locks.Y && locks.All);
        Assert.False(locks.X || locks.Z);
        Assert.Equal(0, Program.Locks(new[] { "locks", name }, output));
        // EndsWith is used because output still holds what the first call wrote; the call with
        // only the name must print the four flags in this form.
        Assert.EndsWith(name + ": X=False Y=True Z=False All=True" + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void EditorGizmos_AreDrawnEveryFrame()
    {
        Scene.Load();
        Scene.Step(1);
        CameraSimple cam = DemoScene.cameraSimple;
        // Positions are compared as text, so vectors that print the same match even when their
        // floats differ slightly.
        Assert.Contains(Gizmos.shapes, s => s.kind == "WireSphere" && s.radius == cam.colRadius && s.from.ToString() == cam.transform.position.ToString());
        Assert.Equal(2, Gizmos.shapes.Count(s => s.kind == "WireSphere" && s.from.ToString() == cam.transform.position.ToString()));
        Assert.Contains(Gizmos.shapes, s => s.kind == "Ray" && s.from.ToString() == DemoScene.blade.position.ToString());
        Transform line = DemoScene.lineMove.transform;
        Assert.Contains(Gizmos.shapes, s => s.kind == "Line" && s.from.ToString() == line.position.ToString() && (s.to - s.from).ToString() == DemoScene.lineMove.movePath.ToString());

        Scene.Step(30);
        Scene.Step(1, "Spin");
        Scene.Step(1);
        Assert.Contains(Gizmos.shapes, s => s.kind == "WireSphere" && s.color.r == 1f && s.color.g == 0f && s.color.a == 1f);
        Scene.Step(60);
        Scene.Step(1, "Grapple");
        Scene.Step(1);
        // All four filters together must match exactly 101 wire spheres one frame after the
        // grapple input, so none may be missing or drawn twice.
        Assert.Equal(101, Gizmos.shapes.Count(s => s.kind == "WireSphere" && s.radius == 0.02f && s.color.a == 0.5f && s.color.r == 1f && s.color.g == 0f));
    }

    [Fact]
    public void Demo_PlaysToTheEnd()
    {
        string directory = AppContext.BaseDirectory;
        // Climbs upward from the test's base directory, and when that directory ends with a
        // separator the first pass only trims it; if no folder holds example/demo.txt,
        // GetDirectoryName returns null at the root and Path.Combine throws.
        while (!File.Exists(Path.Combine(directory, "example", "demo.txt")))
            directory = Path.GetDirectoryName(directory);
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Program.Main(new[] { Path.Combine(directory, "example", "demo.txt") }));
        }
        finally
        {
            // Restored in finally, so a failing Main still leaves Console writing to its own
            // writer for the other tests.
            Console.SetOut(console);
        }
        Assert.EndsWith("quit" + Environment.NewLine, output.ToString());
    }
}
