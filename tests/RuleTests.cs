// The rules, branches and error paths that the jobs rest on, grouped by part.
using System;
using System.IO;
using SpaceNavigatorDriver;
using UnityEngine;
using Xunit;

public class InputSimpleTests
{
    /// <summary>
    /// Formats the value with the invariant culture because Scene.Step parses it with the invariant
    /// culture, so 0.45 stays "0.45" on any machine locale. It holds the axis for one frame and
    /// then reads the move input.
    /// </summary>
    static Vector2 Move(float horizontal)
    {
        Scene.Step(1, "Horizontal=" + horizontal.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return InputSimple.GetMoveInput();
    }

    [Fact]
    public void MoveInput_DeadZoneAndRescaling()
    {
        Scene.Load();
        // These three points pin the input curve. 0.09 falls inside the dead zone and gives 0,
        // 0.45 comes out as 0.5, and full deflection stays at 1.
        Assert.Equal(0f, Move(0.09f).magnitude);
        Assert.Equal(0.5f, Move(0.45f).magnitude, 0.001f);
        Assert.Equal(1f, Move(1f).magnitude, 0.001f);
    }

    [Fact]
    public void CameraInput_StickAfterItsDoublingBeatsASmallerMouseAndTiesGoToTheMouse()
    {
        Scene.Load();
        // The stick value is doubled before it is compared with the mouse. Here 0.6 becomes 1.2
        // and beats the mouse's 1. Next, 0.5 becomes 1 and ties, so the mouse's value wins. A
        // mouse at -1 has the same size as the doubled stick, so -1 is returned.
        Scene.Step(1, "Mouse X=1", "Right Stick X=0.6");
        Assert.Equal(1.2f, InputSimple.GetCameraInput().x, 0.001f);
        Scene.Step(1, "Mouse X=1", "Right Stick X=0.5");
        Assert.Equal(1f, InputSimple.GetCameraInput().x);
        Scene.Step(1, "Mouse X=-1", "Right Stick X=0.5");
        Assert.Equal(-1f, InputSimple.GetCameraInput().x);
    }
}

public class CharacterSimpleTests
{
    [Fact]
    public void OneJumpPerPress()
    {
        Scene.Load();
        // Fifty idle frames let the player settle on the ground before any input.
        Scene.Step(50);
        // A second press straight after the jump, still near the ground, does nothing
        Scene.Step(2, "Jump");
        Scene.Step(1);
        // Jump is held for 250 frames, long enough to land while it is still down. One trigger
        // afterwards shows that a held button does not fire again on landing.
        Scene.Step(250, "Jump");
        Assert.Equal(1, Scene.Triggers("Jump"));
        Assert.True(Scene.Character.grounded);
        // A released frame is needed before a press counts as new and gives the second trigger.
        Scene.Step(1);
        Scene.Step(1, "Jump");
        Assert.Equal(2, Scene.Triggers("Jump"));
    }

    [Fact]
    public void OneAirDashUntilGroundedAgain()
    {
        Scene.Load();
        Scene.Step(50);
        Scene.Step(1, "Jump");
        // Twenty frames after the jump the player is in the air. The second dash, 60 frames later,
        // is still airborne and must not trigger.
        Scene.Step(20);
        Scene.Step(1, "Dash");
        Scene.Step(60);
        Scene.Step(1, "Dash");
        Assert.Equal(1, Scene.Triggers("DashStart"));
        // There is no frame cap, so this loop only ends if the player lands.
        while (!Scene.Character.grounded)
            Scene.Step(1);
        Scene.Step(1, "Dash");
        Assert.Equal(2, Scene.Triggers("DashStart"));
    }

    [Fact]
    public void AGrappleWithNoWallInReachEndsWithoutHooking()
    {
        Scene.Load();
        Scene.Step(50);
        Scene.Step(1, "Grapple");
        bool hooked = false;
        int frames = 0;
        // Because && short-circuits, frames is not counted on the check that finds grappling over.
        // So frames equals the steps taken, and hitting the cap leaves it at 101, outside the
        // asserted range. Any frame spent hooked sets hooked for good.
        while (Scene.Character.grappling && frames++ < 100)
        {
            Scene.Step(1);
            hooked |= Scene.Character.grappled;
        }
        Assert.False(hooked || Scene.Character.grappling);
        Assert.InRange(frames, 50, 53);
    }

    [Fact]
    public void GrappleOrJumpLetsGoOfAHook()
    {
        Scene.Load();
        // From this start, the three frames running right and 25 settling frames leave the player
        // where the grapple does hook, as the assert in the loop requires.
        Scene.PlaceAndLand(new Vector3(1f, 2f, 0f));
        Scene.Step(3, "Horizontal=1");
        Scene.Step(25);
        foreach (string cancel in new[] { "Grapple", "Jump" })
        {
            Scene.Step(1, "Grapple");
            while (Scene.Character.grappling)
                Scene.Step(1);
            Assert.True(Scene.Character.grappled);
            // The frame before had no input, so the cancel is a fresh press even when it is
            // Grapple again. Sixty idle frames then clear the state before the next round.
            Scene.Step(1, cancel);
            Assert.False(Scene.Character.grappled || Scene.Character.grappling);
            Scene.Step(60);
        }
    }

    [Fact]
    public void NoWallContactWhileSpinningOrDiving()
    {
        Scene.Load();
        Scene.PlaceAndLand(new Vector3(8.5f, 2f, 0f));
        // Ten frames running right from x 8.5 bring the player into wall contact.
        Scene.Step(10, "Horizontal=1");
        Assert.True(Scene.Character.wallGrounded);
        Scene.Step(1, "Spin");
        Scene.Step(1);
        Assert.False(Scene.Character.wallGrounded);

        Scene.Step(60);
        // Jump is pressed while still holding right, so the player is against the wall and off the
        // ground for the dive check.
        Scene.Step(1, "Horizontal=1", "Jump");
        Scene.Step(10, "Horizontal=1");
        Assert.True(Scene.Character.wallGrounded && !Scene.Character.grounded);
        Scene.Step(1, "Horizontal=1", "Crouch");
        Scene.Step(1, "Horizontal=1", "Crouch");
        Assert.True(Scene.Character.diving);
        Assert.False(Scene.Character.wallGrounded);
    }
}

public class CameraSimpleTests
{
    static float Pitch()
    {
        // Asin of the forward vector's y gives the pitch in radians, positive upward. The limits
        // are compared with it directly.
        return (float)Math.Asin(Camera.main.transform.forward.y);
    }

    [Fact]
    public void PitchStopsAtTheLimits()
    {
        Scene.Load();
        Scene.Step(50);
        // 150 frames at full stick are enough to reach each limit, so the asserts check that pitch
        // is clamped there.
        Scene.Step(150, "Right Stick Y=1");
        Assert.Equal(DemoScene.cameraSimple.maxUpLook, Pitch(), 0.01f);
        Scene.Step(150, "Right Stick Y=-1");
        Assert.Equal(-DemoScene.cameraSimple.maxDownLook, Pitch(), 0.01f);
    }

    [Fact]
    public void ResetAcrossTheWrapTakesTheShortWay()
    {
        Scene.Load();
        Scene.Step(50);
        Scene.Step(30, "Mouse X=-0.02");
        Scene.Step(1, "Camera Reset");
        // forward.z above 0.8 keeps the camera within about 36.9 degrees of +z on every frame.
        // Turning the long way round would break this.
        for (int i = 0; i < 60; i++)
        {
            Scene.Step(1);
            Assert.True(Camera.main.transform.forward.z > 0.8f);
        }

        // At startup, with the camera's yaw below the wrap and the player's above it
        Scene.Load(() =>
        {
            // The camera and player face directions about 5.7 degrees either side of -z, so the
            // short turn is about 11.4 degrees. forward.z must stay below -0.8 throughout.
            DemoScene.cameraSimple.transform.rotation = Quaternion.LookRotation(new Vector3(-0.1f, 0f, -1f));
            DemoScene.player.transform.rotation = Quaternion.LookRotation(new Vector3(0.1f, 0f, -1f));
        });
        for (int i = 0; i < 60; i++)
        {
            Scene.Step(1);
            Assert.True(Camera.main.transform.forward.z < -0.8f);
        }
    }

    [Fact]
    public void ZoomStaysWithinItsLimits()
    {
        // Zooming past a limit and back moves from the limit, not from beyond it
        Scene.Load();
        Scene.Step(50);
        // A scroll of 10 for 100 frames drives the zoom past its near limit. Then 100 frames of
        // Zoom Out at 1 should land 2 units from that limit, and 300 idle frames let the camera
        // catch up.
        Scene.Step(100, "Mouse ScrollWheel=10");
        Scene.Step(100, "Zoom Out=1");
        Scene.Step(300);
        Assert.Equal(DemoScene.cameraSimple.minLookDistInput + 2f, Vector3.Distance(Camera.main.transform.position, Scene.Body.position), 0.1f);
        Scene.Step(100, "Zoom Out=10");
        Scene.Step(100, "Zoom In=1");
        Scene.Step(300);
        Assert.Equal(DemoScene.cameraSimple.maxLookDist - 2f, Vector3.Distance(Camera.main.transform.position, Scene.Body.position), 0.1f);
    }
}

public class MovingPlatformTests
{
    [Fact]
    public void ARiderOnTheTurningPlatformMovesAcrossTheRadiusAndTurnsWithIt()
    {
        Scene.Load();
        Scene.PlaceAndLand(new Vector3(-7f, 2f, 0f));
        Vector3 radius = (Scene.Body.position - DemoScene.rotate.transform.position).normalized;
        Vector3 velocity = Scene.Character.groundVel;
        Assert.True(velocity.magnitude > 0.3f);
        // A dot product below 0.2 keeps the velocity between about 78.5 and 101.5 degrees from the
        // radius, so it is close to tangential.
        Assert.True(Math.Abs(Vector3.Dot(velocity.normalized, radius)) < 0.2f);

        // A rider standing on it turns by the platform's own turn
        Vector3 riderFacing = DemoScene.player.transform.forward, platformFacing = DemoScene.rotate.transform.forward;
        Scene.Step(50);
        // Vector3.Angle is unsigned, so this checks how far the platform turned, 30 degrees in 50
        // frames, but not which way. The rider's turn is checked the same way.
        float platformTurn = Vector3.Angle(platformFacing, DemoScene.rotate.transform.forward);
        Assert.Equal(30f, platformTurn, 1f);
        Assert.Equal(platformTurn, Vector3.Angle(riderFacing, DemoScene.player.transform.forward), 2f);
    }
}

public class HairControlTests
{
    [Fact]
    public void AfterASpinTheHairEasesBackToRestOverSeveralSteps()
    {
        Scene.Load();
        Scene.Step(50);
        HairSegment[] hair = DemoScene.hair.hairSegments;
        // This needs at least four segments and measures the spacing between the third and fourth.
        Func<float> gap = () => Vector3.Distance(hair[3].transform.position, hair[2].transform.position);
        float rest = gap();
        Scene.Step(1, "Spin");
        Scene.Step(10);
        Assert.Equal(HairControl.HairMode.Spin, DemoScene.hair.mode);
        // There is no frame cap, so this waits for the hair to leave Spin mode however long it
        // takes.
        while (DemoScene.hair.mode != HairControl.HairMode.Free)
            Scene.Step(1);
        // The gap is still wide when Free starts and narrows at 10 frames. It is back to rest
        // within 0.001 after 20 more, so the return is eased, not instant.
        Assert.True(gap() > rest + 0.1f);
        Scene.Step(10);
        Assert.True(gap() > rest + 0.05f);
        Scene.Step(20);
        Assert.Equal(rest, gap(), 0.001f);
    }

    [Fact]
    public void AChainOfOneSegmentStaysAtItsBaseWhenSpinningOrGrappling()
    {
        // The chain is cut to its first segment inside the builder's change, before the scene
        // wakes.
        Scene.Load(() => DemoScene.hair.hairSegments = new[] { DemoScene.hair.hairSegments[0] });
        Scene.PlaceAndLand(new Vector3(3f, 2f, 0f));
        Scene.Step(3, "Horizontal=1");
        Scene.Step(25);
        Transform segment = DemoScene.hair.hairSegments[0].transform;
        foreach (string mode in new[] { "Spin", "Grapple" })
        {
            Scene.Step(1, mode);
            Scene.Step(10);
            Assert.NotEqual(HairControl.HairMode.Free, DemoScene.hair.mode);
            // Staying within 3 units of the body shows that the single segment is not flung out in
            // either mode.
            Assert.True(Vector3.Distance(segment.position, Scene.Body.position) < 3f);
            Scene.Step(60);
        }
    }
}

public class LocksTests
{
    [Fact]
    public void NeverSavedOrNotOneReadsFalse()
    {
        // A fresh Guid keeps the name free of any preferences saved earlier.
        string name = "Test " + Guid.NewGuid();
        // The stored 2 is neither missing nor 1. Read must give false for it, and also for the
        // never-saved Y, Z and All keys, overwriting their true values.
        PlayerPrefs.SetInt(name + " lock X", 2);
        Locks locks = new Locks(name) { Y = true, Z = true, All = true };
        locks.Read();
        Assert.False(locks.X || locks.Y || locks.Z || locks.All);
    }
}

public class ExampleTests
{
    [Fact]
    public void ABadLineIsReportedWithItsNumberAndFails()
    {
        StringWriter error = new StringWriter();
        Assert.Equal(1, Program.Play(new[] { "# comment", "5 Jump", "5 Jmup" }, TextWriter.Null, error));
        Assert.StartsWith("line 3: unknown input 'Jmup'", error.ToString());
        // A new writer for each case means StartsWith sees only that case's message.
        error = new StringWriter();
        Assert.Equal(1, Program.Play(new[] { "five Jump" }, TextWriter.Null, error));
        Assert.StartsWith("line 1: bad frame count", error.ToString());
        error = new StringWriter();
        Assert.Equal(1, Program.Play(new[] { "5 Vertical=up" }, TextWriter.Null, error));
        Assert.StartsWith("line 1: bad value", error.ToString());
    }
}
