// The host side of the LSPD First Response stand-in, for the example and the tests: loads the
// plug-ins of a folder, puts the player on or off duty, and unloads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LSPD_First_Response.Mod.API;

namespace LSPD_First_Response
{
    public static class PluginHost
    {
        internal static readonly List<Assembly> Assemblies = new List<Assembly>();
        private static readonly List<Plugin> plugins = new List<Plugin>();

        /// <summary>
        /// Loads every DLL of the folder afresh, from its bytes, then creates each Plugin subclass
        /// and calls its Initialize.
        /// </summary>
        public static void LoadPlugins(string folder)
        {
            List<Assembly> loaded = Directory.GetFiles(folder, "*.dll").Select(f => Assembly.Load(File.ReadAllBytes(f))).ToList();
            Assemblies.AddRange(loaded);
            foreach (Type type in loaded.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Plugin)) && !t.IsAbstract))
            {
                var plugin = (Plugin)Activator.CreateInstance(type);
                plugins.Add(plugin);
                plugin.Initialize();
            }
        }

        public static void GoOnDuty(bool onDuty) => Functions.RaiseOnDutyStateChanged(onDuty);

        /// <summary>Calls Finally on each plug-in and forgets them.</summary>
        public static void Unload()
        {
            foreach (Plugin plugin in plugins) plugin.Finally();
            plugins.Clear();
            Assemblies.Clear();
            Functions.ClearHandlers();
        }
    }
}
