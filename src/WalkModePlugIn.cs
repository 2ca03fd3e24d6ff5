using Rhino;
using Rhino.Commands;
using Rhino.Display;

namespace WalkMode
{
    /// <summary>
    /// The plug-in Rhino loads; its commands are WalkMode, WalkInputMode, WalkBench,
    /// WalkBenchSynthetic and WalkBenchRobot.
    /// </summary>
    public class WalkModePlugIn : Rhino.PlugIns.PlugIn
    {
    }

    /// <summary>
    /// Walks through the active perspective view: the mouse looks, W/A/S/D walk, Escape leaves.
    /// </summary>
    public class WalkModeCommand : Command
    {
        public override string EnglishName { get { return "WalkMode"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoView view = doc.Views.ActiveView;
            if (view == null || !view.ActiveViewport.IsPerspectiveProjection)
            {
                RhinoApp.WriteLine("WalkMode needs an active perspective view.");
                return Rhino.Commands.Result.Failure;
            }
            RhinoApp.WriteLine("WalkMode: mouse looks, W/A/S/D walk, Escape leaves.");
            using (var getter = new WalkGetter(doc, view))
                getter.RunWalk();
            return Rhino.Commands.Result.Success;
        }
    }
}
