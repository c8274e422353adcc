/*
 * Builds the relay's module list by reflection and runs host actions on every module with each
 * call isolated. Create scans this assembly and, when it differs, the entry assembly, and returns
 * the list. Each then takes that list and logs any exception a module throws, so one faulty module
 * never stops the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Server
{
    /// <summary>Finds the modules the host should load: every non-abstract, parameterless IRelayModule in its own assembly and in the entry assembly.</summary>
    internal static class RelayModules
    {
        public static List<IRelayModule> Create()
        {
            var found = new List<IRelayModule>();
            // Distinct drops the entry assembly when it is this same assembly, so no module type
            // is instantiated twice. The null filter covers hosts where GetEntryAssembly returns
            // null.
            foreach (Assembly asm in new[] { typeof(RelayModules).Assembly, Assembly.GetEntryAssembly() }.Where(a => a != null).Distinct())
            {
                Type[] types;
                // If some types fail to load, the ones that did load are still scanned. The
                // exception's Types array holds nulls for the failed ones.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                // Sorting by full name gives a fixed creation order inside each assembly. Modules
                // of this assembly come before those of the entry assembly.
                foreach (Type t in types.Where(t => typeof(IRelayModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).OrderBy(t => t.FullName))
                {
                    // A constructor that throws is logged, and only that module is left out.
                    try { found.Add((IRelayModule)Activator.CreateInstance(t)); }
                    catch (Exception e) { ServiceLog.Error("Module " + t.Name + " could not be created", e); }
                }
            }
            return found;
        }

        /// <summary>
        /// The what text labels the log line, for example "Start failed".
        /// </summary>
        public static void Each(IEnumerable<IRelayModule> modules, string what, Action<IRelayModule> action)
        {
            foreach (IRelayModule m in modules)
            {
                try { action(m); }
                catch (Exception e) { ServiceLog.Error("Module " + m.GetType().Name + ": " + what + " failed", e); }
            }
        }
    }
}
