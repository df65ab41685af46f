/*
 * The host's part: loads the demo scene on the engine stand-in, plays an input script frame by
 * frame and prints one status line after each script line. `locks NAME [X] [Y] [Z] [All]` saves
 * or shows a set of axis locks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    // Input names with '_' for a space, and keys by KeyCode name
    static readonly string[] inputNames = { "Horizontal", "Vertical", "Jump", "Dash", "Grapple", "Spin", "Crouch",
        "Camera_Reset", "Restart", "Mouse_X", "Mouse_Y", "Right_Stick_X", "Right_Stick_Y", "Mouse_ScrollWheel",
        "Zoom_In", "Zoom_Out", "Escape", "Mouse0" };

    /// <summary>
    /// Dispatches on the first argument. A leading "locks" sends the arguments to Locks; otherwise
    /// exactly one argument, the script path, is expected. The exit code is 2 for a usage error, or
    /// else Play's result: 1 on a bad script line and 0 otherwise.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "locks")
            return Locks(args, Console.Out);
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example <input script> | locks NAME [X] [Y] [Z] [All]");
            return 2;
        }
        return Play(File.ReadAllLines(args[0]), Console.Out, Console.Error);
    }

    /// <summary>
    /// Clears the quit flag first, so a quit from an earlier run cannot cut the next one short.
    /// Then it registers the scene builder under "Demo" and loads it.
    /// </summary>
    public static void Load()
    {
        Engine.quit = false;
        Engine.AddScene("Demo", DemoScene.Build);
        SceneManager.LoadScene("Demo");
    }

    /// <summary>
    /// Numbering counts every script line, blank and comment-only ones too, so a fault names the
    /// line as it stands in the file. Each line holds its input for all of its frames: "10
    /// Horizontal=0.5 Jump" steps ten frames with Horizontal 0.5 and Jump 1. Jump counts as pressed
    /// down only in the first of those frames, since Input compares against the previous frame.
    /// When a later line fails, the frames already stepped and the lines already printed stay.
    /// </summary>
    public static int Play(string[] script, TextWriter output, TextWriter error)
    {
        Load();
        for (int number = 1; number <= script.Length; number++)
        {
            string line = script[number - 1];
            int comment = line.IndexOf('#');
            // Everything from '#' onward is dropped first; a null separator array then splits on
            // any whitespace.
            string[] words = (comment >= 0 ? line.Substring(0, comment) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;

            // A fresh dictionary per line, so nothing set on one line carries into the next, and
            // an input not named reads as 0.
            Dictionary<string, float> input = new Dictionary<string, float>();
            string fault = Parse(words, input, out int frames);
            if (fault != null)
            {
                error.WriteLine("line " + number + ": " + fault);
                return 1;
            }

            // Stops right after the frame that called Application.Quit. A frame count of 0 steps
            // nothing and only prints the status.
            for (int i = 0; i < frames && !Engine.quit; i++)
                Engine.Frame(input);
            output.WriteLine(Status());
            if (Engine.quit)
            {
                output.WriteLine("quit");
                break;
            }
        }
        return 0;
    }

    static string Parse(string[] words, Dictionary<string, float> input, out int frames)
    {
        // NumberStyles.None accepts digits only, so "-1" or "+3" is rejected, while 0 is allowed.
        if (!int.TryParse(words[0], NumberStyles.None, CultureInfo.InvariantCulture, out frames))
            return "bad frame count '" + words[0] + "'";
        for (int i = 1; i < words.Length; i++)
        {
            // Each word is NAME or NAME=VALUE. A bare name means 1, more than one '=' is a fault,
            // and a repeated name keeps its last value.
            string[] pair = words[i].Split('=');
            float value = 1f;
            if (Array.IndexOf(inputNames, pair[0]) < 0)
                return "unknown input '" + pair[0] + "'";
            if (pair.Length > 2 || (pair.Length == 2 && !float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value)))
                return "bad value in '" + words[i] + "'";
            // The stored key has spaces, e.g. "Camera_Reset=1" becomes "Camera Reset" → 1. The
            // KeyCode names Escape and Mouse0 hold no '_' and pass unchanged.
            input[pair[0].Replace('_', ' ')] = value;
        }
        return null;
    }

    // With no axis it shows the saved set; with axes it turns those on, the others off, and saves
    public static int Locks(string[] args, TextWriter output)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example locks NAME [X] [Y] [Z] [All]");
            return 2;
        }
        // An unknown axis returns 2 before Write, so nothing is saved; naming an axis twice is
        // harmless.
        if (args.Length > 2)
        {
            SpaceNavigatorDriver.Locks locks = new SpaceNavigatorDriver.Locks(args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "X": locks.X = true; break;
                    case "Y": locks.Y = true; break;
                    case "Z": locks.Z = true; break;
                    case "All": locks.All = true; break;
                    default:
                        Console.Error.WriteLine("unknown axis '" + args[i] + "'");
                        return 2;
                }
            }
            locks.Write();
        }
        // Always prints a freshly read set, so the output shows what Read finds stored, not the
        // values just assigned above.
        SpaceNavigatorDriver.Locks read = new SpaceNavigatorDriver.Locks(args[1]);
        read.Read();
        output.WriteLine("{0}: X={1} Y={2} Z={3} All={4}", args[1], read.X, read.Y, read.Z, read.All);
        return 0;
    }

    static string Status()
    {
        CharacterSimple c = DemoScene.character;
        Rigidbody rb = c.rb;
        StringBuilder s = new StringBuilder();
        s.AppendFormat(CultureInfo.InvariantCulture, "t={0:F2} pos={1} vel={2} state=", Time.timeSinceLevelLoad, rb.position, rb.velocity);
        // Each flag pairs by index with flagNames below. Dashing has no field of its own and is
        // read as dashTime above zero.
        bool[] flags = { c.grounded, c.wallGrounded, c.crouching, c.dashTime > 0f, c.diving, c.spinning, c.grappling, c.grappled };
        string[] flagNames = { "grounded", "wallGrounded", "crouching", "dashing", "diving", "spinning", "grappling", "grappled" };
        List<string> set = new List<string>();
        for (int i = 0; i < flags.Length; i++)
            if (flags[i])
                set.Add(flagNames[i]);
        // A lone "-" means no flag is set.
        s.Append(set.Count > 0 ? string.Join(",", set) : "-");
        s.AppendFormat(" model={0} facing={1} anim=", DemoScene.model.position, DemoScene.model.parent.forward);
        Animator a = DemoScene.animator;
        foreach (KeyValuePair<string, float> pair in a.floats)
            s.AppendFormat(CultureInfo.InvariantCulture, "{0}:{1:F2},", pair.Key, pair.Value);
        foreach (KeyValuePair<string, bool> pair in a.bools)
            s.AppendFormat("{0}:{1},", pair.Key, pair.Value ? 1 : 0);
        foreach (KeyValuePair<int, float> pair in a.layerWeights)
            s.AppendFormat(CultureInfo.InvariantCulture, "Layer{0}:{1:F2},", pair.Key, pair.Value);
        s.Append(" triggers=");
        // This Animator counts SetTrigger calls, so each trigger shows how many times it was set
        // since the scene loaded.
        foreach (KeyValuePair<string, int> pair in a.triggers)
            s.AppendFormat("{0}:{1},", pair.Key, pair.Value);
        // 2·acos(|w|) is the blade's turn from its rest pose in degrees, 0 to 180, about whatever
        // axis: w = 0.7071 gives 2·45 = 90. Abs takes the shorter way round, and Min keeps
        // rounding above 1 from making acos NaN.
        Quaternion turn = DemoScene.blade.localRotation;
        s.AppendFormat(CultureInfo.InvariantCulture, " hair={0} blade={1:F0}deg@{2:F2}", DemoScene.hair.mode,
            2f * Math.Acos(Math.Min(1f, Math.Abs(turn.w))) * Mathf.Rad2Deg, DemoScene.blade.localPosition.x);
        Transform cam = DemoScene.cameraSimple.transform;
        s.AppendFormat(CultureInfo.InvariantCulture, " camera={0} dist={1:F2}", cam.position, Vector3.Distance(cam.position, rb.position));
        s.Append(" shadow=" + (DemoScene.shadow.GetComponent<MeshRenderer>().enabled ? DemoScene.shadow.transform.position.ToString() : "hidden"));
        // Atan2(forward.x, forward.z) is the turning platform's heading about y, measured from +z
        // towards +x: forward (1, 0, 0) prints 90deg.
        s.AppendFormat(" platforms={0},{1},{2:F0}deg block={3}", DemoScene.lineMove.transform.position, DemoScene.circleMove.transform.position,
            Math.Atan2(DemoScene.rotate.transform.forward.x, DemoScene.rotate.transform.forward.z) * Mathf.Rad2Deg, DemoScene.groundBody.position);
        // Gizmos.shapes is cleared before each frame's OnDrawGizmos, so the count is what was
        // drawn in the last frame.
        s.AppendFormat(" cursor={0}{1} gizmos={2}", Cursor.lockState, Cursor.visible ? "" : ",hidden", Gizmos.shapes.Count);
        return s.ToString();
    }
}
