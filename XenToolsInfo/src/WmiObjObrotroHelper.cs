using System;
using System.Management;

namespace XenUpdater
{
    /// <summary>
    /// Asks WMI, in the vendor's namespaces, whether this machine is a provisioned read-only disk or a
    /// non-persistent virtual desktop. Any failure (no such namespace, no WMI at all as under Mono)
    /// counts as false.
    /// </summary>
    public static class WmiObjObrotroHelper
    {
        public static bool IsPVSReadOnly
        {
            get { return QueryFlag(@"root\Obrotro\PVS", "SELECT ReadOnly FROM PVS_Target", "ReadOnly", true); }
        }

        public static bool IsXDNonPersist
        {
            get { return QueryFlag(@"root\Obrotro\DesktopInformation", "SELECT Persistent FROM Obrotro_VirtualDesktopInfo", "Persistent", false); }
        }

        static bool QueryFlag(string scope, string query, string property, bool expected)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        if (Convert.ToBoolean(obj[property]) == expected)
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
