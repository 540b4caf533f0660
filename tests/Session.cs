/*
 * Builds one test game per instance and tears it down afterwards. GameHost, PluginHost and the
 * process's working directory are shared by every session, so test parallelization is turned off
 * for the assembly. The constructor lays out the folder, writes any settings, starts the game,
 * loads the plug-ins and then goes on duty. The helpers advance time, press keys and query what
 * GameHost recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LSPD_First_Response;
using Rage;
using Rage.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomInjuredMod.Tests
{
    /// <summary>
    /// The plug-in as LSPDFR joins it: a temporary game folder whose Plugins/LSPDFR holds it and the
    /// companions asked for, each loaded afresh (so with fresh static state), then on duty.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// A unique temporary folder per session keeps one test's ini and copied DLLs away from the
        /// next.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "injured-" + Guid.NewGuid().ToString("N"));
        public readonly Ped Player;

        public Session(string settings = null, params string[] companions)
        {
            string plugins = Path.Combine(Folder, "Plugins", "LSPDFR");
            Directory.CreateDirectory(plugins);
            foreach (string name in companions.Concat(new[] { "CustomInjuredMod" }))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll"), Path.Combine(plugins, name + ".dll"));
            // Settings are written before loading, so the plug-in reads them instead of creating
            // its defaults.
            if (settings != null) File.WriteAllText(IniPath, "[Settings]\n" + settings);
            // The working directory becomes the game folder, so the plug-in reads and writes its
            // ini at IniPath.
            Environment.CurrentDirectory = Folder;
            Player = GameHost.NewGame("mp_m_freemode_01", new Vector3(409f, -1013f, 29f));
            PluginHost.LoadPlugins(plugins);
            PluginHost.GoOnDuty(true);
        }

        public string IniPath => Path.Combine(Folder, "Plugins", "CustomInjuredState.ini");

        /// <summary>
        /// Seconds become milliseconds: Wait(0.1) runs 100 ms.
        /// </summary>
        public void Wait(double seconds) => GameHost.Run((int)(seconds * 1000));

        public void Press(Keys key)
        {
            GameHost.PressKey(key);
            // One frame gives the plug-in a chance to see the key press.
            GameHost.RunFrame();
        }

        /// <summary>Brings the player down and lets the plug-in see it.</summary>
        public void GoDown(int health = 115)
        {
            Player.Health = health;
            Wait(0.1);
        }

        public bool Shown(string text) => GameHost.Output.Any(line => line.Contains(text));

        public bool OnScreen(string text) => GameHost.Screen.Any(item => item.Contains(text));

        /// <summary>
        /// Only the leading arguments are compared, so Calls(name) with no arguments counts every
        /// call of that name.
        /// </summary>
        public int Calls(string name, params object[] arguments) =>
            GameHost.NativeCalls.Count(c => c.Name == name && arguments.SequenceEqual(c.Arguments.Take(arguments.Length)));

        public object[] LastCall(string name) => GameHost.NativeCalls.Last(c => c.Name == name).Arguments;

        public int Paramedics => World.GetAllPeds().Count(p => p.Model.Name == "s_m_m_paramedic_01");

        public void Dispose()
        {
            // The plug-in is unloaded before its folder is deleted, and the working directory is
            // moved out of the folder first.
            PluginHost.Unload();
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(Folder, true);
        }
    }
}
