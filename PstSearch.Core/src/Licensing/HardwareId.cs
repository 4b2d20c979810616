/*
 * Builds a machine fingerprint for licence binding and a small description of the environment,
 * computed once and cached. Compute gathers the registry MachineGuid, the WMI SMBIOS UUID and the
 * system volume serial, discards placeholder UUIDs, and hashes the parts with SHA-256 under a
 * "v1|" prefix; a second hash covers the UUID alone. MachineFp, SmbiosFp, SmbiosRaw and Env call
 * Compute, which does the work on its first successful run under a lock and returns at once
 * afterwards. MachineFp skips Compute while an override is set, and SmbiosFallback only has an
 * effect if it is assigned before that first run.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PstSearch.Core.Licensing
{
    /// <summary>Odcisk komputera do przypisania licencji: skrót z MachineGuid, SMBIOS UUID i numeru seryjnego
    /// woluminu systemowego, a do tego opis środowiska (system, typ produktu, sesja zdalna).</summary>
    public static class HardwareId
    {
        /// <summary>
        /// Vendor placeholder values that identify no particular machine; values are compared after
        /// Norm, so these entries are lower case.
        /// </summary>
        static readonly string[] Junk = new string[]
        {
            "ffffffff-ffff-ffff-ffff-ffffffffffff", "00000000-0000-0000-0000-000000000000",
            "to be filled by o.e.m.", "default string", "none", "n/a", "not specified", "system serial number"
        };

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumeInformation(string root, StringBuilder volName, int volNameLen, out uint serial, out uint maxComp, out uint flags, StringBuilder fsName, int fsNameLen);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);

        static string Norm(string s) { return (s ?? "").Trim().ToLowerInvariant(); }
        /// <summary>
        /// Besides the fixed list, any value made only of zeros or only of f's once dashes are
        /// removed is junk, e.g. "0000-0000" strips to "00000000", trims to empty and is rejected.
        /// </summary>
        static bool IsJunk(string v)
        {
            if (string.IsNullOrEmpty(v)) return true;
            foreach (string j in Junk) if (v == j) return true;
            string stripped = v.Replace("-", "");
            if (stripped.Length > 0 && (stripped.Trim('0').Length == 0 || stripped.Trim('f').Length == 0)) return true;
            return false;
        }
        static string Sha256Hex(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads the 64-bit registry view so a 32-bit process sees the same key as a 64-bit one; a
        /// failure or a missing value yields an empty string, which still enters the hash as an
        /// empty field.
        /// </summary>
        static string ReadMachineGuid()
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return Norm(k == null ? null : k.GetValue("MachineGuid") as string);
            }
            catch { return ""; }
        }
        /// <summary>
        /// Runs the WMI query at most twice with a 300 ms pause in between; a query that succeeds
        /// but returns no rows gives an empty string without setting wmiFailed, so only exceptions
        /// on both attempts let SmbiosFallback apply.
        /// </summary>
        static string ReadSmbios(out bool wmiFailed)
        {
            wmiFailed = false;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                    {
                        s.Options.Timeout = TimeSpan.FromSeconds(5);
                        foreach (ManagementBaseObject o in s.Get())
                            return Norm(Convert.ToString(o["UUID"]));
                    }
                    return "";
                }
                catch { if (attempt == 0) System.Threading.Thread.Sleep(300); }
            }
            wmiFailed = true;
            return "";
        }
        /// <summary>
        /// Builds a root such as C:\ whatever trailing backslash SystemDrive has, and formats the
        /// 32-bit serial as eight lowercase hex digits, e.g. 0x1A2B3C4D becomes "1a2b3c4d".
        /// </summary>
        static string ReadVolumeSerial()
        {
            try
            {
                string root = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
                if (string.IsNullOrEmpty(root)) root = "C:";
                uint s, mc, fl;
                if (GetVolumeInformation(root.TrimEnd('\\') + "\\", null, 0, out s, out mc, out fl, null, 0))
                    return s.ToString("x8");
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Checks the ProductOptions text value first, then a numeric value under Terminal Server
        /// that is accepted only in the range 1 to 3; anything else, including errors, gives 1.
        /// </summary>
        static int ReadProductType() // 1=client, 2=server DC, 3=server
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
                {
                    string pt = (k == null ? null : k.GetValue("ProductType")) as string;
                    if (pt != null)
                    {
                        pt = pt.Trim().ToUpperInvariant();
                        if (pt == "WINNT") return 1;
                        if (pt == "LANMANNT") return 2;
                        if (pt == "SERVERNT") return 3;
                    }
                }
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server"))
                {
                    object pt = k == null ? null : k.GetValue("ProductType");
                    if (pt != null) { int r = Convert.ToInt32(pt); if (r >= 1 && r <= 3) return r; }
                }
            }
            catch { }
            return 1;
        }
        /// <summary>
        /// Reports builds from 22000 up as Windows 11 even when ProductName still starts with
        /// "Windows 10", e.g. "Windows 10 Pro" at build 22000 becomes "Windows 11 Pro", then
        /// appends DisplayVersion when present.
        /// </summary>
        static string ReadOsName()
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (k == null) return "Windows";
                    string name = Convert.ToString(k.GetValue("ProductName"));
                    int build = 0; int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out build);
                    if (build >= 22000 && name.StartsWith("Windows 10")) name = "Windows 11" + name.Substring("Windows 10".Length);
                    string disp = Convert.ToString(k.GetValue("DisplayVersion"));
                    return (name + (string.IsNullOrEmpty(disp) ? "" : " " + disp)).Trim();
                }
            }
            catch { return "Windows"; }
        }

        /// <summary>
        /// Sync guards the one-time Compute; _done is set last, so a run that throws midway leaves
        /// it false and the next property read computes again.
        /// </summary>
        static readonly object Sync = new object();
        static bool _done;
        static string _machineFp, _smbiosFp, _smbiosRaw;
        static Dictionary<string, object> _env;
        /// <summary>
        /// Read inside Compute only, so it must be set before any property triggers Compute; the
        /// value is normalised and junk-filtered like a WMI result.
        /// </summary>
        public static string SmbiosFallback; // nadpisuje tylko gdy WMI zawiodło
        /// <summary>
        /// When non-null, MachineFp returns this trimmed lowercase value without reading hardware;
        /// OverrideMachineFp with null or whitespace clears it.
        /// </summary>
        static string _fpOverride;

        static void Compute()
        {
            lock (Sync)
            {
                if (_done) return;
                string guid = ReadMachineGuid();
                bool wmiFailed;
                string smb = ReadSmbios(out wmiFailed);
                if (wmiFailed && !string.IsNullOrEmpty(SmbiosFallback)) smb = Norm(SmbiosFallback);
                if (IsJunk(smb)) smb = "";
                string vol = ReadVolumeSerial();
                _smbiosRaw = smb;
                // The pipe separators and prefix keep the fields apart, so an empty SMBIOS value
                // still gives a distinct input of the form "v1|guid||serial".
                _machineFp = Sha256Hex("v1|" + guid + "|" + smb + "|" + vol);
                // Null rather than a hash of an empty string when no usable UUID exists, so
                // callers can tell that the SMBIOS component is absent.
                _smbiosFp = smb.Length == 0 ? null : Sha256Hex("v1|" + smb);
                // A non-zero value of system metric 0x1000 is taken as a remote session; a failing
                // native call leaves it false.
                bool remote = false; try { remote = GetSystemMetrics(0x1000) != 0; } catch { }
                string sess = Environment.GetEnvironmentVariable("SESSIONNAME") ?? "";
                _env = new Dictionary<string, object>
                {
                    { "os", ReadOsName() },
                    { "os_product_type", ReadProductType() },
                    { "is_remote_session", remote },
                    { "session_name", sess }
                };
                _done = true;
            }
        }
        public static string MachineFp { get { if (_fpOverride != null) return _fpOverride; Compute(); return _machineFp; } }
        internal static void OverrideMachineFp(string fp) { _fpOverride = string.IsNullOrWhiteSpace(fp) ? null : fp.Trim().ToLowerInvariant(); }
        public static string SmbiosFp { get { Compute(); return _smbiosFp; } }
        public static string SmbiosRaw { get { Compute(); return _smbiosRaw; } }
        public static Dictionary<string, object> Env { get { Compute(); return _env; } }
        public static string Hostname { get { try { return Environment.MachineName; } catch { return ""; } } }
    }
}
