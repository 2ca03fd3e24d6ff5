// Stand-in of RhinoCommon's application, command, plug-in and prompt classes. The command line is
// the console: RunScript runs macros, prompts read typed lines, and RhinoApp.Wait plays Rhino's
// message loop (queued UI-thread calls, Ctrl+Alt+right-drag navigation, and typed lines pressed on
// the mouse-and-keyboard stand-in as a person at the keyboard would).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input;

namespace Rhino
{
    public static class RhinoApp
    {
        const int VK_RBUTTON = 0x02, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_ESCAPE = 0x1B;

        static readonly ConcurrentQueue<Tuple<Delegate, object[]>> s_uiCalls = new ConcurrentQueue<Tuple<Delegate, object[]>>();
        static readonly BlockingCollection<string> s_typed = new BlockingCollection<string>();
        static Thread s_reader;
        static bool s_prompting, s_echo;
        static volatile bool s_typing;
        static Point s_lastCursor;
        static Queue<string> s_words = new Queue<string>();

        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out Point p);
        [DllImport("user32.dll")] static extern uint SendInput(uint count, KeyInput[] inputs, int size);

        /// <summary>Windows' INPUT for a key, laid out as on 64-bit Windows.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        struct KeyInput
        {
            [FieldOffset(0)] public uint Type;
            [FieldOffset(8)] public ushort Vk;
            [FieldOffset(12)] public uint Flags;
        }

        public static void WriteLine(string message) { Console.WriteLine(message); }

        /// <summary>Queued; run by the next Wait on the command line's thread.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            s_uiCalls.Enqueue(Tuple.Create(method, args));
        }

        public static void Wait()
        {
            Tuple<Delegate, object[]> call;
            while (s_uiCalls.TryDequeue(out call))
                call.Item1.DynamicInvoke(call.Item2);

            Point cursor;
            GetCursorPos(out cursor);
            if (Down(VK_RBUTTON) && Down(VK_CONTROL) && Down(VK_MENU) && cursor != s_lastCursor)
            {
                RhinoViewport vp = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
                vp.MouseRotateCamera(s_lastCursor, cursor);
                DisplayConduit.DrawFrame(vp, true);
            }
            s_lastCursor = cursor;

            string line;
            if (!s_prompting && !s_typing && s_typed.TryTake(out line))
                Type(line);
        }

        static bool Down(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        /// <summary>Presses a typed line's keys in turn, each held 100 ms; the line Escape presses Escape.</summary>
        static void Type(string line)
        {
            s_typing = true;
            string keys = line.Trim().Equals("Escape", StringComparison.OrdinalIgnoreCase)
                ? ((char)VK_ESCAPE).ToString() : line.ToUpperInvariant();
            new Thread(() =>
            {
                foreach (char key in keys)
                {
                    Press(key, 0);
                    Thread.Sleep(100);
                    Press(key, 2);
                }
                s_typing = false;
            }) { IsBackground = true }.Start();
        }

        static void Press(char key, uint flags)
        {
            SendInput(1, new[] { new KeyInput { Type = 1, Vk = key, Flags = flags } }, Marshal.SizeOf<KeyInput>());
        }

        /// <summary>
        /// The command line's prompt: reads a typed line, calling Wait meanwhile; null at the end of
        /// input.
        /// </summary>
        public static string ReadLine(string prompt)
        {
            Console.Write(prompt + ": ");
            if (s_reader == null)
            {
                s_reader = new Thread(() =>
                {
                    string typed;
                    while ((typed = Console.In.ReadLine()) != null) s_typed.Add(typed);
                    s_typed.CompleteAdding();
                }) { IsBackground = true };
                s_reader.Start();
            }
            s_prompting = true;
            try
            {
                while (true)
                {
                    Wait();
                    string line;
                    if (s_typed.TryTake(out line, 1))
                    {
                        if (Console.IsInputRedirected) Console.WriteLine(line);
                        return line;
                    }
                    if (s_typed.IsCompleted)
                    {
                        Console.WriteLine();
                        return null;
                    }
                }
            }
            finally { s_prompting = false; }
        }

        /// <summary>Runs a macro: a command's name, then one word for each prompt it asks.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = new Queue<string>(script.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (words.Count == 0) return false;
            // The leading hyphen is dropped and Run always passes RunMode.Interactive. Rhino
            // instead runs a hyphen-prefixed command, such as -_WalkMode, with RunMode.Scripted.
            string name = words.Dequeue().TrimStart('_', '-');
            Command command;
            if (!Command.s_commands.TryGetValue(name, out command))
            {
                WriteLine("Unknown command: " + name);
                return false;
            }
            s_words = words;
            s_echo = echo;
            try { return command.Run(RhinoDoc.ActiveDoc) == Result.Success; }
            finally { s_words = new Queue<string>(); }
        }

        /// <summary>The next word of the running macro, else a typed line; "" is Enter, null Escape.</summary>
        internal static string Answer(string prompt)
        {
            if (s_words.Count == 0) return ReadLine(prompt);
            string word = s_words.Dequeue();
            if (s_echo) WriteLine(prompt + ": " + word);
            return word.Equals("_Enter", StringComparison.OrdinalIgnoreCase) ? "" : word;
        }
    }
}

namespace Rhino.Commands
{
    /// <summary>
    /// Rhino's Result has further values, such as UnknownCommand and ExitRhino, which this stub
    /// lacks.
    /// </summary>
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> s_commands =
            new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        protected Command() { s_commands[EnglishName] = this; }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) { return RunCommand(doc, RunMode.Interactive); }
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
        static readonly HashSet<Type> s_loaded = new HashSet<Type>();

        /// <summary>
        /// Loads the assembly, creates its PlugIn and one of each public concrete Command, once.
        /// </summary>
        public static bool LoadPlugIn(string path, out Guid plugInId)
        {
            Type[] types = Assembly.LoadFrom(path).GetTypes();
            Type plugIn = types.FirstOrDefault(t => !t.IsAbstract && t.IsSubclassOf(typeof(PlugIn)));
            plugInId = plugIn == null ? Guid.Empty : plugIn.GUID;
            if (plugIn == null) return false;
            lock (s_loaded)
                if (!s_loaded.Add(plugIn)) return true;
            Activator.CreateInstance(plugIn);
            foreach (Type t in types.Where(t => t.IsPublic && !t.IsAbstract && t.IsSubclassOf(typeof(Command))))
                Activator.CreateInstance(t);
            return true;
        }
    }
}

namespace Rhino.Input
{
    /// <summary>
    /// RhinoCommon's GetResult has many more values, such as Point, Number and String.
    /// </summary>
    public enum GetResult { Cancel, Nothing, Option }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        readonly string _off, _on;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            _off = offValue;
            _on = onValue;
        }

        public bool CurrentValue { get; set; }

        internal string Text { get { return CurrentValue ? _on : _off; } }
    }

    public class GetOption
    {
        readonly List<string> _names = new List<string>();
        readonly List<OptionToggle> _toggles = new List<OptionToggle>();
        string _prompt = "";
        bool _acceptNothing;
        int _index;

        public void SetCommandPrompt(string prompt) { _prompt = prompt; }
        public void AcceptNothing(bool enable) { _acceptNothing = enable; }
        public int AddOption(string englishOption) { return Add(englishOption, null); }
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) { return Add(englishName, toggleValue); }
        public int OptionIndex() { return _index; }

        int Add(string name, OptionToggle toggle)
        {
            _names.Add(name);
            _toggles.Add(toggle);
            return _names.Count;
        }

        /// <summary>
        /// Asks until answered: an option's name toggles it and gives Option, nothing gives Nothing
        /// where accepted, Escape or the end of input gives Cancel.
        /// </summary>
        public GetResult Get()
        {
            while (true)
            {
                string options = string.Join("  ", _names.Select((n, i) => _toggles[i] == null ? n : n + "=" + _toggles[i].Text));
                string answer = RhinoApp.Answer(_prompt + " ( " + options + " )");
                if (answer == null || answer.Trim().Equals("Escape", StringComparison.OrdinalIgnoreCase))
                    return GetResult.Cancel;
                answer = answer.Trim().TrimStart('_');
                if (answer.Length == 0)
                {
                    if (_acceptNothing) return GetResult.Nothing;
                    continue;
                }
                int i = _names.FindIndex(n => n.Equals(answer, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                {
                    RhinoApp.WriteLine("Unknown command option");
                    continue;
                }
                if (_toggles[i] != null) _toggles[i].CurrentValue = !_toggles[i].CurrentValue;
                _index = i + 1;
                return GetResult.Option;
            }
        }
    }
}
