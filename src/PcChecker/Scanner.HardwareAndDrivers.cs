/*
 * Collects hardware identifiers and kernel-driver evidence for the scanner, plus helpers for the
 * memory search. HardwareIdentity compares board, system and BIOS values from WMI, the boot-time
 * registry BIOS key and the raw SMBIOS table parsed by ReadSmbios. It stores hashed serials, disk
 * serials and MAC hashes in _hardware, and adds findings when sources disagree or IDs look
 * generic. DeepSystem runs the kernel stages in a fixed order: boot configuration, driver policy,
 * loaded drivers, driver service keys, the Amcache driver inventory and Sysmon driver-load events.
 * The driver stages share _vulnDrivers, which LoadKernelRules must fill first for VulnSeverity to
 * match anything. Findings go through Add, remarks into _notes, and _items counts each examined
 * item.
 */
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PcChecker
{
    public partial class Scanner
    {
        /// <summary>
        /// Runs a WMI query and returns each row as a case-insensitive property map.
        /// </summary>
        private static List<Dictionary<string, string>> Wmi(string query)
        {
            // One dictionary per returned management object, in the order the searcher yields
            // them; an empty list means the query matched nothing.
            var rows = new List<Dictionary<string, string>>();
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject mo in searcher.Get())
            {
                // Each object is disposed as soon as its properties are copied, so no COM wrappers
                // outlive the loop.
                using (mo)
                {
                    // Keys ignore case, so callers can look up "SerialNumber" however the provider
                    // spells it.
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyData p in mo.Properties)
                        row[p.Name] = p.Value?.ToString()?.Trim() ?? "";
                    rows.Add(row);
                }
            }
            return rows;
        }

        // SMBIOS/DMI read straight from the firmware table (not via WMI), as a second source
        // for the values WMI reports.
        private sealed record Smbios(string BiosVendor, string BiosVersion, string SysManufacturer, string SysProduct,
            string SysSerial, string SysUuid, string BoardManufacturer, string BoardProduct, string BoardSerial);

        /// <summary>
        /// Returns null only when the firmware table can't be fetched; a table that parses badly
        /// still yields a record, with "" for every field not reached.
        /// </summary>
        private static Smbios? ReadSmbios()
        {
            const uint SmbiosSignature = 0x52534D42;   // 'RSMB'
            // The first call passes no buffer and returns the size it needs; zero means no table,
            // and anything over 1 MiB is refused.
            uint size = GetSystemFirmwareTable(SmbiosSignature, 0, null, 0);
            if (size == 0 || size > 1024 * 1024) return null;
            byte[] table = new byte[size];
            // The second call must fill exactly the size reported by the first, or the data is
            // treated as unusable.
            if (GetSystemFirmwareTable(SmbiosSignature, 0, table, size) != size) return null;

            string boardM = "", boardP = "", boardS = "", sysM = "", sysP = "", sysS = "", sysU = "", biosV = "", biosVer = "";
            int offset = 8;                                   // skip the raw firmware table header
            // The 32-bit value at byte 4 of the header is the length of the structure data that
            // follows it, so the data ends 8 bytes past that value.
            int end = 8 + BitConverter.ToInt32(table, 4);
            // The end is clamped to the buffer, so a length field larger than the returned bytes
            // cannot push reads out of range.
            int limit = Math.Min(end, table.Length);
            // Each structure starts with a 4-byte header: type, formatted-area length and a 2-byte
            // handle.
            while (offset + 4 <= limit)
            {
                int type = table[offset], len = table[offset + 1];
                // A length below the 4-byte header, or an area running past the buffer, means the
                // data is malformed, so parsing stops and the values found so far are returned.
                if (len < 4 || offset + len > table.Length) break;

                var strings = new List<string>();
                // Resolves a string field: the byte at that offset is a 1-based index into this
                // structure's string set, and 0 means "no string". For example, a byte of 2
                // returns strings[1]. The list is filled below, before the switch calls this.
                string S(int off)
                {
                    // Offsets beyond the formatted length return "", which covers short, older
                    // structures without the field.
                    if (off >= len || table[offset + off] <= 0 || table[offset + off] > strings.Count) return "";
                    return strings[table[offset + off] - 1];
                }

                // string-set is terminated by a double zero byte
                int start = offset + len;
                int p = start;
                // Strings follow the formatted area, each ending in a zero byte; the set ends
                // where two zero bytes meet.
                while (p + 1 < table.Length && (table[p] != 0 || table[p + 1] != 0))
                {
                    int zero = Array.IndexOf(table, (byte)0, p);
                    if (zero < 0) break;
                    strings.Add(Encoding.ASCII.GetString(table, p, zero - p).Trim());
                    p = zero + 1;
                    // A zero right after a string's terminator is the second half of the double
                    // zero, so the set is complete.
                    if (table[p] == 0) break;
                }

                // If a type occurs more than once (for example, several type 2 boards), the later
                // structure overwrites the earlier values.
                switch (type)
                {
                    case 0:   // BIOS (type 0): vendor string=4, version=5
                        biosV = S(4); biosVer = S(5);
                        break;
                    case 1:   // System (type 1): manufacturer=4, product=5, serial=7, uuid=at byte 8 (16 bytes)
                        sysM = S(4); sysP = S(5); sysS = S(7);
                        // The UUID is read from bytes 8 to 23, so the structure must be at least
                        // 24 bytes long. The Guid byte-array constructor reads its first three
                        // fields as little-endian. The text is uppercased; comparisons still go
                        // through NormId.
                        if (len >= 24) sysU = new Guid(table.AsSpan(offset + 8, 16).ToArray()).ToString().ToUpperInvariant();
                        break;
                    case 2:   // BaseBoard (type 2): manufacturer=4, product=5, serial=7
                        boardM = S(4); boardP = S(5); boardS = S(7);
                        break;
                    // Type 127 is the end-of-table marker, so parsing returns here without looking
                    // at any trailing bytes.
                    case 127: return new Smbios(biosV, biosVer, sysM, sysP, sysS, sysU, boardM, boardP, boardS);
                }

                // next structure: after the string-set's double-zero terminator
                int term = start;
                while (term + 1 < table.Length && (table[term] != 0 || table[term + 1] != 0)) term++;
                // The next structure starts after the two terminating zeros. A structure with no
                // strings has those zeros right after its formatted area, and this scan handles
                // that too.
                offset = term + 2;
            }
            // Reached when the data runs out without an end-of-table marker; the fields still hold
            // whatever was read.
            return new Smbios(biosV, biosVer, sysM, sysP, sysS, sysU, boardM, boardP, boardS);
        }

        // Disk serial from the storage driver's device descriptor (IOCTL_STORAGE_QUERY_PROPERTY).
        private static string? DiskSerialIoctl(int index)
        {
            // Opens the drive with access 0 (query only), shares read and write (3) and uses
            // OPEN_EXISTING (3), then sends a storage property query.
            const uint IoctlStorageQueryProperty = 0x2D1400;
            using var h = CreateFileW(@"\\.\PhysicalDrive" + index, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (h.IsInvalid) return null;
            // Twelve zero bytes form a STORAGE_PROPERTY_QUERY with property 0 (device descriptor)
            // and query type 0 (standard).
            var query = new byte[12];
            var output = new byte[4096];
            // The reply must reach past byte 27, because the serial-number offset is the 32-bit
            // field at byte 24 of the device descriptor.
            if (!DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, output, output.Length,
                out int returned, IntPtr.Zero) || returned < 28) return null;
            int serialOffset = BitConverter.ToInt32(output, 24);
            // An offset of 0 means the device reports no serial. That returns "", which is kept
            // apart from null, the value for a failed query.
            if (serialOffset <= 0 || serialOffset >= returned) return "";
            int end = Array.IndexOf(output, (byte)0, serialOffset);
            // The serial runs from its offset to the next zero byte, or to the end of the returned
            // data when no zero follows.
            return Encoding.ASCII.GetString(output, serialOffset, (end < 0 ? returned : end) - serialOffset).Trim();
        }

        /// <summary>
        /// True when two serials name the same disk, after both go through NormId. It accepts an
        /// exact match, a match once each pair of characters is swapped, or a match once a
        /// hex-looking first value is decoded as ASCII.
        /// </summary>
        private static bool SameDiskSerial(string odbc, string raw)
        {
            // Swaps each adjacent character pair: "ABCD" becomes "BADC", and an odd last character
            // stays where it is.
            static string Swap(string s)
            {
                var chars = s.ToCharArray();
                for (int i = 0; i + 1 < chars.Length; i += 2) (chars[i], chars[i + 1]) = (chars[i + 1], chars[i]);
                return new string(chars);
            }
            string a = NormId(odbc), b = NormId(raw);
            if (a == b) return true;
            if (Swap(a) == b) return true;     // controller/driver byte swap
            // some drivers print the serial "odbc style": hex text of the ASCII bytes
            try
            {
                // Only even-length, all-hex text is decoded. For example, "3132" becomes "12" and
                // is then compared with the second value, both as is and swapped.
                if (a.Length % 2 == 0 && a.All(Uri.IsHexDigit))
                {
                    string decoded = NormId(Encoding.ASCII.GetString(Convert.FromHexString(a)));
                    if (decoded == b || Swap(decoded) == b) return true;
                }
            }
            catch { }
            return false;
        }

        // Permanent (burned-in) MAC from the NIC driver: a spoofer usually changes the current
        // address only, not this factory value.
        private static string? PermanentMac(string adapterId)
        {
            // Queries the adapter's driver with an NDIS statistics request, passing the 4-byte
            // permanent-address OID as the input buffer.
            const uint OidPermanentAddress = 0x01010101;
            const uint IoctlNdisQueryGlobalStats = 0x00170002;
            // The adapter is opened by its interface Id under the \\.\ device namespace, with the
            // same query-only access and share flags as the disk query.
            using var handle = CreateFileW(@"\\.\" + adapterId, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid) return null;
            var code = BitConverter.GetBytes(OidPermanentAddress);
            var output = new byte[16];
            // The first 6 returned bytes become 12 uppercase hex characters, the same form as
            // PhysicalAddress.ToString(), so the result compares directly with the current MAC. A
            // failed call or a short reply gives null.
            return DeviceIoControl(handle, IoctlNdisQueryGlobalStats, code, 4, output, output.Length,
                out int returned, IntPtr.Zero) && returned >= 6 ? Convert.ToHexString(output, 0, 6) : null;
        }

        /// <summary>
        /// Searches the network adapter device class key for the instance whose NetCfgInstanceId
        /// matches the adapter Id. It returns that instance's NetworkAddress value, or null when
        /// there is no match or the value is missing or not a string.
        /// </summary>
        private static string? MacOverride(string adapterId)
        {
            using var root = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}");
            if (root == null) return null;
            foreach (string sub in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(sub);
                if (key?.GetValue("NetCfgInstanceId") is string id
                    && id.Equals(adapterId, StringComparison.OrdinalIgnoreCase))
                    return key.GetValue("NetworkAddress") as string;
            }
            return null;
        }

        /// <summary>
        /// Every source is optional. A WMI query that throws leaves its list null, a failed SMBIOS
        /// read leaves raw null, and a missing registry key makes RegValue return "". A missing
        /// source therefore suppresses comparisons instead of causing findings.
        /// </summary>
        private void HardwareIdentity()
        {
            var current = new Dictionary<string, string>();
            var disks = new List<string>();
            var macs = new List<string>();
            var generic = new List<string>();
            List<Dictionary<string, string>>? board = null, bios = null, csp = null;
            Try(() => board = Wmi("SELECT Manufacturer,Product,SerialNumber FROM Win32_BaseBoard"));
            Try(() => bios = Wmi("SELECT SerialNumber,Manufacturer,Version,SMBIOSBIOSVersion FROM Win32_BIOS"));
            Try(() => csp = Wmi("SELECT IdentifyingNumber,Vendor,Name,UUID FROM Win32_ComputerSystemProduct"));
            // independent firmware sources (SMBIOS table, registry) — comparing these
            // against the WMI values catches a tampered WmiPrvSE.dll filtering provider
            Smbios? raw = null;
            Try(() => raw = ReadSmbios());
            var reg = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            string RegValue(string name) => reg?.GetValue(name)?.ToString()?.Trim() ?? "";
            // The first WMI row's value, or "" when the query failed or returned nothing.
            static string WmiValue(List<Dictionary<string, string>>? rows, string property) =>
                rows is { Count: > 0 } && rows[0].TryGetValue(property, out var v) ? v ?? "" : "";
            // Builds a "HWID mismatch" finding that quotes both values and names where each came
            // from.
            void Filter(string label, string shown, string shownSource, string other, string otherSource, string severity) =>
                Add(severity, "HWID mismatch", label + " differs between sources",
                    $"{shownSource}: \"{shown}\", {otherSource}: \"{other}\". The hardware data is filtered or spoofed.");
            try
            {
                // Counts the board, BIOS and system-product checks as items, whether or not their
                // queries succeeded.
                _items += 3;
                // The note depends only on the board and BIOS queries; a failed system-product
                // query alone adds no note.
                if (board == null && bios == null)
                    _notes.Add("WMI hardware data cannot be queried (WMI service broken or disabled).");
                // Each value is compared with WMI twice, once against the registry and once
                // against raw SMBIOS; registry and SMBIOS are never compared with each other.
                // Either side being empty skips that comparison.
                foreach (var (label, regV, wmiV, rawV) in new[]
                {
                    ("Motherboard manufacturer", RegValue("BaseBoardManufacturer"), WmiValue(board, "Manufacturer"), raw?.BoardManufacturer),
                    ("Motherboard model", RegValue("BaseBoardProduct"), WmiValue(board, "Product"), raw?.BoardProduct),
                    ("System manufacturer", RegValue("SystemManufacturer"), WmiValue(csp, "Vendor"), raw?.SysManufacturer),
                    ("System model", RegValue("SystemProductName"), WmiValue(csp, "Name"), raw?.SysProduct),
                    ("BIOS vendor", RegValue("BIOSVendor"), WmiValue(bios, "Manufacturer"), raw?.BiosVendor),
                    ("BIOS version", RegValue("BIOSVersion"), WmiValue(bios, "SMBIOSBIOSVersion"), raw?.BiosVersion),
                })
                {
                    // For example, a registry manufacturer of "ASUSTeK" and a WMI value of
                    // "Generic" normalize differently and produce a high finding.
                    if (regV != "" && wmiV != "" && NormId(regV) != NormId(wmiV))
                        Filter(label, regV, "registry (at boot)", wmiV, "WMI (most)", "high");
                    if (!string.IsNullOrEmpty(rawV) && wmiV != "" && NormId(rawV) != NormId(wmiV))
                        Filter(label, rawV, "nyers SMBIOS", wmiV, "WMI", "high");
                }
                // Serials have no registry source, so only raw SMBIOS is compared with WMI. The
                // BIOS serial has no raw counterpart and is never compared.
                foreach (var (label, wmiSerial, rawSerial) in new[]
                {
                    ("Motherboard serial", WmiValue(board, "SerialNumber"), raw?.BoardSerial),
                    ("System serial", WmiValue(csp, "IdentifyingNumber"), raw?.SysSerial),
                    ("BIOS serial", WmiValue(bios, "SerialNumber"), null),
                    ("Rendszer UUID", WmiValue(csp, "UUID"), raw?.SysUuid),
                })
                {
                    // The WMI value is preferred, and the raw SMBIOS value fills in only when WMI
                    // has nothing.
                    string shown = string.IsNullOrEmpty(wmiSerial) ? (rawSerial ?? "") : wmiSerial;
                    // Only a hash of the identifier is kept, keyed by its label.
                    current[label] = IdHash(shown);
                    if (IsGenericId(shown)) generic.Add(label + ": \"" + (shown == "" ? "empty" : shown) + "\"");
                    // raw SMBIOS differing from what WMI prints means a tampered filtering provider (WmiPrvSE.dll)
                    if (!string.IsNullOrEmpty(rawSerial) && !string.IsNullOrEmpty(wmiSerial) && NormId(rawSerial) != NormId(wmiSerial))
                        Filter(label, rawSerial, "nyers SMBIOS", wmiSerial, "WMI", "high");
                }
                // Disk serials come from Win32_PhysicalMedia. A failure here only loses the disk
                // list, not the rest of the identity.
                Try(() =>
                {
                    using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                    using var media = searcher.Get();
                    foreach (ManagementObject mo in media)
                    {
                        using (mo)
                        {
                            var tag = mo["Tag"]?.ToString()?.Trim() ?? "";
                            // Entries with no tag or a CD-ROM tag are skipped and not counted.
                            if (tag == "" || tag.Contains("CDROM", StringComparison.OrdinalIgnoreCase)) continue;   // skip the dummy entry on some systems (CD-ROM)
                            _items++;
                            string sn = mo["SerialNumber"]?.ToString()?.Trim() ?? "";
                            string label = "Lemez: " + tag;
                            // Stores the normalized serial (or "empty") followed by the disk tag;
                            // duplicates are removed when _hardware is built.
                            disks.Add((sn == "" ? "empty" : NormId(sn)) + " | " + label);
                            if (IsGenericId(sn)) generic.Add(label + ": \"" + (sn == "" ? "empty" : sn) + "\"");
                        }
                    }
                });
                // Only physical Ethernet, Gigabit and Wi-Fi adapters are considered, and
                // descriptions mentioning virtual, Hyper-V, VPN or TAP adapters are excluded.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet && nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
                        && nic.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet) continue;
                    if (nic.Description.Contains("virtual", StringComparison.OrdinalIgnoreCase) ||
                        nic.Description.Contains("hyper-v", StringComparison.OrdinalIgnoreCase) ||
                        nic.Description.Contains("vpn", StringComparison.OrdinalIgnoreCase) ||
                        nic.Description.Contains("tap-", StringComparison.OrdinalIgnoreCase)) continue;
                    // The adapter is counted before the length check, so an adapter without a
                    // 6-byte address still counts as examined.
                    _items++;
                    string mac = nic.GetPhysicalAddress().ToString();   // hex, no separators
                    // Twelve hex characters means a 6-byte address; any other length is skipped.
                    if (mac.Length != 12) continue;
                    string? perm = null, over = null;
                    Try(() => perm = PermanentMac(nic.Id));               // gyári MAC (driver)
                    Try(() => over = MacOverride(nic.Id));                // registry (Device Manager "MAC-cím")
                    // A manually overridden address is flagged as spoofer-style evasion;
                    // wireless ones only as a low supporting note.
                    macs.Add(IdHash(perm ?? mac));                        // burned-in (factory) MAC when available
                    bool wireless = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                    // A registry override wins: it is reported first, and then the
                    // permanent-versus-current check is skipped. A changed address on a wireless
                    // adapter with no override raises nothing.
                    if (!string.IsNullOrWhiteSpace(over))
                        Add(wireless ? "low" : "medium", "HWID mismatch", "Manually overridden MAC address",
                            $"{nic.Description}: the adapter address is overridden in the settings (NetworkAddress). MAC spoofer or manual change.");
                    else if (perm != null && !perm.Equals(mac, StringComparison.OrdinalIgnoreCase) && !wireless)
                        Add("medium", "HWID mismatch", "MAC address differs from the factory address",
                            $"{nic.Description}: the adapter's current address differs from its permanent (factory) address.");
                    // An address starting with six zeros has an all-zero vendor prefix and is
                    // listed with the generic IDs.
                    if (IsGenericId(mac) || mac.StartsWith("000000", StringComparison.Ordinal))
                        generic.Add($"MAC ({nic.Description}): {mac}");
                }
                if (generic.Count > 0)
                {
                    // generic values are a lead to investigate, not evidence on their own;
                    // disks or many such values raise the severity
                    bool diskInvolved = generic.Any(x => x.StartsWith("Lemez"));
                    // For example, three blank board serials give a low finding, four generic
                    // values of any kind give medium, and a single blank disk serial also gives
                    // medium.
                    Add(diskInvolved || generic.Count >= 4 ? "medium" : "low", "HWID mismatch", "Generic or blank hardware IDs",
                        string.Join("; ", generic) + ". Many motherboard vendors ship like this (not evidence by itself); rare for disks.");
                }
                // Written only when the whole block completes; the registry key is released
                // whichever way the block ends.
                _hardware = new HardwareIds(current, disks.Distinct().ToList(), macs.Distinct().ToList());
            }
            finally { reg?.Dispose(); }
        }

        private void LoadKernelRules(Blocklist list)
        {
            // Built-in entries go in first, so a blocklist entry with the same name replaces the
            // built-in severity.
            foreach (var (name, severity) in DefaultVulnerableDrivers)
                _vulnDrivers[name] = severity;          // key pairs: [name, severity]
            foreach (var kv in list.VulnerableDrivers ?? new List<KeywordEntry>())
            {
                // Names are trimmed and blank names ignored; Sev turns the entry's severity text
                // into the stored level.
                if (!string.IsNullOrWhiteSpace(kv.Name))
                    _vulnDrivers[kv.Name.Trim()] = Sev(kv.Severity);
            }
        }

        // Known-vulnerable signed drivers abused for BYOVD (kernel cheats, AV/EDR killers).
        // Vulnerability presence is never proof of use — legitimate hardware tools (RGB control,
        // hardware monitors, overclocking utilities) ship these exact drivers. So the list's
        // severity applies, raised to high when the file sits in a user-writable or temp location.
        private string? VulnSeverity(string path)
        {
            // The lookup uses only the file name, so the same driver file matches wherever it
            // sits. A name not in the table returns null, meaning "not a known vulnerable driver".
            if (!_vulnDrivers.TryGetValue(Path.GetFileName(path), out string severity)) return null;
            var lower = path.ToLowerInvariant();
            // For example, a listed driver with "low" severity under \ProgramData\ or
            // \Windows\Temp\ is reported as high.
            if (InUserWritable(path) || lower.Contains(@"\programdata\") || lower.Contains(@"\windows\temp\")) return "high";
            return severity;
        }

        private void BootConfiguration()
        {
            // Information class 35 returns two bytes; the first is non-zero when a kernel debugger
            // is enabled. A return status of 0 means the query succeeded.
            const int SystemKernelDebuggerInformation = 35;
            // kernel debugger attached/allowed — prerequisite for kernel cheats & Spoofers
            byte[] dbg = new byte[2];
            if (NtQuerySystemInformationBytes(SystemKernelDebuggerInformation, dbg, 2, out _) == 0 && dbg[0] != 0)
                Add("high", "Kernel anomaly", "Kernel debugger enabled", "The Windows kernel debugger is on: kernel memory is writable from outside (prerequisite for kernel cheats / spoofers).");

            var (bcd, bcdCode) = RunCapture("bcdedit.exe", "/enum {current}", 15);
            // Matches a whole "key value" line whose value means yes in any of several languages,
            // because the output of bcdedit is localized.
            bool On(string key) => Regex.IsMatch(bcd, @"^\s*" + key + @"\s+(Yes|Igen|Ja|On|True)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            // A non-zero exit code or empty output ends the stage with a note, so none of the
            // options below is checked.
            if (bcdCode != 0 || bcd.Length == 0) { _notes.Add("Boot configuration (bcdedit) cannot be queried."); return; }
            _items++;
            // testsigning / nointegritychecks / debug = unsigned drivers loadable (common cheat enabler). Individually high
            if (On("testsigning")) Add("high", "Kernel anomaly", "Test signing enabled (bcdedit)", "testsigning = Yes: unsigned kernel drivers can be loaded.");
            if (On("nointegritychecks")) Add("high", "Kernel anomaly", "Integrity checks disabled (bcdedit)", "nointegritychecks = Yes.");
            if (On("debug")) Add("high", "Kernel anomaly", "Kernel debug mode enabled (bcdedit)", "debug = Yes.");
            // hypervisorlaunchtype Off blocks HVCI-class protection — supporting context, not an accusation
            if (Regex.IsMatch(bcd, @"^\s*hypervisorlaunchtype\s+Off\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                _notes.Add("Hypervisor launch is disabled (hypervisorlaunchtype Off): memory integrity (HVCI) cannot work.");
        }

        private void DriverPolicy()
        {
            // Vulnerable-driver blocklist turned off + memory integrity off = a machine open to BYOVD attacks.
            Try(() =>
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Config");
                // Only an explicit 0 is reported; a missing value or a non-integer value raises
                // nothing.
                if (k?.GetValue("VulnerableDriverBlocklistEnable") is int en && en == 0)
                    Add("medium", "Kernel anomaly", "The vulnerable driver block list is disabled", "VulnerableDriverBlocklistEnable = 0: known vulnerable drivers (BYOVD) can be loaded.");
            });
            Try(() =>
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity");
                // A note is always added. A missing key, a missing value or any value other than 1
                // is reported as off.
                _notes.Add((k?.GetValue("Enabled") is int hv && hv == 1) ? "Memory integrity (HVCI) is on: most vulnerable drivers cannot load." : "Memory integrity (HVCI) is off.");
            });
        }

        /// <summary>
        /// Turns kernel-style image paths into normal file paths. For example,
        /// "\SystemRoot\System32\drivers\x.sys" becomes WindowsDir\System32\drivers\x.sys, and a
        /// bare "x.sys" is placed in System32\drivers.
        /// </summary>
        private static string DriverDosPath(string p)
        {
            // NT/kernel-style driver paths to DOS paths
            if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) return Path.Combine(WindowsDir, p[12..]);
            if (p.StartsWith(@"\??\")) return p[4..];
            // A path starting with \Windows\ gets the drive of the Windows folder in front, such
            // as "C:".
            if (p.StartsWith(@"\Windows\", StringComparison.OrdinalIgnoreCase)) return (Path.GetPathRoot(WindowsDir) ?? "").TrimEnd('\\') + p;
            if (!p.Contains('\\')) return Path.Combine(WindowsDir, "System32", "drivers", p);
            // Any other relative path ("System32\drivers\x.sys") is relative to the Windows folder.
            return Path.IsPathRooted(p) ? p : Path.Combine(WindowsDir, p);
        }

        private bool DriverSigned(string path) => IsValidlySigned(path);

        private void LoadedKernelDrivers()
        {
            // The buffer holds 2048 driver addresses; if more are loaded, count is capped and the
            // rest go unexamined.
            var addrs = new IntPtr[2048];
            if (!EnumDeviceDrivers(addrs, addrs.Length * IntPtr.Size, out int needed)) { _notes.Add("Loaded kernel drivers cannot be listed."); return; }
            int count = Math.Min(addrs.Length, needed / IntPtr.Size);
            int unsigned = 0, seen = 0;
            for (int i = 0; i < count; i++)
            {
                var sb = new StringBuilder(1024);
                // A zero return means no file name was found for that address; the driver is
                // skipped and not counted.
                if (GetDeviceDriverFileNameW(addrs[i], sb, sb.Capacity) == 0) continue;
                string path = DriverDosPath(sb.ToString());
                _items++; seen++;
                bool exists = false;
                // exists starts false, so if the check itself throws, the driver is reported as
                // missing from disk.
                Try(() => exists = File.Exists(path));
                if (!exists)
                {
                    Add("high", "Kernel anomaly", "Loaded driver whose file is no longer on disk", path + ": the driver is running but its file was deleted (BYOVD loaders delete the trace after loading).");
                    continue;
                }
                // A vulnerable match does not end the checks: a vulnerable driver that is also
                // unsigned produces two findings.
                string? vs = VulnSeverity(path);
                if (vs != null)
                    Add(vs, "Kernel anomaly", "Known vulnerable driver loaded: " + Path.GetFileName(path),
                        path + ": this driver can be abused to load kernel cheats and spoofers (BYOVD). Legitimate tools (e.g. hardware monitors) use it too.");
                if (DriverSigned(path)) continue;
                unsigned++;
                // An unsigned driver is high in a user-writable folder and medium anywhere else.
                Add(InUserWritable(path) ? "high" : "medium", "Kernel anomaly",
                    "Unsigned kernel driver loaded", path + ": no valid embedded or catalog signature.");
            }
            _notes.Add($"Kernel drivers: {seen} loaded, {unsigned} unsigned.");
        }

        private void DriverServices()
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (root == null) return;
            foreach (string sub in root.GetSubKeyNames())
            {
                using var svc = root.OpenSubKey(sub);
                // Only service types 1 (kernel driver) and 2 (file system driver) are examined;
                // every such key counts as an item, even one without an ImagePath.
                if (svc?.GetValue("Type") is not int type || (type != 1 && type != 2)) continue;
                _items++;
                if (svc.GetValue("ImagePath") is not string image || string.IsNullOrWhiteSpace(image)) continue;
                string path = DriverDosPath(CommandPath(image));
                DateTime? when = KeyLastWrite(svc);
                // exists starts true here, so a failed check never produces the missing-file
                // finding.
                bool exists = true;
                Try(() => exists = File.Exists(path));
                string? vs = VulnSeverity(path);
                // An installed driver may not be loaded, so only a location-raised "high" is kept;
                // every other list severity drops to low.
                if (vs != null)
                    Add(vs == "high" ? "high" : "low", "Kernel anomaly", "Vulnerable driver installed: " + Path.GetFileName(path),
                        $"{sub}: {path} (service key: {when:yyyy-MM-dd HH:mm})");
                // A missing file is reported only when the service key was written within the last
                // 7 days. For example, a key written 30 hours ago gives medium, and one written 5
                // hours ago gives high. Keys without a readable write time are skipped.
                if (!exists && when is { } w && (DateTime.Now - w).TotalDays <= 7)
                    Add((DateTime.Now - w).TotalHours <= 24 ? "high" : "medium", "Kernel anomaly",
                        "Fresh driver service with a missing file", $"{sub}: {path} (created/modified: {w:yyyy-MM-dd HH:mm}). May be a driver deleted after loading.");
            }
        }

        private void AmcacheDrivers()
        {
            // The Amcache hive is parsed from its raw bytes; a missing hive or a missing
            // Root\InventoryDriverBinary key ends the stage quietly.
            var bytes = ReadAmcacheBytes();
            if (bytes == null) return;
            var h = new Hive(bytes);
            int? rootList = h.Find(h.RootKey, "Root", "InventoryDriverBinary");
            if (rootList == null) return;
            // Only records whose key was written in the last 30 days are examined.
            var cutoff = DateTime.Now.AddDays(-30);
            foreach (int k in h.Subkeys(rootList.Value))
            {
                // keep scanning the rest of the list if one record's timestamp is unreadable
                if (h.KeyTime(k) is not { } t || t < cutoff) continue;
                _items++;
                // The record's key name is used as the driver path, and records that are not .sys
                // files are skipped after being counted.
                string path = h.KeyName(k);
                if (!path.EndsWith(".sys", StringComparison.OrdinalIgnoreCase)) continue;
                // A record counts as unsigned only when DriverSigned is a 64-bit value equal to 0;
                // a missing or differently typed value counts as signed.
                bool signedFlag = h.Value(k, "DriverSigned") is not long l || l != 0;
                bool exists = true;
                Try(() => exists = File.Exists(path));
                string? vs = VulnSeverity(path);
                // At most one finding per record. A vulnerable match comes first, then an unsigned
                // record, then a signed driver from a user folder whose file is gone.
                if (vs != null)
                    Add(vs, "Kernel anomaly", "Vulnerable driver in the Amcache driver list: " + Path.GetFileName(path),
                        $"{path} (recorded: {t:yyyy-MM-dd HH:mm}{(exists ? "" : ", file since deleted")})");
                else if (!signedFlag)
                    Add(InUserWritable(path) ? "high" : "medium", "Kernel anomaly",
                        "Unsigned driver in the Amcache driver list", $"{path} (recorded: {t:yyyy-MM-dd HH:mm}{(exists ? "" : ", file since deleted")})");
                else if (!exists && InUserWritable(path))
                    Add("medium", "Kernel anomaly", "Driver recorded from a user folder, since deleted", $"{path} (recorded: {t:yyyy-MM-dd HH:mm})");
            }
        }

        private void SysmonDriverLoads()
        {
            bool exists = false;
            // The stage runs only when the Sysmon operational log exists; if listing logs fails,
            // exists stays false and the stage is skipped.
            Try(() => { using var s = new EventLogSession(); exists = s.GetLogNames().Contains("Microsoft-Windows-Sysmon/Operational"); });
            if (!exists) return;
            int shown = 0;
            // Event 6 is a Sysmon driver load, and 604800000 ms limits the query to the last 7
            // days.
            ReadEventsQuery("Microsoft-Windows-Sysmon/Operational", "*[System[(EventID=6) and TimeCreated[timediff(@SystemTime) <= 604800000]]]", e =>
            {
                // Only the first 10 reported events produce findings; later events are still read
                // but ignored.
                if (shown >= 10) return;
                var props = e.Properties.Select(x => x.Value?.ToString() ?? "").ToList();
                // The driver image is taken to be the first event property ending in .sys; if none
                // does, it is "" and VulnSeverity looks up that empty name.
                string img = props.FirstOrDefault(v => v.EndsWith(".sys", StringComparison.OrdinalIgnoreCase)) ?? "";
                // a "false" value in the event's Signed field marks a driver without a valid signature
                bool signed = !props.Any(v => v.Equals("false", StringComparison.OrdinalIgnoreCase));
                string? vs = VulnSeverity(img);
                // Signed drivers that are not on the vulnerable list are not reported.
                if (signed && vs == null) return;
                shown++;
                // An unsigned driver that is not on the list is medium; a listed driver keeps the
                // severity from VulnSeverity.
                Add(vs ?? "medium", "Kernel anomaly", signed ? "Vulnerable driver load (Sysmon): " + Path.GetFileName(img) : "Unsigned driver load (Sysmon)",
                    $"{img} ({e.TimeCreated:yyyy-MM-dd HH:mm})");
            });
        }

        // Kernel driver depth. Kernel-only lists (PiDDBCacheTable, MmUnloadedDrivers) need a
        // kernel driver to read, so the driver services, Amcache and event logs are read
        // from user mode instead.
        private void DeepSystem()
        {
            // Each stage runs through RunStage in this order, and the closing note is added in
            // every case.
            RunStage("boot configuration", BootConfiguration);
            RunStage("driver policy", DriverPolicy);
            RunStage("loaded kernel drivers", LoadedKernelDrivers);
            RunStage("driver services", DriverServices);
            RunStage("Amcache driver list", AmcacheDrivers);
            RunStage("Sysmon driver loads", SysmonDriverLoads);
            _notes.Add("Kernel internal lists (PiDDBCacheTable, MmUnloadedDrivers) need a kernel driver to read; driver services, Amcache and logs were examined instead.");
        }

        // =====================================================================
        // MEMORY
        // =====================================================================

        private void LoadLiveMemoryRules(Blocklist list)
        {
            // Stores the blocklist's string lists as they are, with no filtering or copying.
            _networkStrings = list.NetworkStrings;
            _explorerStrings = list.ExplorerStrings;
        }

        /// <summary>Search patterns for the memory modules: blocklist terms (or the built-in defaults), optionally memory strings and domains.</summary>
        private List<LivePattern> BuildPatterns(IEnumerable<KeywordEntry>? custom, KeywordEntry[] defaults, bool withMemoryStrings, bool withDomains)
        {
            // Duplicates are detected ignoring case, and the first occurrence keeps its severity.
            // Terms are added before memory strings and domains, so a blocklist term beats a later
            // duplicate.
            var p = new List<LivePattern>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string value, string severity)
            {
                if (!seen.Add(value)) return;
                var low = value.ToLowerInvariant();
                // Each pattern is stored lowercased, both as ASCII bytes and as UTF-16LE bytes, so
                // narrow and wide memory can be searched with the same value.
                p.Add(new LivePattern(value, severity, Encoding.ASCII.GetBytes(low), Encoding.Unicode.GetBytes(low)));
            }
            // Terms come from the blocklist; the built-in defaults are the fallback when it has none.
            var terms = (custom != null && custom.Any()) ? custom : defaults;
            foreach (var e in terms)
                Add(e.Name, Sev(e.Severity));
            if (withMemoryStrings)
                foreach (var (value, severity, _, _) in _mem)           // from the blocklist
                    Add(value, severity);
            if (withDomains)
                foreach (var (domain, severity) in _domains)            // confirmed cheat-site/config domains
                    Add(domain, severity);
            return p;
        }

        private void AddTrace(string process, string kind, string text, string severity)
        {
            // Traces beyond 1500 are dropped silently.
            if (_memTraces.Count >= 1500) return;
            _memTraces.Add(new MemoryTrace(process, kind, text, severity));
        }

        /// <summary>Index of the first match that doesn't run into another word (wide=UTF-16: must follow a zero byte).
        /// Removes the dll/exe substring false hits (windowsapps.dll in virtualapp.dllmenu) — regardless of whether the needle ends with an extension or path separator.</summary>
        private static int IndexOfWord(ReadOnlySpan<byte> span, byte[] pat, bool wide)
        {
            // Searches repeatedly, moving one byte past each rejected hit, so a later, properly
            // bounded occurrence is still found.
            int idx = 0;
            while (idx <= span.Length - pat.Length)
            {
                int i = span.Slice(idx).IndexOf(pat);
                if (i < 0) return -1;
                i += idx;
                int end = i + pat.Length;
                // In UTF-16 the neighbouring character occupies two bytes, so the left check needs
                // a zero high byte at i-1 and a word byte at i-2. A hit at the very start of the
                // buffer counts as a boundary.
                bool leftWord = wide ? (i >= 2 && span[i - 1] == 0 && IsWordByte(span[i - 2])) : (i >= 1 && IsWordByte(span[i - 1]));
                // On the right, a wide neighbour is the pair at end and end+1. For example, ASCII
                // "app.dll" inside "virtualapp.dllmenu" has a word byte on both sides and is
                // rejected.
                bool rightWord = wide ? (end + 1 < span.Length && span[end + 1] == 0 && IsWordByte(span[end])) : (end < span.Length && IsWordByte(span[end]));
                if (!leftWord && !rightWord) return i;
                idx = i + 1;
            }
            return -1;
        }

        /// <summary>Returns the surrounding characters so the analyst can see the path/URL/DLL behind the hit.</summary>
        private static string Snippet(ReadOnlySpan<byte> span, int idx, bool wide)
        {
            // 60 bytes either side in ASCII, and 120 bytes either side in UTF-16, so both show 60
            // characters.
            int half = wide ? 120 : 60;   // characters either side
            int s = Math.Max(0, idx - half), e = Math.Min(span.Length, idx + half);
            // The start is rounded down to an even offset and the length made even, because UTF-16
            // decoding needs whole byte pairs.
            if (wide) { s &= ~1; if (((e - s) & 1) != 0) e--; }     // decode on a 2-byte boundary
            string raw = wide ? Encoding.Unicode.GetString(span.Slice(s, e - s)) : Encoding.ASCII.GetString(span.Slice(s, e - s));
            var sb = new StringBuilder(raw.Length);
            // Control and other non-printable characters become spaces, while letters and digits
            // outside ASCII are kept.
            foreach (char c in raw) sb.Append(c >= ' ' && c < 127 || char.IsLetterOrDigit(c) ? c : ' ');
            // Runs of whitespace, including those left by the replacement, collapse to one space.
            return Regex.Replace(sb.ToString(), @"\s{2,}", " ").Trim();
        }
    }
}
