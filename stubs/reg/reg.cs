// Stand-in for Windows' reg.exe (these machines lack it): add, delete and query on HKLM/HKCU through
// Microsoft.Win32.Registry, so a run can set what the installer would. Not part of the product.
using System;
using Microsoft.Win32;

static class Reg
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: reg add|delete|query HKLM\\key [/v name] [/t REG_SZ|REG_DWORD] [/d data] [/f]");
            return 1;
        }
        int split = args[1].IndexOf('\\');
        string hive = (split < 0 ? args[1] : args[1].Substring(0, split)).ToUpperInvariant();
        string path = split < 0 ? "" : args[1].Substring(split + 1);
        RegistryKey root = hive == "HKLM" || hive == "HKEY_LOCAL_MACHINE" ? Registry.LocalMachine :
                           hive == "HKCU" || hive == "HKEY_CURRENT_USER" ? Registry.CurrentUser : null;
        if (root == null)
        {
            Console.Error.WriteLine("ERROR: Invalid key name.");
            return 1;
        }
        string name = Option(args, "/v"), type = Option(args, "/t") ?? "REG_SZ", data = Option(args, "/d") ?? "";

        switch (args[0].ToLowerInvariant())
        {
            case "add":
                using (RegistryKey key = root.CreateSubKey(path))
                {
                    if (name != null)
                    {
                        if (type == "REG_DWORD")
                            key.SetValue(name, Convert.ToInt32(data, data.StartsWith("0x") ? 16 : 10), RegistryValueKind.DWord);
                        else
                            key.SetValue(name, data, RegistryValueKind.String);
                    }
                }
                break;
            case "delete":
                if (name == null)
                {
                    root.DeleteSubKeyTree(path, false);
                    break;
                }
                using (RegistryKey key = root.OpenSubKey(path, true))
                {
                    if (key == null || key.GetValue(name) == null)
                        return Missing();
                    key.DeleteValue(name);
                }
                break;
            case "query":
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    if (key == null)
                        return Missing();
                    Console.WriteLine(args[1]);
                    foreach (string value in name == null ? key.GetValueNames() : new[] { name })
                    {
                        if (key.GetValue(value) == null)
                            return Missing();
                        string kind = key.GetValueKind(value) == RegistryValueKind.DWord ? "REG_DWORD" : "REG_SZ";
                        Console.WriteLine("    " + value + "    " + kind + "    " + key.GetValue(value));
                    }
                    foreach (string sub in name == null ? key.GetSubKeyNames() : new string[0])
                        Console.WriteLine(args[1] + "\\" + sub);
                }
                break;
            default:
                Console.Error.WriteLine("ERROR: Invalid syntax.");
                return 1;
        }
        Console.WriteLine("The operation completed successfully.");
        return 0;
    }

    static string Option(string[] args, string option)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, option, StringComparison.OrdinalIgnoreCase));
        return (i >= 0 && i + 1 < args.Length) ? args[i + 1] : null;
    }

    static int Missing()
    {
        Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
        return 1;
    }
}
