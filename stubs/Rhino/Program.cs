// Stand-in of the Rhino program: loads WalkMode.dll as Rhino loads a plug-in, then runs each line
// typed at its Command: prompt until the end of input or Exit.
using System;
using System.IO;
using Rhino;
using Rhino.PlugIns;

Guid id;
PlugIn.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "WalkMode.dll"), out id);
string line;
while ((line = RhinoApp.ReadLine("Command")) != null && !line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase))
    if (line.Trim().Length > 0) RhinoApp.RunScript(line, false);
