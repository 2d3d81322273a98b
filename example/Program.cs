// The start: plays the engine's part and no more. It builds the scene's objects, calls what the
// scene's buttons call, and runs frames.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Michsky.UI.Shift;
using TMPro;
using UnityEngine;

public static class Program
{
    public static GameObject scene, hullObject;
    /// <summary>
    /// Stays 0 until the first quit event, then 1. Interlocked.Exchange lets only one caller
    /// through, even when a quit arrives from a background thread.
    /// </summary>
    static int quitting;

    /// <summary>
    /// Each AddComponent runs the component's Awake at once, so every static Instance is set before
    /// the next line runs. Calling this again, as the tests do, replaces the scene and every
    /// Instance with new ones.
    /// </summary>
    public static void BuildScene()
    {
        scene = new GameObject("Scene");
        scene.AddComponent<VisualEnhancement>();
        scene.AddComponent<Global>();
        // The password field is a component on the same scene object, handed to GlobalRef right
        // after its Awake; Global.UserPW reads it from there.
        scene.AddComponent<GlobalRef>().PWInputField = scene.AddComponent<TMP_InputField>();
        scene.AddComponent<UDPClient>();
        scene.AddComponent<RecordPcap>();
        scene.AddComponent<ModalWindowManager>();
        hullObject = new GameObject("ConvexHull");
        hullObject.AddComponent<ConvexHull>();
    }

    /// <summary>Runs a frame about every 100 ms while the condition holds.</summary>
    public static void RunFrames(Func<bool> running)
    {
        var clock = Stopwatch.StartNew();
        while (running())
        {
            Thread.Sleep(100);
            // deltaTime is the real time since the last frame, the sleep plus the previous Update,
            // so time counted by UDPClient follows the wall clock rather than adding exactly 0.1
            // per frame.
            Time.deltaTime = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            // Only the scene's components get Update; hullObject is never sent a frame.
            scene.SendMessage("Update");
        }
    }

    static void Main(string[] args)
    {
        BuildScene();
        // The handler tells the scene's components that the app is quitting, then ends the
        // process, since the stub Application.Quit only raises this event.
        Application.quitting += () =>
        {
            // EndPcapRecord quits again when nothing is recording: the scene hears it once.
            if (Interlocked.Exchange(ref quitting, 1) == 1) return;
            scene.SendMessage("OnApplicationQuit");
            Environment.Exit(0);
        };
        var modal = scene.GetComponent<ModalWindowManager>();
        var hull = hullObject.GetComponent<ConvexHull>();

        // A case whose when-guard fails, such as "password" without its argument, falls through to
        // the usage line.
        switch (args.FirstOrDefault())
        {
            case "hull" when args.Length > 1:
                // For "hull 1 0,0,0 1,0,0 0,1,0 0,0,1", args[1] sets render mode 1 and the four
                // remaining arguments become the points.
                VisualEnhancement.Instance.BBOXRenderMode = int.Parse(args[1]);
                hull.PointCloudModeling(args.Skip(2).Select(ParseVector).ToArray());
                var mesh = hullObject.GetComponent<MeshFilter>().mesh;
                Console.WriteLine("topology: " + mesh.GetTopology(0));
                Console.WriteLine("vertices: " + mesh.vertices.Length);
                Console.WriteLine("indices: " + string.Join(" ", mesh.GetIndices(0)));
                break;
            case "checkenv":
                RecordPcap.Instance.UI_CheckPcapEnv();
                break;
            case "password" when args.Length == 2:
                GlobalRef.Instance.PWInputField.text = args[1];
                RecordPcap.Instance.ConfirmEnterPassword(modal);
                Console.WriteLine("modal window " + (modal.isOn ? "open" : "closed"));
                // A right password schedules the quit, which ends the program.
                if (!modal.isOn) Thread.Sleep(Timeout.Infinite);
                break;
            case "record" when args.Length == 4:
                UDPClient.Instance.lidarAMsg.LidarIP = args[3];
                RecordPcap.Instance.StartPcapRecord(args[1], int.Parse(args[2]));
                // Frames run until recordstate leaves 1, which UDPClient's Update brings about
                // once the recording time passes SECONDS.
                RunFrames(() => UDPClient.Instance.recordstate == 1);
                // A missing file means the recording never started or wrote nothing.
                Console.WriteLine(File.Exists(args[1]) ? args[1] + ": " + new FileInfo(args[1]).Length + " bytes" : "nothing recorded");
                break;
            default:
                Console.WriteLine("usage: mono LidarApp.exe hull MODE x,y,z ... | checkenv | password PW | record FILE SECONDS LIDAR_IP");
                break;
        }
    }

    static Vector3 ParseVector(string text)
    {
        // The invariant culture makes "0.5,1,2" give (0.5, 1, 2) in any locale. Fewer than three
        // parts throw at the indexing below, and parts after the third are ignored.
        var xyz = text.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(xyz[0], xyz[1], xyz[2]);
    }
}
