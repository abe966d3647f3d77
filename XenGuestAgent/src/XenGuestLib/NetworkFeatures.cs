using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace XenGuestLib
{
    static class Interfaces
    {
        /// <summary>The network interface whose physical address is the toolstack's MAC (any separators).</summary>
        public static NetworkInterface ByMac(string mac)
        {
            string wanted = new string((mac ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            return NetworkInterface.GetAllNetworkInterfaces()
                                   .FirstOrDefault(n => wanted.Length == 12 && n.GetPhysicalAddress().ToString() == wanted);
        }

        public static string[] Addresses(NetworkInterface nic, AddressFamily family)
        {
            return nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == family)
                      .Select(a => a.Address.ToString()).ToArray();
        }
    }

    /// <summary>
    /// Reports, for each device under a toolstack folder, the guest interface with its MAC: name and addresses.
    /// </summary>
    public abstract class NetworkInfoFeature : Feature
    {
        readonly string devices, attr;

        protected NetworkInfoFeature(XenStore xenstore, string devices, string attr) : base(xenstore)
        {
            this.devices = devices;
            this.attr = attr;
        }

        protected virtual bool Report(bool force, string prefix, NetworkInterface nic, string mac)
        {
            bool changed = Report(force, prefix + "name", nic.Name);
            string[] v4 = Interfaces.Addresses(nic, AddressFamily.InterNetwork), v6 = Interfaces.Addresses(nic, AddressFamily.InterNetworkV6);
            for (int i = 0; i < v4.Length; i++)
                changed |= Report(force, prefix + "ipv4/" + i, v4[i]);
            for (int i = 0; i < v6.Length; i++)
                changed |= Report(force, prefix + "ipv6/" + i, v6[i]);
            return changed;
        }

        protected override bool Refresh(bool force)
        {
            string[] found = xenstore.List(devices);
            var matched = new List<string>();
            bool changed = false;
            foreach (string n in found)
            {
                string mac = xenstore.Read(devices + "/" + n + "/mac");
                NetworkInterface nic = Interfaces.ByMac(mac);
                if (nic == null)
                    continue;
                matched.Add(n);
                changed |= Report(force, attr + "/" + n + "/", nic, mac);
            }
            return RemoveStale(attr + "/", matched) | Counted(force, found.Length) | changed;
        }

        protected virtual bool Counted(bool force, int count)
        {
            return false;
        }
    }

    public class FeatureVifInfo : NetworkInfoFeature
    {
        public FeatureVifInfo(XenStore xenstore) : base(xenstore, "device/vif", "attr/vif")
        {
        }

        protected override bool Counted(bool force, int count)
        {
            return Report(force, "data/num_vif", count.ToString());
        }
    }

    public class FeatureSriovInfo : NetworkInfoFeature
    {
        public FeatureSriovInfo(XenStore xenstore) : base(xenstore, "device/net-sriov-vf", "attr/net-sriov-vf")
        {
        }

        protected override bool Report(bool force, string prefix, NetworkInterface nic, string mac)
        {
            return Report(force, prefix + "mac", mac) | base.Report(force, prefix, nic, mac);
        }
    }

    /// <summary>
    /// Applies the toolstack's static-ip-setting of each device with netsh: enabled (1 static, 0 DHCP) with
    /// address a.b.c.d/len and gateway, and likewise enabled6, address6, gateway6. Writes error-code (0 when it
    /// worked) and error-msg, and removes enabled/enabled6.
    /// </summary>
    public abstract class FeatureStaticIp : Feature
    {
        readonly string devices;

        protected FeatureStaticIp(XenStore xenstore, string devices) : base(xenstore, "control/feature-static-ip-setting", devices)
        {
            this.devices = devices;
        }

        protected override void OnControl(string value)
        {
            foreach (string n in xenstore.List(devices))
            {
                string setting = devices + "/" + n + "/static-ip-setting/";
                foreach (string version in new[] { "", "6" })
                {
                    string enabled = xenstore.Read(setting + "enabled" + version);
                    if (enabled == null)
                        continue;
                    int code = 1;
                    string message;
                    try
                    {
                        code = Apply(Interfaces.ByMac(xenstore.Read(setting + "mac")), enabled == "1", version,
                                     xenstore.Read(setting + "address" + version), xenstore.Read(setting + "gateway" + version), out message);
                    }
                    catch (Exception e)
                    {
                        message = e.Message;
                    }
                    xenstore.Write(setting + "error-code", code.ToString());
                    xenstore.Write(setting + "error-msg", message.Trim());
                    xenstore.Remove(setting + "enabled" + version);
                }
            }
        }

        static int Apply(NetworkInterface nic, bool enable, string version, string address, string gateway, out string message)
        {
            if (nic == null)
                throw new Exception("no interface has this MAC");
            string name = "\"" + nic.Name + "\"", output, error;
            string arguments;
            if (version == "")
            {
                if (enable)
                {
                    string[] parts = (address ?? "").Split('/');
                    uint mask = parts.Length == 2 ? uint.MaxValue << (32 - int.Parse(parts[1])) : throw new Exception("address must be a.b.c.d/len");
                    var netmask = new IPAddress(BitConverter.GetBytes(mask).Reverse().ToArray());
                    arguments = "interface ipv4 set address name=" + name + " static " + parts[0] + " " + netmask + (gateway != null ? " " + gateway : "");
                }
                else
                {
                    arguments = "interface ipv4 set address name=" + name + " dhcp";
                }
            }
            else if (enable)
            {
                int code = Tools.Run("netsh", "interface ipv6 add address interface=" + name + " address=" + address, out output, out error);
                if (code != 0 || gateway == null)
                {
                    message = output + error;
                    return code;
                }
                arguments = "interface ipv6 add route ::/0 interface=" + name + " nexthop=" + gateway;
            }
            else
            {
                arguments = "interface ipv6 set interface interface=" + name + " routerdiscovery=enabled managedaddress=enabled";
            }
            int result = Tools.Run("netsh", arguments, out output, out error);
            message = output + error;
            return result;
        }
    }

    public class FeatureStaticIpVif : FeatureStaticIp
    {
        public FeatureStaticIpVif(XenStore xenstore) : base(xenstore, "device/vif")
        {
        }
    }

    public class FeatureStaticIpSriov : FeatureStaticIp
    {
        public FeatureStaticIpSriov(XenStore xenstore) : base(xenstore, "device/net-sriov-vf")
        {
        }
    }
}
