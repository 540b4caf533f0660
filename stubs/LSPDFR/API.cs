// Stand-in for LSPD First Response's plug-in API: the Plugin base class that LSPDFR loads, the
// on-duty event, and the list of loaded plug-in assemblies.
using System.Reflection;
using LSPD_First_Response.Mod.API.Events;

namespace LSPD_First_Response.Mod.API
{
    public abstract class Plugin
    {
        public abstract void Initialize();

        public abstract void Finally();
    }

    public static class Functions
    {
        public static event OnDutyStateChangedEventHandler OnOnDutyStateChanged;

        /// <summary>The assemblies of all loaded LSPDFR plug-ins, known before any Initialize runs.</summary>
        public static Assembly[] GetAllUserPlugins() => PluginHost.Assemblies.ToArray();

        internal static void RaiseOnDutyStateChanged(bool onDuty) => OnOnDutyStateChanged?.Invoke(onDuty);

        internal static void ClearHandlers() => OnOnDutyStateChanged = null;
    }
}

namespace LSPD_First_Response.Mod.API.Events
{
    public delegate void OnDutyStateChangedEventHandler(bool onDuty);
}
