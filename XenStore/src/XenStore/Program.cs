/*
 * Runs store commands against the first XenIface device found, taking verbs from the command line
 * from left to right. Each verb branch moves the shared index forward through GetString to take
 * its operands, and StripPrefix removes a leading "~/" from key names. Read, write, remove and
 * list act at once, while watch verbs only queue entries. The queued watches are started on the
 * device after every argument has been handled. Main returns 1 when no device is found and 0
 * otherwise.
 */
using System;
using XenIfaceLib;

namespace XenStore
{
    static class Program
    {
        static int Main(string[] args)
        {
            using (var list = new XenIfaceDeviceList())
            {
                list.OpenDevice = true;

                list.Enumerate();

                // The `as` cast gives null both when the list is empty and when First is not a
                // XenIfaceDevice, so both cases take the not-found exit.
                var device = list.First as XenIfaceDevice;
                if (device == null)
                {
                    Console.WriteLine("XenIface not found");
                    return 1;
                }

                // Watches are only collected here. They are started after the argument loop, so
                // writes given anywhere on the command line run before watching begins.
                using (var watches = new XenIfaceWatchList(-1))
                {
                    // Unknown words fall through and are skipped. Verbs use `++i` to consume
                    // operands: for "write a b read a", i=0 takes args[1] and args[2] and leaves i
                    // at 2, so the loop step moves to 3 ("read") and that branch reads args[4].
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (String.Compare(args[i], "read", true) == 0)
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            StoreRead(device, name);
                        }
                        else if (String.Compare(args[i], "write", true) == 0)
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            // If the value is missing, GetString returns "", so a trailing "write
                            // key" writes an empty string.
                            string data = GetString(args, ++i);
                            StoreWrite(device, name, data);
                        }
                        else if (String.Compare(args[i], "remove", true) == 0 ||
                                 String.Compare(args[i], "rm", true) == 0)
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            StoreRemove(device, name);
                        }
                        else if (String.Compare(args[i], "list", true) == 0 ||
                                 String.Compare(args[i], "ls", true) == 0)
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            StoreList(device, name, false);
                        }
                        else if (String.Compare(args[i], "dir", true) == 0 ||
                                 String.Compare(args[i], "directory", true) == 0)
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            StoreList(device, name, true);
                        }
                        else if (String.Compare(args[i], "watch", true) == 0)
                        {
                            string name = StripPrefix(GetString(args, ++i));

                            watches.Add(new XenIfaceWatch(name, OnWatchEvent));
                        }
                    }

                    // With no watch verbs, the watch list is disposed without being started.
                    if (watches.Count > 0)
                    {
                        watches.Timeout = 60 * 1000;
                        watches.StopOnTimeout = true;
                        // The device must be set before WatchThread, because OnWatchEvent reads
                        // through args.Device.
                        watches.Device = device;
                        watches.WatchThread();
                    }
                }
            }

            return 0;
        }

        static void StoreRead(XenIfaceDevice device, string name)
        {
            string value = device.Read(name);
            Console.WriteLine(value);
        }

        static void StoreWrite(XenIfaceDevice device, string name, string data)
        {
            device.Write(name, data);
        }

        static void StoreRemove(XenIfaceDevice device, string name)
        {
            device.Remove(name);
        }

        /// <summary>
        /// Without recurse, this prints one "name/child" line per child. With recurse, it prints
        /// "name/child = value" and then descends depth-first. For example, "a" with child "b"
        /// prints "a/b = …" before any children of "a/b".
        /// </summary>
        static void StoreList(XenIfaceDevice device, string name, bool recurse)
        {
            string[] subkeys = device.List(name);
            foreach (string subKey in subkeys)
            {
                if (recurse)
                {
                    string value = device.Read(name + "/" + subKey);
                    Console.WriteLine(name + "/" + subKey + " = " + value);
                    StoreList(device, name + "/" + subKey, true);
                }
                else
                {
                    Console.WriteLine(name + "/" + subKey);
                }
            }
        }

        static string GetString(string[] args, int index)
        {
            // An out-of-range index returns "" instead of throwing, so a verb at the end of the
            // arguments gets an empty operand.
            return (index < args.Length) ? args[index] : "";
        }

        static string StripPrefix(string name)
        {
            // "~/vm/x" becomes "vm/x". Other names, including "", are returned unchanged.
            if (name.StartsWith("~/"))
                return name.Substring(2);
            return name;
        }

        static void OnWatchEvent(object sender, XenIfaceWatchEventArgs args)
        {
            // The value is read again when the event arrives, not taken from the event, and it is
            // printed as "name:value".
            string value = args.Device.Read(args.Name);
            Console.WriteLine(args.Name + ":" + value);
        }
    }
}
