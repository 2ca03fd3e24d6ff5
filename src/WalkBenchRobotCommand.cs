/*
 * Runs a hands-free input benchmark inside Rhino: the command picks a mode, centres the cursor on
 * the active view, starts FrameRecorder, then starts a background thread that injects synthetic
 * keyboard and mouse events through SendInput. In Native mode the command returns at once and the
 * thread stops the recording on the UI thread when it finishes. In the other modes the UI thread
 * blocks inside WalkGetter.RunWalk while the thread waits for WalkGetter.IsRunning, drives the
 * input and presses Escape, after which the command's finally block stops the recording.
 * MarkRobotStart and MarkRobotEnd bracket the injected interval in the recording.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

namespace WalkMode
{
    // Drives a WalkBench test without anyone touching the mouse: parks the cursor in the
    // centre of the view, injects a constant-speed cursor sweep through SendInput for a
    // few seconds, then finishes.
    //
    // Two modes:
    //   Native
    //       Holds Ctrl/Alt and the right mouse button while the cursor is swept, then
    //       releases them and stops the recording.
    //   Walk / WalkMove / Forward / Backward / Left / Right
    //       Waits for Walk mode to start, optionally holds a movement key, sweeps the
    //       cursor (or keeps it still for the movement-only options), then presses
    //       Escape to leave Walk mode.
    public class WalkBenchRobotCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// With 400 px/s over 3000 ms, a full sweep moves the cursor about 1200 px to the right.
        /// </summary>
        const int SweepMs = 3000;
        const double PxPerSecond = 400;
        const int StepMs = 2;    // 400 px/s = 0.8 px per 2 ms step

        const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
        const uint MOUSEEVENTF_MOVE = 0x0001;
        const uint MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010;
        const uint KEYEVENTF_KEYUP = 0x0002;
        /// <summary>
        /// VK_MENU is the Windows virtual-key code for Alt.
        /// </summary>
        const ushort VK_CONTROL = 0x11, VK_MENU = 0x12, VK_ESCAPE = 0x1B;
        const ushort VK_W = 0x57, VK_S = 0x53, VK_A = 0x41, VK_D = 0x44;

        /// <summary>
        /// The size argument must equal the native INPUT size, which Marshal.SizeOf&lt;INPUT&gt;
        /// gives because the explicit-layout union overlays both event kinds at offset 0.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern uint SendInput(uint count, INPUT[] inputs, int size);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hWnd, ref Point p);
        /// <summary>
        /// Raising the system timer resolution to 1 ms lets Thread.Sleep(2) wake close to 2 ms;
        /// each thread pairs timeBeginPeriod with timeEndPeriod in a finally.
        /// </summary>
        [DllImport("winmm.dll")] static extern int timeBeginPeriod(int ms);
        [DllImport("winmm.dll")] static extern int timeEndPeriod(int ms);

        public override string EnglishName => "WalkBenchRobot";

        [StructLayout(LayoutKind.Sequential)]
        struct INPUT { public uint type; public InputUnion u; }
        [StructLayout(LayoutKind.Explicit)]
        struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
        [StructLayout(LayoutKind.Sequential)]
        struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)]
        struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        /// <summary>
        /// Each call injects exactly one event, so a key chord is built from several consecutive
        /// calls.
        /// </summary>
        static void Send(INPUT i) => SendInput(1, new[] { i }, Marshal.SizeOf<INPUT>());
        /// <summary>
        /// MOUSEEVENTF_MOVE without an absolute flag makes dx and dy a move relative to the current
        /// cursor position.
        /// </summary>
        static void Mouse(uint flags, int dx = 0, int dy = 0) => Send(new INPUT
        {
            type = INPUT_MOUSE,
            u = new InputUnion { mi = new MOUSEINPUT { dx = dx, dy = dy, dwFlags = flags } },
        });
        /// <summary>
        /// wScan stays 0, so each key is identified only by its virtual-key code.
        /// </summary>
        static void Key(ushort vk, bool up) => Send(new INPUT
        {
            type = INPUT_KEYBOARD,
            u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? KEYEVENTF_KEYUP : 0u } },
        });

        // Relative cursor moves only, at a constant 400 px/s for 3 seconds.
        static void Sweep(FrameRecorder rec)
        {
            var t = Stopwatch.StartNew();
            int sent = 0;
            rec.MarkRobotStart();
            while (t.ElapsedMilliseconds < SweepMs)
            {
                // The target is derived from elapsed time rather than step count, so a late
                // wake-up catches up instead of slowing the sweep. For example, at 12.5 ms want is
                // 5, and if sent is 3 the next move is 2 px.
                int want = (int)(t.Elapsed.TotalSeconds * PxPerSecond);
                // At 0.8 px per step the truncated target often repeats, and zero-length moves are
                // skipped.
                if (want > sent)
                {
                    Mouse(MOUSEEVENTF_MOVE, want - sent, 0);
                    sent = want;
                }
                Thread.Sleep(StepMs);
            }
            rec.MarkRobotEnd();
        }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var view = doc.Views.ActiveView;
            if (view == null || !view.ActiveViewport.IsPerspectiveProjection)
            {
                RhinoApp.WriteLine("WalkBenchRobot needs an active perspective view.");
                return Rhino.Commands.Result.Failure;
            }
            if (FrameRecorder.IsRecording)
            {
                RhinoApp.WriteLine("WalkBench recording is running; stop it first.");
                return Rhino.Commands.Result.Cancel;
            }

            var go = new GetOption();
            go.SetCommandPrompt("Scripted input test");
            var optNative      = go.AddOption("Native");
            var optWalk        = go.AddOption("Walk");
            var optWalkMove    = go.AddOption("WalkMove");
            var optForward     = go.AddOption("Forward");
            var optBackward    = go.AddOption("Backward");
            var optLeft        = go.AddOption("Left");
            var optRight       = go.AddOption("Right");
            // Any result other than an option cancels before the cursor moves or a recording
            // starts.
            if (go.Get() != GetResult.Option) return Rhino.Commands.Result.Cancel;
            var sel = go.OptionIndex();
            bool scripted  = sel != optNative;
            bool moveOnly  = sel == optForward || sel == optBackward || sel == optLeft || sel == optRight;
            // W is the default key, used by Forward and WalkMove. Walk and Native never press it
            // because holdMove is false for them.
            ushort moveKey = sel == optBackward ? VK_S : sel == optLeft ? VK_A : sel == optRight ? VK_D : VK_W;
            bool holdMove  = moveOnly || sel == optWalkMove;
            // Walk and WalkMove share the tag "robot-walk".
            string runTag  = sel == optForward ? "robot-forward" : sel == optBackward ? "robot-backward"
                           : sel == optLeft    ? "robot-left"    : sel == optRight    ? "robot-right"
                           :                     "robot-walk";

            // Park the cursor dead centre of the view so the sweep reads cleanly.
            var b = view.ActiveViewport.Bounds;
            // Viewport bounds are client coordinates. For example, bounds of 800×600 at the origin
            // give (400,300), which ClientToScreen converts to the screen coordinates that
            // SetCursorPos expects.
            Point centre = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
            ClientToScreen(view.Handle, ref centre);
            SetCursorPos(centre.X, centre.Y);

            // The recorder is started before any thread, so rec is captured already set.
            FrameRecorder.Start();
            var rec = FrameRecorder.Active;

            if (!scripted)
            {
                // ---- Native: hold Ctrl/Alt and the right button, sweep the cursor,
                // let go, then stop the recording on the UI thread.
                FrameRecorder.Tag = "robot-native";
                // A background thread leaves the UI thread free to render the frames produced by
                // the drag and does not keep the process alive.
                new Thread(() =>
                {
                    timeBeginPeriod(1);
                    try
                    {
                        Thread.Sleep(300);
                        Key(VK_CONTROL, false); Key(VK_MENU, false); // hold Ctrl and Alt
                        Mouse(MOUSEEVENTF_RIGHTDOWN);              // engage = hold the button
                        Thread.Sleep(100);
                        Sweep(rec);                                // drag for 3 s
                        Mouse(MOUSEEVENTF_RIGHTUP);                // let go
                        // The modifiers are released in the reverse order of pressing.
                        Key(VK_MENU, true); Key(VK_CONTROL, true);
                        Thread.Sleep(500);
                    }
                    finally
                    {
                        timeEndPeriod(1);
                        // Stop runs on the UI thread and sits in a finally block, so the recording
                        // ends even if injection throws.
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            FrameRecorder.Tag = "native";
                            FrameRecorder.Stop()?.Report("robot-native");
                        }));
                    }
                })
                { IsBackground = true }.Start();

                // The command returns Success while the thread is still running. The ~4 s is 0.3 +
                // 0.1 + 3 + 0.5 seconds of sleeps and sweep.
                RhinoApp.WriteLine("WalkBenchRobot: sweeping natively, hands off for ~4 s...");
                return Rhino.Commands.Result.Success;
            }

            FrameRecorder.Tag = runTag;
            new Thread(() =>
            {
                timeBeginPeriod(1);
                try
                {
                    var wait = Stopwatch.StartNew();
                    // Walk mode starts only when the UI thread reaches RunWalk below. If it does
                    // not start within 60 s, the thread exits without sending input.
                    while (!WalkGetter.IsRunning && wait.ElapsedMilliseconds < 60000)
                        Thread.Sleep(5);
                    if (!WalkGetter.IsRunning) return;

                    Thread.Sleep(300);

                    if (holdMove)
                        Key(moveKey, false);                       // key down
                    // The key-up sits in a finally block so the movement key is not left held down
                    // if marking or sweeping throws.
                    try
                    {
                        if (moveOnly)
                        {
                            // Movement key held, cursor stays put.
                            rec.MarkRobotStart();
                            // Movement-only runs mark the same 3 s window but leave the cursor
                            // still.
                            Thread.Sleep(SweepMs);
                            rec.MarkRobotEnd();
                        }
                        else
                        {
                            Sweep(rec);                            // Walk / WalkMove: sweep
                        }
                    }
                    finally
                    {
                        if (holdMove)
                            Key(moveKey, true);
                    }
                    Thread.Sleep(500);
                    // Escape ends Walk mode, which lets RunWalk return on the UI thread.
                    Key(VK_ESCAPE, false); Key(VK_ESCAPE, true);
                }
                finally { timeEndPeriod(1); }
            })
            { IsBackground = true }.Start();

            try
            {
                // RunWalk blocks the UI thread until Walk mode exits. The finally block stops and
                // reports the recording under runTag even if RunWalk throws.
                using (var getter = new WalkGetter(doc, view))
                    getter.RunWalk();
            }
            finally
            {
                FrameRecorder.Tag = "native";
                FrameRecorder.Stop()?.Report(runTag);
            }
            return Rhino.Commands.Result.Success;
        }
    }
}
