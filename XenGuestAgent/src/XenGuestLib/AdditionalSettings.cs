using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using XenTools;

namespace XenGuestLib
{
    /// <summary>
    /// Lists the clipboard helper in LogoffCheckSysModules, so that it does not hold up a session's log-off.
    /// </summary>
    public static class AdditionalSettings
    {
        const string ValueName = "LogoffCheckSysModules";

        public static void Add()
        {
            Change(list =>
            {
                if (!list.Contains(XenVersions.XenDPrivFileName, StringComparer.OrdinalIgnoreCase))
                    list.Add(XenVersions.XenDPrivFileName);
            });
        }

        public static void Remove()
        {
            Change(list => list.RemoveAll(m => string.Equals(m, XenVersions.XenDPrivFileName, StringComparison.OrdinalIgnoreCase)));
        }

        static void Change(Action<List<string>> change)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(XenVersions.LogoffCheckSysModules))
                {
                    var list = ((key.GetValue(ValueName) as string) ?? "").Split(',').Select(m => m.Trim()).Where(m => m != "").ToList();
                    change(list);
                    key.SetValue(ValueName, string.Join(",", list));
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("AdditionalSettings: " + e.Message);
            }
        }
    }
}
