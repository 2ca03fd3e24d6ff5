/*
 * Records the start, end and stage times of each redraw for every viewport, together with the
 * camera and clip planes it used, and turns them into percentile summaries and a CSV file. A
 * single FrameRecorder instance is enabled by Start. Its pipeline overrides build one open Frame
 * per viewport and close it into the frame list at DrawOverlay. Sample adds named timings to the
 * same instance. After Stop, Report prints one block per tag and writes the CSV. WalkBench toggles
 * recording by hand. WalkBenchSynthetic runs scripted camera workloads, switching the static Tag
 * before each one so its frames are grouped separately. WalkInputMode only stores two WalkGetter
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace WalkMode
{
    /// <summary>
    /// Records each pipeline render of every viewport. A frame begins at
    /// CalculateBoundingBox and ends at DrawOverlay, with the pre-objects,
    /// post-objects and foreground stages stamped in between.
    ///
    /// Each viewport's frames are compared separately.
    ///
    /// It also records the clip planes and camera each frame was drawn with,
    /// so camera turns and camera translation can be told apart from
    /// redraws in which the camera held still.
    /// </summary>
    sealed class FrameRecorder : DisplayConduit
    {
        /// <summary>
        /// The recorder in use while recording, or null otherwise; Start, Stop, Active, IsRecording
        /// and Sample all go through it.
        /// </summary>
        static FrameRecorder s_instance;
        /// <summary>
        /// Intervals between frame starts longer than this many milliseconds are dropped from the
        /// interval, turn and step statistics.
        /// </summary>
        const double GapMs = 250;
        /// <summary>
        /// Label stamped on the frames and samples recorded from now on.
        /// Report groups its output by it.
        /// </summary>
        internal static string Tag = "native";

        /// <summary>
        /// One clock shared by every timestamp, so all stamps, samples and robot marks can be
        /// subtracted from each other directly.
        /// </summary>
        readonly Stopwatch _sw = Stopwatch.StartNew();
        readonly List<Frame> _frames = new List<Frame>();
        /// <summary>
        /// Keys carry the tag that was current when Sample ran, as in "walk-synthetic: walk.apply
        /// ms", so equal names recorded under different tags stay apart.
        /// </summary>
        readonly Dictionary<string, List<double>> _samples = new Dictionary<string, List<double>>();

        /// <summary>
        /// Frames begun at CalculateBoundingBox that have not yet reached
        /// DrawOverlay, one per viewport.
        /// </summary>
        readonly Dictionary<Guid, Frame> _open = new Dictionary<Guid, Frame>();
        /// <summary>
        /// A value of -1 means not marked yet; ReportRobot prints nothing unless both marks are
        /// set.
        /// </summary>
        double _robotStartMs = -1;
        double _robotEndMs = -1;

        internal double NowMs { get { return _sw.Elapsed.TotalMilliseconds; } }

        internal void MarkRobotStart()
        {
            // The mark is written atomically and read back with Volatile.Read in ReportRobot, so
            // it may be set from a thread other than the one drawing.
            System.Threading.Interlocked.Exchange(ref _robotStartMs, NowMs);
        }

        internal void MarkRobotEnd()
        {
            System.Threading.Interlocked.Exchange(ref _robotEndMs, NowMs);
        }

        internal static void Start()
        {
            // A second Start while recording keeps the existing instance and its frames.
            if (s_instance != null) return;
            s_instance = new FrameRecorder();
            s_instance.Enabled = true;
        }

        /// <summary>
        /// Disables the conduit and clears the singleton but keeps the data, so the returned
        /// recorder can still Report. Returns null when nothing was recording.
        /// </summary>
        internal static FrameRecorder Stop()
        {
            var recorder = s_instance;
            if (recorder == null) return null;

            recorder.Enabled = false;
            s_instance = null;
            return recorder;
        }

        internal static FrameRecorder Active
        {
            get { return s_instance; }
        }

        internal static bool IsRecording
        {
            get { return s_instance != null; }
        }

        internal static void Sample(string name, double value)
        {
            var recorder = s_instance;
            if (recorder == null) return;

            // Prefixing the current Tag makes Report's key ordering group the samples by tag.
            name = Tag + ": " + name;
            List<double> values;
            if (!recorder._samples.TryGetValue(name, out values))
                recorder._samples[name] = values = new List<double>();
            values.Add(value);
        }

        /// <summary>
        /// Opens a frame for this viewport. Any frame still open for it is replaced, so a draw that
        /// never reached DrawOverlay is dropped. Tag, size, mode, clip planes and camera are copied
        /// here, so a Tag change takes effect from the next frame that begins.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            var vp = e.Viewport;
            var dir = vp.CameraDirection;
            // A unit direction means only the angle between frames matters when ReportTag compares
            // them.
            dir.Unitize();

            double left, right, bottom, top, near, far;
            vp.GetFrustum(out left, out right, out bottom, out top, out near, out far);
            _open[vp.Id] = new Frame
            {
                Tag = FrameRecorder.Tag,
                Viewport = vp.Name,
                ViewportId = vp.Id,
                Mode = vp.DisplayMode?.EnglishName ?? "?",
                Width = vp.Size.Width,
                Height = vp.Size.Height,
                Near = near, Far = far,
                StartMs = NowMs,
                CamPos = vp.CameraLocation,
                CamDir = dir,
            };
        }

        /// <summary>
        /// Frame is a struct, so TryGetValue hands back a copy. The updated copy has to be stored
        /// back, or the stamp would be lost. The same holds in the next two stages.
        /// </summary>
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            Frame frame;
            if (_open.TryGetValue(e.Viewport.Id, out frame))
            {
                frame.PreDrawMs = NowMs;
                _open[e.Viewport.Id] = frame;
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            Frame frame;
            if (_open.TryGetValue(e.Viewport.Id, out frame))
            {
                frame.PostDrawMs = NowMs;
                _open[e.Viewport.Id] = frame;
            }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            Frame frame;
            if (_open.TryGetValue(e.Viewport.Id, out frame))
            {
                frame.ForegroundMs = NowMs;
                _open[e.Viewport.Id] = frame;
            }
        }

        /// <summary>
        /// Closes the viewport's open frame. Without an open frame, such as an overlay drawn just
        /// after Start, the call is ignored.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            Frame frame;
            if (!_open.TryGetValue(e.Viewport.Id, out frame)) return;
            _open.Remove(e.Viewport.Id);

            frame.EndMs = NowMs;
            LastStartMs = frame.StartMs;
            LastEndMs = frame.EndMs;
            // Records whether the pipeline was in dynamic display for this frame; ReportTag prints
            // the share of such frames.
            frame.Dynamic = e.Display.IsDynamicDisplay;
            _frames.Add(frame);
        }

        /// <summary>Start and end of the last frame drawn.</summary>
        internal double LastStartMs { get; private set; } = -1;
        internal double LastEndMs { get; private set; } = -1;

        /// <summary>
        /// Prints each tag's block, then every sample series, then writes the CSV. Tags come out in
        /// the order they first appear in the frame list.
        /// </summary>
        internal void Report(string label)
        {
            if (_frames.Count == 0)
            {
                RhinoApp.WriteLine("WalkBench: no frames recorded.");
                return;
            }

            // Each tag is reported on its own.
            foreach (string tag in _frames.Select(delegate(Frame f) { return f.Tag; }).Distinct())
                ReportTag(tag, _frames.Where(delegate(Frame f) { return f.Tag == tag; }).ToList());

            // Sorting by key orders the series by tag prefix and then by name. Max is safe here
            // because Sample only creates a list when it adds a value to it.
            foreach (var kv in _samples.OrderBy(delegate(KeyValuePair<string, List<double>> k) { return k.Key; }))
            {
                List<double> v = kv.Value;
                RhinoApp.WriteLine(
                    $"  {kv.Key,-18} n={v.Count,5}  p50={Pct(v, 50),7:F2}  p95={Pct(v, 95),7:F2}  max={v.Max(),7:F2}");
            }

            string path = WriteCsv(label);
            RhinoApp.WriteLine("WalkBench: per-frame data written to " + path);
        }

        /// <summary>
        /// Sorts each viewport's frames by start time and compares each frame with the one before
        /// it. From each pair it derives the interval, the camera step distance and the turn rate
        /// in degrees per second, then prints percentiles for them.
        /// </summary>
        void ReportTag(string tag, List<Frame> frames)
        {
            var gaps = new List<double>();
            var cost = new List<double>();
            var turn = new List<double>();
            var step = new List<double>();
            // The second item is a turn rate in degrees per second, not an angle.
            var moving = new List<(Frame f, double deg)>();

            int dynCount = 0;
            int idleFrames = 0;
            // Frames are compared only within one viewport: two viewports
            // alternating would otherwise look like two cameras making
            // impossible changes.
            foreach (var group in frames.GroupBy(delegate(Frame f) { return f.ViewportId; }))
            {
                List<Frame> ordered = group.OrderBy(delegate(Frame f) { return f.StartMs; }).ToList();
                for (int i = 0; i < ordered.Count; i++)
                {
                    // Draw cost counts every frame, the first of each viewport included, and is
                    // not limited by GapMs.
                    cost.Add(ordered[i].EndMs - ordered[i].StartMs);
                    if (ordered[i].Dynamic) dynCount++;
                    // The first frame of a viewport has no predecessor to compare with.
                    if (i == 0) continue;

                    double dt = ordered[i].StartMs - ordered[i - 1].StartMs;

                    // Gaps straddle pauses between runs, not the motion; what
                    // the view does inside one run is what matters here.
                    if (dt > GapMs) continue;

                    gaps.Add(dt);
                    // VectorAngle gives radians. A NaN result, handled below, is treated as no
                    // turn.
                    double deg = Vector3d.VectorAngle(ordered[i - 1].CamDir, ordered[i].CamDir) * 180.0 / Math.PI;
                    double distance = ordered[i - 1].CamPos.DistanceTo(ordered[i].CamPos);
                    step.Add(distance);

                    // A camera direction change below 1e-4 of a degree and a
                    // movement of less than 1e-9 units are floating-point
                    // differences, so such a pair counts as the camera holding
                    // still.
                    if (double.IsNaN(deg)) deg = 0.0;
                    // A pair counts as moving if either the direction or the position changed.
                    // Example: 1.5 degrees over a 16 ms interval gives 1.5 / 0.016 = 93.75 deg/s.
                    if (deg > 1e-4 || distance > 1e-9)
                    {
                        turn.Add(deg / (dt / 1000.0));
                        moving.Add((ordered[i], deg / (dt / 1000.0)));
                    }
                    else
                        idleFrames++;
                }
            }

            // The header uses the first frame's viewport, size and mode, even when several
            // viewports were recorded under this tag.
            Frame first = frames[0];
            RhinoApp.WriteLine("── " + tag + " ──────────────────────────────");
            RhinoApp.WriteLine($"  view              {first.Viewport}  {first.Width}x{first.Height}  mode '{first.Mode}'");
            RhinoApp.WriteLine($"  frames            {frames.Count}   dynamic-display {100.0 * dynCount / frames.Count:F0}%");

            List<double> near = frames.Select(delegate(Frame f) { return f.Near; }).ToList();
            List<double> ratio = frames.Select(delegate(Frame f) {
                // A near distance of zero or less gives a ratio of 0 instead of a division by it.
                return f.Near > 0 ? f.Far / f.Near : 0;
            }).ToList();
            RhinoApp.WriteLine(
                $"  near clip         p50={Pct(near, 50):G4}  max={near.Max():G4}   far/near p50={Pct(ratio, 50):G3}");

            if (gaps.Count > 0)
            {
                double median = Pct(gaps, 50);
                // A hitch is an interval more than 1.5 times the median. With a 16 ms median,
                // anything above 24 ms counts. The fps figure is 1000 / median, so 16 ms reads as
                // about 63 fps.
                int hitches = gaps.Count(delegate(double d) { return d > 1.5 * median; });
                RhinoApp.WriteLine(
                    $"  frame interval ms p50={median:F2}  p95={Pct(gaps, 95):F2}  p99={Pct(gaps, 99):F2}  max={gaps.Max():F2}   (~{1000.0 / median:F0} fps)");
                RhinoApp.WriteLine(
                    $"  hitches (>1.5x p50) {hitches} ({100.0 * hitches / gaps.Count:F1}%)   frames with no camera change {idleFrames}");
            }

            RhinoApp.WriteLine(
                $"  draw time ms      p50={Pct(cost, 50):F2}  p95={Pct(cost, 95):F2}  max={cost.Max():F2}");

            // The translation line appears only if the camera moved farther than 1e-9 units in at
            // least one kept pair.
            if (step.Any(delegate(double d) { return d > 1e-9; }))
            {
                int stationary = step.Count(delegate(double d) { return d <= 1e-9; });
                RhinoApp.WriteLine(
                    $"  translation       stationary {stationary}/{step.Count} frames; step p50={Pct(step, 50):G4} p95={Pct(step, 95):G4} document units");
            }

            // A stage stamp left at zero means that stage was not reached for the frame. Only
            // frames with all three stamps are used, so each stage span is a difference between
            // stamps of the same frame.
            var staged = frames.Where(delegate(Frame f) {
                return f.PreDrawMs > 0 && f.PostDrawMs > 0 && f.ForegroundMs > 0; }).ToList();
            if (staged.Count > 0)
            {
                double setup = Pct(staged.Select(delegate(Frame f) { return f.PreDrawMs - f.StartMs; }).ToList(), 50);
                double objects = Pct(staged.Select(delegate(Frame f) { return f.PostDrawMs - f.PreDrawMs; }).ToList(), 50);
                double post = Pct(staged.Select(delegate(Frame f) { return f.ForegroundMs - f.PostDrawMs; }).ToList(), 50);
                double fore = Pct(staged.Select(delegate(Frame f) { return f.EndMs - f.ForegroundMs; }).ToList(), 50);
                RhinoApp.WriteLine(
                    $"  stages p50 ms     setup {setup:F2} | objects {objects:F2} | post-objects {post:F2} | foreground {fore:F2}");
            }

            // Rates under 10% of the median are dropped before measuring jitter. Jitter is the
            // absolute change between consecutive kept rates, shown as a percentage of the median.
            // Example: rates 90, 100, 110 give changes of 10 and 10, so jitter p50 is 10% of 100.
            // The rates follow the viewport grouping order.
            double typical = Pct(turn, 50);
            List<double> rates = turn.Where(delegate(double r) { return r > 0.1 * typical; }).ToList();
            if (rates.Count > 2 && typical > 1e-6)
            {
                var deltas = new List<double>();
                for (int i = 1; i < rates.Count; i++)
                    deltas.Add(Math.Abs(rates[i] - rates[i - 1]));
                RhinoApp.WriteLine(
                    $"  turn rate p50 {typical:F1} deg/s   motion jitter p50={100.0 * Pct(deltas, 50) / typical:F0}%  p95={100.0 * Pct(deltas, 95) / typical:F0}%");
            }

            ReportRobot(moving);
        }

        /// <summary>
        /// Start/stop lag and turn-rate constancy, sampled from the camera at
        /// each redraw. Start lag is the time from MarkRobotStart to the end
        /// of the first moving frame after it; stop lag is the time from
        /// MarkRobotEnd to the end of the last moving frame.
        /// </summary>
        void ReportRobot(List<(Frame f, double deg)> moving)
        {
            // Reads the marks made by MarkRobotStart and MarkRobotEnd.
            double start = System.Threading.Volatile.Read(ref _robotStartMs);
            double end = System.Threading.Volatile.Read(ref _robotEndMs);
            if (start < 0 || end < 0 || moving.Count == 0)
                return;

            // Keeps only moving frames that began at or after the start mark. The lags are
            // measured from frame ends, so they include the frame's own draw time.
            List<(Frame f, double deg)> frames = moving.Where(delegate((Frame f, double deg) m) { return m.f.StartMs >= start; }).ToList();
            if (frames.Count == 0)
                return;

            double startLag = frames[0].f.EndMs - start;

            // The last moving frame may begin before or after the end mark, so stop lag can come
            // out negative.
            double stopLag = frames[frames.Count - 1].f.EndMs - end;

            // The first 300 ms and anything after the robot stopped are left
            // out of the turn-rate variation.
            List<double> turns = frames.Where(delegate((Frame f, double deg) m) {
                return m.f.StartMs >= start + 300 && m.f.StartMs <= end; })
                .Select(delegate((Frame f, double deg) m) { return m.deg; }).ToList();
            string variation = "n/a";
            if (turns.Count > 2)
            {
                double mean = turns.Average();
                // Population standard deviation over the mean. Example: 90, 100 and 110 deg/s give
                // a mean of 100, a deviation of sqrt(200/3), about 8.16, and a variation of 8.2%.
                double sd = Math.Sqrt(turns.Sum(delegate(double r) { return (r - mean) * (r - mean); }) / turns.Count);
                variation = $"{100.0 * sd / mean:F1}%  (mean {mean:F1} deg/s, n={turns.Count})";
            }

            RhinoApp.WriteLine(
                $"  robot: start lag {startLag:F1} ms   stop lag {stopLag:F1} ms   turn-rate variation {variation}");
        }

        /// <summary>
        /// Linear-interpolated percentile over a sorted copy, so the caller's list order is kept.
        /// An empty list gives 0. Example: 10, 20, 30, 40 at p=50 gives idx = 1.5, so lo=1 and
        /// hi=2, and the result is 20 + (30 - 20) * 0.5 = 25.
        /// </summary>
        static double Pct(List<double> values, double p)
        {
            if (values.Count == 0) return 0;
            var sorted = values.OrderBy(delegate(double v) { return v; }).ToList();
            double idx = p / 100.0 * (sorted.Count - 1);
            int lo = (int)Math.Floor(idx), hi = (int)Math.Ceiling(idx);
            return sorted[lo] + (sorted[hi] - sorted[lo]) * (idx - lo);
        }

        string WriteCsv(string label)
        {
            // Files go into a WalkMode folder under the temp directory. The label and local time
            // are part of the name, so each report writes a new file.
            string dir = Path.Combine(Path.GetTempPath(), "WalkMode");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir,
                $"bench-{label}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");

            // Invariant culture keeps the decimal point a period, so it cannot clash with the
            // comma separator. "R" writes doubles that parse back to the same value.
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("tag,viewport,start_ms,end_ms,draw_ms,dynamic,near,far,cam_x,cam_y,cam_z,dir_x,dir_y,dir_z\n");
            foreach (Frame f in _frames.OrderBy(delegate(Frame x) { return x.StartMs; }))
            {
                sb.AppendLine(string.Join(",",
                    f.Tag, f.Viewport,
                    f.StartMs.ToString("F3", inv), f.EndMs.ToString("F3", inv),
                    (f.EndMs - f.StartMs).ToString("F3", inv),
                    f.Dynamic ? "1" : "0",
                    f.Near.ToString("R", inv), f.Far.ToString("R", inv),
                    f.CamPos.X.ToString("R", inv), f.CamPos.Y.ToString("R", inv), f.CamPos.Z.ToString("R", inv),
                    f.CamDir.X.ToString("R", inv), f.CamDir.Y.ToString("R", inv), f.CamDir.Z.ToString("R", inv)));
            }
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        /// <summary>
        /// One recorded redraw. The stage stamps stay 0 unless their stage ran while the frame was
        /// open.
        /// </summary>
        internal struct Frame
        {
            public string Tag;
            public string Viewport;
            public Guid ViewportId;
            public string Mode;
            public int Width, Height;
            public double Near, Far;
            public double StartMs, EndMs;
            public double PreDrawMs, PostDrawMs, ForegroundMs;
            public bool Dynamic;
            public Point3d CamPos;
            public Vector3d CamDir;
        }
    }

    /// <summary>
    /// Starts frame recording, or stops it and reports what was recorded.
    /// </summary>
    public class WalkBenchCommand : Command
    {
        public override string EnglishName { get { return "WalkBench"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // IsRecording is checked first, so Stop here always returns the running recorder.
            if (!FrameRecorder.IsRecording)
            {
                FrameRecorder.Start();
                RhinoApp.WriteLine("WalkBench: recording. Navigate natively and/or run WalkMode, then run WalkBench again.");
            }
            else
            {
                FrameRecorder.Stop().Report("interactive");
            }
            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>
    /// Chooses whether the walk reads cursor or raw input, and whether it
    /// moves the camera by projection or by mouse navigation.
    /// </summary>
    public class WalkInputModeCommand : Command
    {
        public override string EnglishName { get { return "WalkInputMode"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var raw = new OptionToggle(WalkGetter.UseRawInput, "Cursor", "Raw");
            var nav = new OptionToggle(WalkGetter.UseMouseNav, "Projection", "MouseNav");
            var go = new GetOption();
            go.SetCommandPrompt("WalkMode input settings (Enter when done)");
            go.AcceptNothing(true);
            go.AddOptionToggle("Input", ref raw);
            go.AddOptionToggle("Camera", ref nav);
            // Repeats while the user picks an option, flipping the toggles. When anything else
            // ends the prompt, the toggles' current values are stored below.
            while (go.Get() == Rhino.Input.GetResult.Option) { }

            WalkGetter.UseRawInput = raw.CurrentValue;
            WalkGetter.UseMouseNav = nav.CurrentValue;
            RhinoApp.WriteLine("WalkMode input: " + (raw.CurrentValue ? "Raw" : "Cursor") +
                ", camera: " + (nav.CurrentValue ? "MouseNav" : "Projection"));
            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>
    /// Runs a fixed set of camera workloads in the active perspective view,
    /// natively and through the walk's camera path, recording each under its
    /// own tag. The original view is restored between workloads and
    /// afterward.
    /// </summary>
    public class WalkBenchSyntheticCommand : Command
    {
        /// <summary>
        /// Frames per workload. Each rotating workload divides one full turn over this count, which
        /// is 1.5 degrees per frame.
        /// </summary>
        const int Frames = 240;

        public override string EnglishName { get { return "WalkBenchSynthetic"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoView view = doc.Views.ActiveView;
            if (view == null || !view.ActiveViewport.IsPerspectiveProjection)
            {
                RhinoApp.WriteLine("WalkBenchSynthetic needs an active perspective view.");
                return Rhino.Commands.Result.Failure;
            }
            // Start would keep the running recorder, which would mix these workloads into the
            // interactive recording.
            if (FrameRecorder.IsRecording)
            {
                RhinoApp.WriteLine("WalkBench recording is running; stop it first.");
                return Rhino.Commands.Result.Cancel;
            }

            RhinoViewport vp = view.ActiveViewport;
            // The view and target captured here are restored after each workload, so every
            // workload starts from the same camera.
            var original = new ViewportInfo(vp);
            Point3d target = vp.CameraTarget;
            // Tag is static and outlives the recorder, so it is put back in the finally block.
            string savedTag = FrameRecorder.Tag;
            FrameRecorder.Start();
            try
            {
                FrameRecorder.Tag = "native-speedtest";
                // Pi/120 per frame over 240 frames is one full turn.
                view.SpeedTest(Frames, true, 0, Math.PI / 120.0);
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);

                FrameRecorder.Tag = "native-speedtest-unfrozen";
                view.SpeedTest(Frames, false, 0, Math.PI / 120.0);
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);

                // Yaw is measured from +Y toward +X, matching the (sin, cos) direction built later
                // for movingDir.
                Vector3d dir = vp.CameraDirection;
                dir.Unitize();
                double yaw = Math.Atan2(dir.X, dir.Y);
                // Unitize can leave Z a hair outside [-1, 1], and Asin would return NaN there.
                double pitch = Math.Asin(Math.Max(-1.0, Math.Min(1.0, dir.Z)));
                // Model units per meter. In a millimeter model m is 1000, so the look distance is
                // at least 10000 and each move step is 30.
                double m = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                double dist = Math.Max(vp.CameraLocation.DistanceTo(vp.CameraTarget), 10.0 * m);
                Point3d eye = vp.CameraLocation;
                FrameRecorder recorder = FrameRecorder.Active;

                FrameRecorder.Tag = "walk-synthetic";
                for (int i = 1; i <= Frames; i++)
                {
                    double t0 = recorder.NowMs;
                    // Each frame sets an absolute yaw rather than adding to the last one, so the
                    // turn ends exactly one revolution from the start.
                    WalkGetter.ApplyCamera(vp, eye,
                        yaw + 2.0 * Math.PI * i / Frames, pitch,
                        dist, 0.1 * m);
                    double t1 = recorder.NowMs;
                    WalkGetter.RedrawNow(view);
                    // Keeps the camera-set time and the redraw time as separate sample series.
                    FrameRecorder.Sample("walk.apply ms", t1 - t0);
                    FrameRecorder.Sample("walk.redraw ms", recorder.NowMs - t1);
                }
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);

                // The anchor is the viewport center in viewport pixels. Each frame drags from it
                // by a fixed pixel offset, so every call asks for the same small movement.
                System.Drawing.Rectangle rect = vp.Bounds;
                var anchor = new System.Drawing.Point(rect.Width / 2, rect.Height / 2);

                FrameRecorder.Tag = "walk-mouserotate";
                for (int i = 1; i <= Frames; i++)
                {
                    vp.MouseRotateCamera(anchor,
                        new System.Drawing.Point(anchor.X + 8, anchor.Y));
                    WalkGetter.RedrawNow(view);
                }
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);

                FrameRecorder.Tag = "look-mrc+nearfix";
                for (int i = 1; i <= Frames; i++)
                {
                    vp.MouseRotateCamera(anchor,
                        new System.Drawing.Point(anchor.X + 8, anchor.Y));
                    var after = new ViewportInfo(vp);
                    // After each rotation the near plane is set to 0.1 m and far to at least 1e6
                    // times that, i.e. 100000 m.
                    after.SetFrustumNearFar(
                        0.1 * m, Math.Max(after.FrustumFar, 0.1 * m * 1e6));
                    vp.SetViewProjection(after, true);
                    WalkGetter.RedrawNow(view);
                }
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);

                // Horizontal forward direction rebuilt from yaw, so the eye moves level even if
                // the camera pitches.
                var movingDir = new Vector3d(Math.Sin(yaw), Math.Cos(yaw), 0);
                double step = 0.03 * m;
                FrameRecorder.Tag = "move-setlocation";
                for (int i = 1; i <= Frames; i++)
                {
                    // Positions are computed from the starting eye, so after 240 frames the eye is
                    // 7.2 m away.
                    vp.SetCameraLocation(eye + movingDir * (step * i), true);
                    WalkGetter.RedrawNow(view);
                }
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);

                FrameRecorder.Tag = "move-inoutdolly";
                for (int i = 1; i <= Frames; i++)
                {
                    vp.MouseInOutDolly(anchor,
                        new System.Drawing.Point(anchor.X, anchor.Y - 4));
                    WalkGetter.RedrawNow(view);
                }
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);

                FrameRecorder.Tag = "move-lateraldolly";
                for (int i = 1; i <= Frames; i++)
                {
                    vp.MouseLateralDolly(anchor,
                        new System.Drawing.Point(anchor.X + 4, anchor.Y));
                    WalkGetter.RedrawNow(view);
                }
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);

                // Keep the target still and rotate only the eye around the
                // vertical axis.
                FrameRecorder.Tag = "walk-orbit";
                Point3d orbitTarget = vp.CameraTarget;
                for (int i = 1; i <= Frames; i++)
                {
                    // Each frame rotates the starting eye by the full angle for frame i about a
                    // vertical axis through the target, rather than adding to the last position.
                    Transform xform = Transform.Rotation(
                        2.0 * Math.PI * i / Frames,
                        Vector3d.ZAxis, orbitTarget);
                    Point3d moved = eye;
                    moved.Transform(xform);
                    vp.SetCameraLocations(orbitTarget, moved);
                    WalkGetter.RedrawNow(view);
                }
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);

                // Redraws with no camera change, which the report counts as frames with no camera
                // change.
                FrameRecorder.Tag = "static-redraw";
                for (int i = 1; i <= 60; i++)
                    WalkGetter.RedrawNow(view);
            }
            finally
            {
                // The tag is restored and recording stopped before the view is reset, so the reset
                // redraws are not recorded. Report then runs on any exit path, including an
                // exception from a workload.
                FrameRecorder.Tag = savedTag;
                FrameRecorder recorder = FrameRecorder.Stop();
                vp.SetViewProjection(original, false);
                vp.SetCameraTarget(target, false);
                view.Redraw();
                recorder.Report("synthetic");
            }
            return Rhino.Commands.Result.Success;
        }
    }

}
