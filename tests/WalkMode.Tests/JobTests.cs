/*
 * Runs the WalkMode plug-in's commands in the active Rhino document through RhinoApp.RunScript and
 * checks their printed reports and the camera of the active viewport. Command output is collected
 * by redirecting Console.Out. Walk tests feed mouse and keyboard events through user32 SendInput
 * from a second thread, because RunScript blocks the test thread until Escape ends the walk. The
 * WalkGetter flags and the view are static state shared by every test, so the walk tests reset the
 * flags before they start.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;

// The document, the recorder and the walk settings are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WalkMode.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Taken once, when the type is initialised, so every test moves and reads the camera of
        /// the same view.
        /// </summary>
        static readonly RhinoView View = RhinoDoc.ActiveDoc.Views.ActiveView;

        /// <summary>
        /// Loads WalkMode.dll from the test output folder before any test runs its commands. The
        /// returned plug-in id is not used.
        /// </summary>
        static JobTests()
        {
            Guid id;
            PlugIn.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "WalkMode.dll"), out id);
        }

        /// <summary>
        /// Mirrors the 40-byte 64-bit Win32 INPUT record: the type at offset 0, then the mouse or
        /// keyboard union at offset 8. Dx and Vk share that offset because they belong to different
        /// union members.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        struct Input
        {
            [FieldOffset(0)] public uint Type;
            [FieldOffset(8)] public int Dx;
            [FieldOffset(8)] public ushort Vk;
            [FieldOffset(12)] public uint KeyFlags;
            /// <summary>
            /// Holds dwFlags of the mouse member. A value of 1 is MOUSEEVENTF_MOVE, a relative move
            /// of Dx pixels.
            /// </summary>
            [FieldOffset(20)] public uint MouseFlags;
        }

        [DllImport("user32.dll")] static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out Point p);

        static void Send(Input input) { SendInput(1, new[] { input }, Marshal.SizeOf<Input>()); }
        /// <summary>
        /// Type 1 is a keyboard event, and flag 2 (KEYEVENTF_KEYUP) marks the release. Without it
        /// the event is a press.
        /// </summary>
        static void Key(ushort vk, bool up) { Send(new Input { Type = 1, Vk = vk, KeyFlags = up ? 2u : 0u }); }

        static string Run(string script) { return Capture(() => RhinoApp.RunScript(script, true)); }

        /// <summary>
        /// Restores the previous writer in finally, so an action that throws cannot leave later
        /// output redirected.
        /// </summary>
        static string Capture(Action action)
        {
            var output = new StringWriter();
            TextWriter saved = Console.Out;
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(saved); }
            return output.ToString();
        }

        /// <summary>
        /// Runs WalkMode while the device stand-in moves the mouse dx pixels right, holds W for half
        /// a second and presses Escape; gives how far the camera went forward and how far it turned right.
        /// </summary>
        static (double forward, double degrees) Walk(int dx)
        {
            RhinoViewport vp = View.ActiveViewport;
            Point3d start = vp.CameraLocation;
            Vector3d direction = vp.CameraDirection;
            // Waits for WalkGetter.IsRunning and a further 100 ms, so the events reach the running
            // walk and not the command line. It then sends the move, holds W (0x57) for 500 ms and
            // presses Escape (0x1B).
            var input = new Thread(() =>
            {
                while (!WalkGetter.IsRunning) Thread.Sleep(1);
                Thread.Sleep(100);
                Send(new Input { Type = 0, Dx = dx, MouseFlags = 1 });
                Thread.Sleep(100);
                Key(0x57, false);
                Thread.Sleep(500);
                Key(0x57, true);
                Key(0x1B, false);
                Key(0x1B, true);
            });
            input.Start();
            Run("WalkMode");
            // Joined after RunScript returns, so no event thread outlives the test.
            input.Join();
            Vector3d moved = vp.CameraLocation - start, facing = vp.CameraDirection;
            // Gives the displacement dotted with the final direction. The sign of the turn comes
            // from the z part of the cross product, negated so that a right turn is positive. For
            // example, direction (0,1,0) and facing (1,0,0) give 1·1−0·0 = 1, so the result is
            // +90°.
            return (moved.X * facing.X + moved.Y * facing.Y + moved.Z * facing.Z,
                Math.Sign(direction.Y * facing.X - direction.X * facing.Y) * Vector3d.VectorAngle(direction, facing) * 180.0 / Math.PI);
        }

        [Fact]
        public void WalkBench_records_the_frames_drawn_and_reports_them()
        {
            // The first call starts recording and the second stops it and reports. Five redraws,
            // each 100 units further along Y, give 5 frames with 4 intervals, none of them
            // stationary.
            Run("WalkBench");
            RhinoViewport vp = View.ActiveViewport;
            for (int i = 0; i < 5; i++)
            {
                vp.SetCameraLocation(vp.CameraLocation + new Vector3d(0, 100, 0), true);
                View.Redraw();
            }
            string report = Run("WalkBench");
            Assert.Contains("frames            5 ", report);
            Assert.Contains("frame interval ms p50=", report);
            Assert.Contains("translation       stationary 0/4 frames; step p50=100 ", report);
            string csv = Regex.Match(report, @"written to (\S+)").Groups[1].Value;
            // Six lines: one more than the five frames recorded.
            Assert.Equal(6, File.ReadAllLines(csv).Length);

            // Starting and stopping with no redraw in between must give an empty recording.
            Run("WalkBench");
            Assert.Contains("WalkBench: no frames recorded.", Run("WalkBench"));
        }

        [Fact]
        public void WalkBenchSynthetic_reports_each_workload_restores_the_view_and_waits_for_WalkBench()
        {
            RhinoViewport vp = View.ActiveViewport;
            Point3d location = vp.CameraLocation;
            Vector3d direction = vp.CameraDirection;
            string report = Run("WalkBenchSynthetic");
            foreach (string tag in new[] { "native-speedtest", "native-speedtest-unfrozen", "walk-synthetic",
                "walk-mouserotate", "look-mrc+nearfix", "move-setlocation", "move-inoutdolly",
                "move-lateraldolly", "walk-orbit", "static-redraw" })
                Assert.Contains("── " + tag + " ──", report);
            // The synthetic workloads move the camera, yet it must come back to the same place and
            // direction.
            Assert.True(location.DistanceTo(vp.CameraLocation) < 1e-6);
            Assert.True(Vector3d.VectorAngle(direction, vp.CameraDirection) < 1e-6);

            Run("WalkBench");
            Assert.Contains("WalkBench recording is running; stop it first.", Run("WalkBenchSynthetic"));
            // Stops the recording this test started, so later tests begin with no recording
            // running.
            Assert.Contains("WalkBench: no frames recorded.", Run("WalkBench"));
        }

        [Fact]
        public void WalkMode_walks_forward_and_turns_with_the_cursor_until_Escape()
        {
            // These flags persist between tests, and WalkInputMode turns them on, so each walk
            // test first resets them to the plain mode.
            WalkGetter.UseRawInput = WalkGetter.UseMouseNav = false;
            (double forward, double degrees) = Walk(100);
            // 1.4 m/s for 0.5 s is 700 units. The wide range allows for timing.
            Assert.InRange(forward, 400, 1400);   // 1.4 m/s for half a second
            Assert.InRange(degrees, 9.9, 10.1);   // 0.1 degree a pixel
            Point cursor;
            GetCursorPos(out cursor);
            // The plain walk leaves the cursor at (400, 300).
            Assert.Equal(new Point(400, 300), cursor);
        }

        [Fact]
        public void WalkInputMode_switches_the_walk_to_raw_input_and_mouse_navigation()
        {
            WalkGetter.UseRawInput = WalkGetter.UseMouseNav = false;
            // Options Input and Camera switch both flags, and _Enter ends the option prompt.
            Assert.Contains("WalkMode input: Raw, camera: MouseNav", Run("WalkInputMode Input Camera _Enter"));

            (double forward, double degrees) = Walk(100);
            Assert.InRange(forward, 400, 1400);
            Assert.InRange(degrees, 24.9, 25.1);   // MouseRotateCamera's 0.25 degree a pixel
            // Raw input leaves the cursor where the mouse took it.
            Point cursor;
            GetCursorPos(out cursor);
            // 100 pixels right of the point where the plain walk leaves the cursor.
            Assert.Equal(new Point(500, 300), cursor);
        }

        [Fact]
        public void WalkBenchRobot_Native_drags_the_view_round_and_reports_from_the_UI_thread()
        {
            Vector3d direction = View.ActiveViewport.CameraDirection;
            Assert.Contains("hands off", Run("WalkBenchRobot Native"));
            string report = "";
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The command returns at once and the robot reports later on the UI thread.
            // RhinoApp.Wait is therefore pumped with its output captured until "robot:" appears or
            // 10 s pass.
            while (!report.Contains("robot:") && clock.ElapsedMilliseconds < 10000)
            {
                report += Capture(RhinoApp.Wait);
                Thread.Sleep(1);
            }
            Assert.Contains("── robot-native ──", report);
            Assert.Contains("robot: start lag", report);
            // 1200 pixels at 0.25 degree a pixel: 300 degrees right, 60 short of a full turn.
            Assert.InRange(Vector3d.VectorAngle(direction, View.ActiveViewport.CameraDirection) * 180.0 / Math.PI, 50, 61);
        }

        [Fact]
        public void WalkBenchRobot_Walk_turns_the_walk_and_reports_it_under_its_own_tag()
        {
            WalkGetter.UseRawInput = WalkGetter.UseMouseNav = false;
            Vector3d direction = View.ActiveViewport.CameraDirection;
            string report = Run("WalkBenchRobot Walk");
            Assert.Contains("── robot-walk ──", report);
            // The walk run must be reported only under its robot-walk tag.
            Assert.DoesNotContain("── native ──", report);
            Assert.Contains("robot: start lag", report);
            // 1200 pixels at 0.1 degree a pixel.
            Assert.InRange(Vector3d.VectorAngle(direction, View.ActiveViewport.CameraDirection) * 180.0 / Math.PI, 110, 121);
        }

        [Fact]
        public void WalkBenchRobot_Forward_walks_about_four_metres_without_turning()
        {
            WalkGetter.UseRawInput = WalkGetter.UseMouseNav = false;
            RhinoViewport vp = View.ActiveViewport;
            Point3d start = vp.CameraLocation;
            Vector3d direction = vp.CameraDirection;
            string report = Run("WalkBenchRobot Forward");
            Assert.Contains("── robot-forward ──", report);
            Assert.Contains("robot: start lag", report);
            // The stand-in's view redraws in no time, so its CSV holds about a million frames.
            File.Delete(Regex.Match(report, @"written to (\S+)").Groups[1].Value);
            Vector3d moved = vp.CameraLocation - start;
            // Unitised so that the dot product below gives the distance walked along the starting
            // direction.
            direction.Unitize();
            // 1.4 m/s for the 3 s that W is held.
            Assert.InRange(moved.X * direction.X + moved.Y * direction.Y + moved.Z * direction.Z, 3900, 4500);
            // The strict tolerance checks that a W-only run leaves the direction untouched.
            Assert.True(Vector3d.VectorAngle(direction, vp.CameraDirection) < 1e-9);
        }
    }
}
