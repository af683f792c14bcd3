/*
 * Gathers hardware, OS and network identity values for the local Windows machine from WMI queries,
 * .NET network-interface enumeration and drive information. Results come back as plain strings,
 * numbers or a small JSON object. Failures inside the readers are caught, logged as warnings
 * through the injected logger, and replaced by a default such as null, 0, "Unknown" or an
 * Environment value. Primary MAC selection runs three stages, first ranking active adapters by
 * route preference, WMI connection metric, media type and MAC, then falling back to sorted Wi-Fi
 * and then sorted inventory MACs, with shared helpers filtering out tunnel and virtual adapters.
 * The disk serial is found by following the system drive through WMI associations to its physical
 * disk, with a sorted-list fallback, and ComputeSha256 can turn any of these strings into a
 * lowercase hex digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Nothing is cached between calls: every method queries WMI or the network stack again, so two
    /// calls can return different values if adapters, routes or disks change in between.
    /// </summary>
    public class DeviceInfoCollector
    {
        /// <summary>
        /// Receives all warning and debug output from every method; the constructor guarantees it
        /// is non-null, so no method checks it again.
        /// </summary>
        private readonly ILog m_logger;

        /// <summary>
        /// Rejects a null logger with ArgumentNullException so that later logging in catch blocks
        /// cannot itself throw.
        /// </summary>
        public DeviceInfoCollector(ILog logger)
        {
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Always returns an object holding the three keys "ram", "storage" and "processor", each a
        /// string, whether or not the underlying lookups succeed.
        /// </summary>
        public JObject GetDeviceDetails()
        {
            JObject details = new JObject();

            try
            {
                string ramGb = "Unknown";
                // A return of 0 means the WMI read failed or found nothing, so only a positive
                // value replaces "Unknown"; for example 17179869184 bytes gives 16 and becomes "16
                // GB".
                double totalPhysicalGb = GetTotalPhysicalMemoryInGb();
                if (totalPhysicalGb > 0)
                {
                    ramGb = $"{totalPhysicalGb:F0} GB";
                }

                // GetPrimaryDriveSize reports its own failures as "Unknown", so the
                // null-coalescing default is a second guard for the same text.
                string storage = GetPrimaryDriveSize() ?? "Unknown";
                // When no processor name is found the label falls back to the bitness of the
                // running process, not of the OS, so a 32-bit process on a 64-bit OS reports "x86
                // Processor".
                string processor = GetPrimaryProcessorName() ?? (Environment.Is64BitProcess ? "x64 Processor" : "x86 Processor");

                details["ram"] = ramGb;
                details["storage"] = storage;
                details["processor"] = processor;
            }
            catch (Exception ex)
            {
                // Any exception resets all three keys to "Unknown", so no partial result from the
                // try block survives.
                m_logger.WarnFormat("Unable to collect device details: {0}", ex.Message);
                details["ram"] = "Unknown";
                details["storage"] = "Unknown";
                details["processor"] = "Unknown";
            }

            return details;
        }

        /// <summary>
        /// Reads the first Win32_ComputerSystem row with a non-null TotalPhysicalMemory and
        /// converts bytes to whole gigabytes; returns 0 when there is no such row or the query
        /// throws, and GetDeviceDetails relies on 0 meaning "unknown".
        /// </summary>
        public double GetTotalPhysicalMemoryInGb()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["TotalPhysicalMemory"] != null)
                        {
                            // Divides by 1024^3 and rounds to the nearest integer, so 8321499136
                            // bytes is about 7.75 and becomes 8.
                            return Math.Round(Convert.ToDouble(obj["TotalPhysicalMemory"]) / (1024.0 * 1024.0 * 1024.0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read total physical memory: {0}", ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Reports the size of the volume that holds the Windows system directory as whole
        /// gigabytes with a " GB" suffix, or "Unknown" when the drive cannot be found, is not
        /// ready, rounds to 0 or an exception occurs.
        /// </summary>
        public string GetPrimaryDriveSize()
        {
            try
            {
                // For a system directory of C:\Windows\system32 the root is "C:\", which has the
                // same form as DriveInfo.Name, so the two can be compared directly.
                string? root = Path.GetPathRoot(Environment.SystemDirectory);
                if (!string.IsNullOrWhiteSpace(root))
                {
                    DriveInfo? systemDrive = DriveInfo
                        .GetDrives()
                        .FirstOrDefault(d => string.Equals(d.Name, root, StringComparison.OrdinalIgnoreCase));
                    // DriveInfo.TotalSize throws on a drive that is not ready, so IsReady is
                    // checked first and a not-ready drive falls through to "Unknown".
                    if (systemDrive != null && systemDrive.IsReady)
                    {
                        // For example 511999000000 bytes divided by 1073741824 is about 476.8,
                        // which rounds to 477 and is returned as "477 GB".
                        double totalGb = Math.Round(systemDrive.TotalSize / (1024.0 * 1024.0 * 1024.0));
                        if (totalGb > 0)
                        {
                            return $"{totalGb:F0} GB";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read primary drive size: {0}", ex.Message);
            }

            return "Unknown";
        }

        /// <summary>
        /// Returns the Name of the first Win32_Processor row that has one, so on multi-socket
        /// machines only one processor is reported; returns null on failure so GetDeviceDetails can
        /// substitute its bitness label.
        /// </summary>
        public string GetPrimaryProcessorName()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["Name"] != null)
                        {
                            return obj["Name"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read processor name: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds a string from the WMI Version value with a fixed prefix, e.g. "10.0.19045"
        /// becomes "Microsoft Windows NT 10.0.19045"; a row must have both Caption and Version to
        /// be used, although only Version appears in the result. On failure or when no row
        /// qualifies it returns Environment.OSVersion.VersionString.
        /// </summary>
        public string GetOSVersionString()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["Caption"] != null && obj["Version"] != null)
                        {
                            string version = obj["Version"].ToString();
                            return "Microsoft Windows NT " + version;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read OS version from WMI: {0}", ex.Message);
            }

            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Returns the bare WMI Version string of the first row that has one; when WMI yields
        /// nothing or throws, the result comes from Environment.OSVersion.Version instead, whose
        /// formatting may not match the WMI string.
        /// </summary>
        public string GetOSVersion()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["Version"] != null)
                        {
                            return obj["Version"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read OS version from WMI: {0}", ex.Message);
            }

            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Picks one IPv4 address as a string: the first qualifying address on the first up,
        /// non-loopback adapter that has an IPv4 gateway, otherwise the first qualifying address
        /// seen on any up adapter, or null when there is none or enumeration throws.
        /// </summary>
        public string? GetPrimaryIPv4Address()
        {
            try
            {
                // Collects addresses from adapters without a gateway in enumeration order, used
                // only if no gateway adapter is found during the whole scan.
                var fallbackCandidates = new List<string>();

                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters that are down or loopback are skipped before their IP properties
                    // are read at all.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    IPInterfaceProperties ipProps = ni.GetIPProperties();
                    // Gateway presence is a hard signal that this is the active uplink adapter.
                    bool hasIpv4Gateway = ipProps.GatewayAddresses.Any(g =>
                        g?.Address != null
                        && g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(g.Address)
                        && !g.Address.Equals(IPAddress.Any)
                        && !g.Address.Equals(IPAddress.None));

                    // Address filtering here matches HasRoutableUnicastIpv4, so a change to one
                    // rule set should be made in both places.
                    foreach (UnicastIPAddressInformation addr in ipProps.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(addr.Address)) continue;
                        string candidate = addr.Address.ToString();
                        if (candidate.StartsWith("169.", StringComparison.Ordinal)) continue; // APIPA
                        if (candidate.Equals("0.0.0.0", StringComparison.Ordinal)) continue;
                        // Returns immediately, so among several gateway adapters the one
                        // enumerated first wins and later adapters are never inspected.
                        if (hasIpv4Gateway)
                        {
                            return candidate;
                        }
                        fallbackCandidates.Add(candidate);
                    }
                }

                // FirstOrDefault yields null when every adapter was skipped or had no qualifying
                // address.
                return fallbackCandidates.FirstOrDefault();
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to get IPv4 address: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns an uppercase dash-separated MAC such as "00-1A-2B-3C-4D-5E", trying three stages
        /// in order and stopping at the first that yields a value; returns null only when all three
        /// stages fail.
        /// </summary>
        public string? GetPrimaryMacAddress()
        {
            m_logger.Debug("GetPrimaryMacAddress: step 1 active NIC (Up + routable IPv4, virtual excluded)");
            // Prefer the NIC actually carrying the uplink; prevents VPN/virtual adapters and
            // eliminates run-to-run ordering differences from NetworkInterface enumeration order.
            string? selected = TrySelectActiveNicMac(requireIpv4DefaultGateway: false);
            // The first stage is called with the gateway requirement off, so the route-preference
            // key stays 0 for every candidate and ranking falls to WMI metric, then media type,
            // then MAC text.
            if (!string.IsNullOrWhiteSpace(selected))
            {
                m_logger.DebugFormat("GetPrimaryMacAddress: using active NIC MAC={0}", selected);
                return selected;
            }

            m_logger.Debug("GetPrimaryMacAddress: step 2 canonical physical Wi-Fi MAC");
            // Fallback 1: deterministic physical adapter selection.
            selected = GetCanonicalPhysicalWifiMac();
            if (!string.IsNullOrWhiteSpace(selected))
            {
                // Uppercasing here gives this stage the same output format as the first stage,
                // whose candidates are already stored in upper case.
                selected = selected.ToUpperInvariant();
                m_logger.DebugFormat("GetPrimaryMacAddress: using Wi-Fi MAC={0}", selected);
                return selected;
            }

            m_logger.Debug("GetPrimaryMacAddress: step 3 first sorted physical MAC from inventory");
            // Fallback 2: first sorted MAC from full inventory.
            List<string> macAddresses = GetAllPhysicalMacAddresses();
            // GetAllPhysicalMacAddresses returns an empty list on failure, so the count check is
            // what decides whether this last stage produced anything.
            if (macAddresses != null && macAddresses.Count > 0)
            {
                selected = macAddresses[0].ToUpperInvariant();
                m_logger.DebugFormat("GetPrimaryMacAddress: using inventory MAC={0}", selected);
                return selected;
            }

            m_logger.Debug("GetPrimaryMacAddress: no MAC from any step");
            return null;
        }

        /// <summary>
        /// Filters enumerated adapters down to up, non-loopback, non-tunnel, non-excluded,
        /// non-virtual adapters that have a MAC and a routable IPv4 address (plus an IPv4 gateway
        /// when requested), ranks them, and returns the best MAC in upper case, or null when none
        /// qualify or an exception is raised.
        /// </summary>
        private string? TrySelectActiveNicMac(bool requireIpv4DefaultGateway)
        {
            // The metric map is loaded once before the loop; adapters whose MAC is missing from it
            // later receive uint.MaxValue, which sorts them after any adapter with a known metric.
            Dictionary<string, uint> wmiMetricByMac = LoadWmiIpv4MetricsByNormalizedMac();
            m_logger.DebugFormat(
                "TrySelectActiveNicMac: requireGateway={0}, WMI IPConnectionMetric map size={1}",
                requireIpv4DefaultGateway,
                wmiMetricByMac.Count);

            // The OS default-route lookup costs a WMI query, so it is made only in gateway mode,
            // the only mode that uses it.
            int? osDefaultRouteIfIndex = requireIpv4DefaultGateway ? TryGetDefaultIpv4RouteInterfaceIndex() : null;
            if (requireIpv4DefaultGateway)
            {
                m_logger.DebugFormat(
                    "TrySelectActiveNicMac: OS default IPv4 route ifIndex={0}",
                    osDefaultRouteIfIndex.HasValue ? osDefaultRouteIfIndex.Value.ToString() : "(unresolved)");
            }

            var candidates = new List<ActiveNicMacCandidate>();

            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    switch (ni.NetworkInterfaceType)
                    {
                        // Point-to-point and tunnel interface types are dropped even when up,
                        // because their addresses do not belong to a physical uplink.
                        case NetworkInterfaceType.Tunnel:
                        case NetworkInterfaceType.Ppp:
                        case NetworkInterfaceType.Slip:
                            continue;
                    }

                    // Name and description are checked by substring before the MAC is read, so a
                    // matching adapter is excluded whatever its address.
                    if (IsExcludedOutboundAdapterByName(ni.Name, ni.Description))
                    {
                        continue;
                    }

                    string? formattedMac = FormatMacFromPhysical(ni.GetPhysicalAddress());
                    // FormatMacFromPhysical returns null for absent, all-zero or short addresses,
                    // and IsVirtualAdapterMac drops known hypervisor prefixes and virtual
                    // descriptions; both cases skip the adapter.
                    if (string.IsNullOrWhiteSpace(formattedMac) || IsVirtualAdapterMac(formattedMac!, ni.Description))
                    {
                        continue;
                    }

                    IPInterfaceProperties ipProps = ni.GetIPProperties();
                    if (!HasRoutableUnicastIpv4(ipProps))
                    {
                        continue;
                    }

                    // In gateway mode an adapter with addresses but without an IPv4 gateway is not
                    // a candidate at all, rather than merely ranked lower.
                    if (requireIpv4DefaultGateway && !HasIpv4DefaultGateway(ipProps))
                    {
                        continue;
                    }

                    // The MAC is reduced to bare uppercase hex so it matches the keys built from
                    // WMI's colon-separated MACAddress values.
                    string key = NormalizeMacKey(formattedMac!);
                    uint metric = uint.MaxValue;
                    if (!string.IsNullOrEmpty(key) && wmiMetricByMac.TryGetValue(key, out uint m))
                    {
                        metric = m;
                    }

                    // The IPv4 interface index is read in both modes; outside gateway mode it only
                    // appears in debug output.
                    bool gotIpv4If = TryGetIpv4InterfaceIndex(ni, out int ipv4IfIdx);
                    int routePreference = 0;
                    // In gateway mode every candidate starts at preference 1 and drops to 0 only
                    // when its IPv4 index equals the OS default-route index, so an unresolved
                    // route index leaves all candidates tied at 1.
                    if (requireIpv4DefaultGateway)
                    {
                        routePreference = 1;
                        if (osDefaultRouteIfIndex.HasValue && gotIpv4If && ipv4IfIdx == osDefaultRouteIfIndex.Value)
                        {
                            routePreference = 0;
                        }
                    }

                    // The MAC is stored in upper case so the final string comparison and the
                    // returned value share one format.
                    candidates.Add(new ActiveNicMacCandidate
                    {
                        FormattedMacUpper = formattedMac!.ToUpperInvariant(),
                        DefaultRoutePreference = routePreference,
                        Metric = metric,
                        MediaPreference = GetOutboundMediaPreference(ni.NetworkInterfaceType),
                        AdapterName = ni.Name ?? string.Empty,
                        Ipv4InterfaceIndex = gotIpv4If ? ipv4IfIdx : -1,
                        NicType = ni.NetworkInterfaceType
                    });
                }

                if (candidates.Count == 0)
                {
                    m_logger.DebugFormat(
                        "TrySelectActiveNicMac: no qualifying adapter (Up + routable IPv4 + MAC{0})",
                        requireIpv4DefaultGateway ? " + gateway" : string.Empty);
                    return null;
                }

                // Orders by route preference, then WMI metric, then media preference, then MAC
                // text, all ascending. Example: Ethernet with metric 25 and Wi-Fi with metric 35
                // puts Ethernet first; if both lack a WMI metric, both have uint.MaxValue and
                // Ethernet still wins on media preference 0 against 1.
                candidates.Sort((a, b) =>
                {
                    int c = a.DefaultRoutePreference.CompareTo(b.DefaultRoutePreference);
                    if (c != 0)
                    {
                        return c;
                    }

                    c = a.Metric.CompareTo(b.Metric);
                    if (c != 0)
                    {
                        return c;
                    }

                    c = a.MediaPreference.CompareTo(b.MediaPreference);
                    if (c != 0)
                    {
                        return c;
                    }

                    // The MAC tie-break makes the choice independent of the order in which the OS
                    // enumerates adapters when all other keys are equal.
                    return string.Compare(a.FormattedMacUpper, b.FormattedMacUpper, StringComparison.OrdinalIgnoreCase);
                });

                // The per-candidate log loop runs only when debug logging is on, so normal runs
                // skip its formatting cost.
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.DebugFormat(
                        "TrySelectActiveNicMac: {0} candidate(s) after sort (best first), requireGateway={1}",
                        candidates.Count,
                        requireIpv4DefaultGateway);
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        ActiveNicMacCandidate c = candidates[i];
                        m_logger.DebugFormat(
                            "  [{0}] nic={1}, mac={2}, ipv4IfIdx={3}, routePref={4} (0=matches OS 0.0.0.0/0 ifIndex), wmiMetric={5}, mediaPref={6}, type={7}",
                            i,
                            string.IsNullOrEmpty(c.AdapterName) ? "(unnamed)" : c.AdapterName,
                            c.FormattedMacUpper,
                            c.Ipv4InterfaceIndex,
                            c.DefaultRoutePreference,
                            c.Metric,
                            c.MediaPreference,
                            c.NicType);
                    }
                }

                // The list is non-empty here because the empty case returned earlier, so index 0
                // is the best-ranked adapter.
                string selected = candidates[0].FormattedMacUpper;
                if (requireIpv4DefaultGateway)
                {
                    m_logger.DebugFormat(
                        "TrySelectActiveNicMac: CHOSEN (gateway pass) MAC={0}, nic={1}, ipv4IfIdx={2}, routePref={3}, wmiMetric={4}, mediaPref={5}, osDefaultIfIdx={6}",
                        selected,
                        string.IsNullOrEmpty(candidates[0].AdapterName) ? "(unnamed)" : candidates[0].AdapterName,
                        candidates[0].Ipv4InterfaceIndex,
                        candidates[0].DefaultRoutePreference,
                        candidates[0].Metric,
                        candidates[0].MediaPreference,
                        osDefaultRouteIfIndex.HasValue ? osDefaultRouteIfIndex.Value.ToString() : "(unknown)");
                }
                else
                {
                    m_logger.DebugFormat(
                        "TrySelectActiveNicMac: CHOSEN (no gateway pass) MAC={0}, nic={1}, ipv4IfIdx={2}, wmiMetric={3}, mediaPref={4}",
                        selected,
                        string.IsNullOrEmpty(candidates[0].AdapterName) ? "(unnamed)" : candidates[0].AdapterName,
                        candidates[0].Ipv4InterfaceIndex,
                        candidates[0].Metric,
                        candidates[0].MediaPreference);
                }

                return selected;
            }
            catch (Exception ex)
            {
                // Any exception ends this stage with null, which makes GetPrimaryMacAddress move
                // on to the Wi-Fi stage.
                m_logger.WarnFormat(
                    "Unable to select active NIC MAC (requireGateway={0}): {1}",
                    requireIpv4DefaultGateway,
                    ex.Message);
            }

            return null;
        }

        private int? TryGetDefaultIpv4RouteInterfaceIndex()
        {
            try
            {
                var rows = new List<Tuple<int, uint>>();
                const string wmiQuery =
                    "SELECT InterfaceIndex, Metric1 FROM Win32_IP4RouteTable WHERE Destination='0.0.0.0' AND Mask='0.0.0.0'";
                using (var searcher = new ManagementObjectSearcher(wmiQuery))
                {
                    foreach (ManagementObject row in searcher.Get())
                    {
                        object? idxObj = row["InterfaceIndex"];
                        // Rows without an interface index cannot be matched to an adapter and are
                        // skipped rather than counted.
                        if (idxObj == null)
                        {
                            continue;
                        }

                        int idx = Convert.ToInt32(idxObj);
                        // A missing or unconvertible Metric1 becomes uint.MaxValue, so such a row
                        // is chosen only if no row has a readable metric.
                        uint metric = uint.MaxValue;
                        object? mObj = row["Metric1"];
                        if (mObj != null)
                        {
                            try
                            {
                                metric = Convert.ToUInt32(mObj);
                            }
                            catch
                            {
                                metric = uint.MaxValue;
                            }
                        }

                        rows.Add(Tuple.Create(idx, metric));
                    }
                }

                if (rows.Count == 0)
                {
                    m_logger.Debug("OS default IPv4 route: no 0.0.0.0/0 row in Win32_IP4RouteTable");
                    return null;
                }

                // Example: rows (index 12, metric 35) and (index 7, metric 25) sort with index 7
                // first; two rows with equal metrics order by index, so index 3 comes before index
                // 9.
                rows.Sort((a, b) =>
                {
                    int c = a.Item2.CompareTo(b.Item2);
                    if (c != 0)
                    {
                        return c;
                    }

                    return a.Item1.CompareTo(b.Item1);
                });

                int chosen = rows[0].Item1;
                m_logger.DebugFormat(
                    "OS default IPv4 route (0.0.0.0/0): InterfaceIndex={0}, Metric1={1} (among {2} WMI row(s))",
                    chosen,
                    rows[0].Item2,
                    rows.Count);
                return chosen;
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Win32_IP4RouteTable default route lookup failed: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the IPv4 interface index of an adapter, used to match it against the OS
        /// default-route row; returns false with index 0 for a null adapter, an adapter without
        /// IPv4 properties, or any exception.
        /// </summary>
        private static bool TryGetIpv4InterfaceIndex(NetworkInterface? ni, out int index)
        {
            index = 0;
            try
            {
                if (ni == null)
                {
                    return false;
                }

                IPInterfaceProperties ip = ni.GetIPProperties();
                IPv4InterfaceProperties? ipv4 = ip.GetIPv4Properties();
                if (ipv4 == null)
                {
                    return false;
                }

                index = ipv4.Index;
                return true;
            }
            catch
            {
                // All exceptions, including those from adapters that do not support IPv4, are
                // turned into false instead of reaching the caller.
                return false;
            }
        }

        private static bool HasIpv4DefaultGateway(IPInterfaceProperties? ipProps)
        {
            if (ipProps == null)
            {
                return false;
            }

            return ipProps.GatewayAddresses.Any(g =>
                g?.Address != null
                && g.Address.AddressFamily == AddressFamily.InterNetwork
                && !IPAddress.IsLoopback(g.Address)
                && !g.Address.Equals(IPAddress.Any)
                && !g.Address.Equals(IPAddress.None));
        }

        private static bool HasRoutableUnicastIpv4(IPInterfaceProperties? ipProps)
        {
            if (ipProps == null)
            {
                return false;
            }

            foreach (UnicastIPAddressInformation ua in ipProps.UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                if (IPAddress.IsLoopback(ua.Address))
                {
                    continue;
                }

                string candidate = ua.Address.ToString();
                if (candidate.StartsWith("169.", StringComparison.Ordinal))
                {
                    continue;
                }

                if (candidate.Equals("0.0.0.0", StringComparison.Ordinal))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns the raw hex form of a physical address into dash-separated pairs, e.g.
        /// "001A2B3C4D5E" becomes "00-1A-2B-3C-4D-5E"; null, blank, all-zero and
        /// shorter-than-12-character addresses return null.
        /// </summary>
        private static string? FormatMacFromPhysical(PhysicalAddress? physicalAddr)
        {
            if (physicalAddr == null)
            {
                return null;
            }

            string address = physicalAddr.ToString();
            if (string.IsNullOrWhiteSpace(address) || address == "000000000000" || address.Length < 12)
            {
                return null;
            }

            // The pair count is half the string length, so a 16-character address yields eight
            // groups rather than being rejected.
            return string.Join("-", Enumerable.Range(0, address.Length / 2)
                .Select(i => address.Substring(i * 2, 2)));
        }

        /// <summary>
        /// Reduces a MAC in any separator style to bare uppercase letters and digits, e.g.
        /// "00-1a-2b-3c-4d-5e" and "00:1A:2B:3C:4D:5E" both become "001A2B3C4D5E"; blank input
        /// gives an empty string, which callers treat as no key.
        /// </summary>
        private static string NormalizeMacKey(string? formattedMac)
        {
            if (string.IsNullOrWhiteSpace(formattedMac))
            {
                return string.Empty;
            }

            return new string(formattedMac.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Joins name and description, uppercases them and reports true if any listed token appears
        /// anywhere, e.g. a description containing "VPN" or "Docker" excludes the adapter even if
        /// the rest of the name looks physical.
        /// </summary>
        private static bool IsExcludedOutboundAdapterByName(string? name, string? description)
        {
            string combined = ((name ?? string.Empty) + " " + (description ?? string.Empty)).ToUpperInvariant();
            string[] excluded =
            {
                "VPN", "WINTUN", "WIREGUARD", "LOOPBACK", "BLUETOOTH", "HOST-ONLY", "DOCKER", "TUNNEL", "TEREDO", "ISATAP"
            };

            foreach (string ex in excluded)
            {
                if (combined.IndexOf(ex, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lower is better in the candidate sort: the wired Ethernet types rank 0, Wi-Fi ranks 1
        /// and every other type ranks 2.
        /// </summary>
        private static int GetOutboundMediaPreference(NetworkInterfaceType t) =>
            t switch
            {
                NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.FastEthernetT
                    or NetworkInterfaceType.FastEthernetFx
                    or NetworkInterfaceType.GigabitEthernet => 0,
                NetworkInterfaceType.Wireless80211 => 1,
                _ => 2
            };

        /// <summary>
        /// Maps normalized MAC keys to IPConnectionMetric for IP-enabled adapter configurations; on
        /// failure it keeps whatever was added before the exception, and adapters without an entry
        /// later receive uint.MaxValue.
        /// </summary>
        private Dictionary<string, uint> LoadWmiIpv4MetricsByNormalizedMac()
        {
            var map = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
            try
            {
                const string q = "SELECT MACAddress, IPConnectionMetric FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True";
                using (var searcher = new ManagementObjectSearcher(q))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        object? macObj = mo["MACAddress"];
                        if (macObj == null)
                        {
                            continue;
                        }

                        string? macFormatted = macObj.ToString();
                        if (string.IsNullOrWhiteSpace(macFormatted))
                        {
                            continue;
                        }

                        // Colons are replaced before normalization, and normalization also strips
                        // all separators, so WMI and .NET forms of the same MAC give identical
                        // keys.
                        string key = NormalizeMacKey(macFormatted.Replace(':', '-'));
                        if (string.IsNullOrEmpty(key))
                        {
                            continue;
                        }

                        // A missing or unconvertible metric is stored as uint.MaxValue rather than
                        // dropping the entry, so the adapter still appears in the map.
                        uint metric = uint.MaxValue;
                        object? metricObj = mo["IPConnectionMetric"];
                        if (metricObj != null)
                        {
                            try
                            {
                                metric = Convert.ToUInt32(metricObj);
                            }
                            catch
                            {
                                metric = uint.MaxValue;
                            }
                        }

                        // When several configurations share a MAC key, the smallest metric is
                        // kept, e.g. 50 followed by 20 leaves 20.
                        if (!map.TryGetValue(key, out uint existing) || metric < existing)
                        {
                            map[key] = metric;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("WMI IPConnectionMetric lookup failed (using max metric for all NICs): {0}", ex.Message);
            }

            m_logger.DebugFormat(
                "LoadWmiIpv4MetricsByNormalizedMac: Win32_NetworkAdapterConfiguration IPEnabled=True -> {0} distinct MAC key(s) with IPConnectionMetric",
                map.Count);
            return map;
        }

        /// <summary>
        /// Returns the lowest-sorting MAC among Wi-Fi adapters, whatever their operational state,
        /// after removing virtual adapters and duplicates; returns null when none qualify or
        /// enumeration throws.
        /// </summary>
        public string? GetCanonicalPhysicalWifiMac()
        {
            var wifiMacs = new List<string>();
            var seenMacs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in interfaces)
                {
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                    {
                        continue;
                    }

                    switch (ni.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Tunnel:
                        case NetworkInterfaceType.Ppp:
                        case NetworkInterfaceType.Slip:
                            continue;
                    }

                    var physicalAddr = ni.GetPhysicalAddress();
                    if (physicalAddr == null) continue;

                    string address = physicalAddr.ToString();
                    // These checks and the pair formatting repeat FormatMacFromPhysical inline, so
                    // the accepted address shapes must be kept consistent with it.
                    if (string.IsNullOrWhiteSpace(address) || address == "000000000000" || address.Length < 12) continue;

                    string formattedMac = string.Join("-", Enumerable.Range(0, address.Length / 2)
                        .Select(i => address.Substring(i * 2, 2)));

                    if (IsVirtualAdapterMac(formattedMac, ni.Description))
                    {
                        continue;
                    }

                    // The set deduplicates case-insensitively so an adapter reported twice
                    // contributes one entry to the sorted list.
                    if (seenMacs.Contains(formattedMac)) continue;

                    seenMacs.Add(formattedMac);
                    wifiMacs.Add(formattedMac);
                }

                // Sorting before taking index 0 makes the result independent of enumeration order,
                // e.g. "00-1A-..." is returned ahead of "A4-5E-...".
                wifiMacs.Sort(StringComparer.OrdinalIgnoreCase);

                if (wifiMacs.Count > 0)
                {
                    m_logger.DebugFormat(
                        "Canonical Wi-Fi MAC: {0} (from {1} Wireless80211 adapter(s))",
                        wifiMacs[0],
                        wifiMacs.Count);
                    return wifiMacs[0];
                }

                m_logger.Debug("Canonical Wi-Fi MAC: none (no qualifying Wireless80211 adapters)");
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to get Wi-Fi MAC: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Lists distinct MACs of every non-loopback, non-tunnel, non-virtual adapter, including
        /// adapters that are down and those the name-based exclusion would drop, sorted
        /// case-insensitively; returns an empty list rather than null when nothing is found.
        /// </summary>
        public List<string> GetAllPhysicalMacAddresses()
        {
            var macAddresses = new List<string>();
            var seenMacs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (var ni in interfaces)
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    switch (ni.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Tunnel:
                        case NetworkInterfaceType.Ppp:
                        case NetworkInterfaceType.Slip:
                            continue;
                    }

                    var physicalAddr = ni.GetPhysicalAddress();
                    if (physicalAddr == null) continue;

                    string address = physicalAddr.ToString();
                    if (string.IsNullOrWhiteSpace(address) || address == "000000000000" || address.Length < 12) continue;

                    string formattedMac = string.Join("-", Enumerable.Range(0, address.Length / 2)
                        .Select(i => address.Substring(i * 2, 2)));

                    if (IsVirtualAdapterMac(formattedMac, ni.Description))
                    {
                        continue;
                    }

                    if (seenMacs.Contains(formattedMac)) continue;

                    seenMacs.Add(formattedMac);
                    macAddresses.Add(formattedMac);
                }

                macAddresses.Sort(StringComparer.OrdinalIgnoreCase);
                m_logger.DebugFormat("Found {0} physical MAC address(es): {1}", macAddresses.Count, macAddresses.Count > 0 ? string.Join(", ", macAddresses) : "none");
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to get MAC addresses: {0}", ex.Message);
            }

            return macAddresses;
        }

        /// <summary>
        /// True when the MAC starts with one of the listed hypervisor prefixes or the description
        /// contains any listed token; a blank MAC returns false instead of being treated as
        /// virtual.
        /// </summary>
        private bool IsVirtualAdapterMac(string? formattedMac, string? description)
        {
            if (string.IsNullOrWhiteSpace(formattedMac))
            {
                return false;
            }

            string normalizedMac = formattedMac.ToUpperInvariant();

            // Windows Sandbox / Hyper-V VM prefix.
            if (normalizedMac.StartsWith("00-15-5D", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Additional common hypervisor prefixes.
            if (normalizedMac.StartsWith("00-0C-29", StringComparison.OrdinalIgnoreCase) || // VMware
                normalizedMac.StartsWith("00-50-56", StringComparison.OrdinalIgnoreCase) || // VMware
                normalizedMac.StartsWith("00-05-69", StringComparison.OrdinalIgnoreCase))   // VMware
            {
                return true;
            }

            // The "VIRTUAL" token matches any description containing that word, so it also covers
            // the more specific tokens checked before it.
            if (!string.IsNullOrWhiteSpace(description))
            {
                string normalizedDescription = description.ToUpperInvariant();
                if (normalizedDescription.IndexOf("HYPER-V", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalizedDescription.IndexOf("VMWARE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalizedDescription.IndexOf("VIRTUALBOX", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalizedDescription.IndexOf("VIRTUAL", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the DNS domain from IP global properties, then Environment.UserDomainName, then
        /// the literal "WORKGROUP", taking the first non-blank value; each source has its own try
        /// block so a failure in one still lets the next be tried.
        /// </summary>
        public string GetMachineDomainName()
        {
            try
            {
                string dnsDomain = System.Net.NetworkInformation.IPGlobalProperties
                    .GetIPGlobalProperties().DomainName;
                if (!string.IsNullOrWhiteSpace(dnsDomain))
                {
                    return dnsDomain;
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read domain from IPGlobalProperties: {0}", ex.Message);
            }

            // Fallback: Environment.UserDomainName.
            try
            {
                string userDomain = Environment.UserDomainName;
                if (!string.IsNullOrWhiteSpace(userDomain))
                {
                    return userDomain;
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read domain from Environment: {0}", ex.Message);
            }

            return "WORKGROUP";
        }

        /// <summary>
        /// Returns the first non-null UUID as WMI reports it, with no check for blank or
        /// placeholder values.
        /// </summary>
        public string? GetBiosUuid()
        {
            return ReadFirstWmiProperty("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
        }

        /// <summary>
        /// Returns the board serial as WMI reports it; unlike disk serials it is not run through
        /// IsValidDiskSerial.
        /// </summary>
        public string? GetBaseBoardSerialNumber()
        {
            return ReadFirstWmiProperty("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
        }

        /// <summary>
        /// Follows the system drive letter to its partitions and each partition to its physical
        /// disk, returning the first serial that passes IsValidDiskSerial; when no serial qualifies
        /// or the lookup throws, it returns the result of GetStableFallbackDiskSerial.
        /// </summary>
        public string? GetPrimaryDiskSerialNumber()
        {
            try
            {
                // A system directory of C:\Windows\system32 gives root "C:\" and, with the
                // trailing backslash removed, "C:", the form Win32_LogicalDisk uses for DeviceID.
                string? systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
                if (!string.IsNullOrWhiteSpace(systemDrive))
                {
                    string escapedDrive = EscapeWmiPathValue(systemDrive);

                    // The first association query returns the partitions that hold the logical
                    // disk; a volume spanning several partitions yields several rows.
                    using (var partitionToDriveSearcher = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{escapedDrive}'}} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                    {
                        foreach (ManagementBaseObject partitionObj in partitionToDriveSearcher.Get())
                        {
                            ManagementObject partition = (ManagementObject)partitionObj;
                            string? partitionId = partition["DeviceID"]?.ToString();
                            if (string.IsNullOrWhiteSpace(partitionId))
                            {
                                continue;
                            }

                            // Partition IDs are escaped before being placed inside the quoted
                            // object path of the second association query.
                            string escapedPartition = EscapeWmiPathValue(partitionId);
                            using (var diskSearcher = new ManagementObjectSearcher(
                                $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{escapedPartition}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                            {
                                foreach (ManagementBaseObject diskObj in diskSearcher.Get())
                                {
                                    ManagementObject disk = (ManagementObject)diskObj;
                                    // Serials are trimmed before validation, so padded values such
                                    // as " ABC123 " are compared and returned without surrounding
                                    // spaces.
                                    string? serial = disk["SerialNumber"]?.ToString()?.Trim();
                                    if (IsValidDiskSerial(serial))
                                    {
                                        return serial;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read OS disk serial by logical-drive mapping: {0}", ex.Message);
            }

            // This fallback runs both when the association walk found no valid serial and when it
            // threw.
            return GetStableFallbackDiskSerial();
        }

        /// <summary>
        /// Collects every valid disk serial, removes case-insensitive duplicates and returns the
        /// lowest in ordinal order, so the result does not depend on WMI row order; returns null
        /// when no disk has a valid serial.
        /// </summary>
        private string? GetStableFallbackDiskSerial()
        {
            var serials = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        ManagementObject disk = (ManagementObject)obj;
                        string? serial = disk["SerialNumber"]?.ToString()?.Trim();
                        if (IsValidDiskSerial(serial))
                        {
                            serials.Add(serial);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read fallback disk serials: {0}", ex.Message);
            }

            // Example: serials "ZX9", "ab1" and "AB1" reduce to "ab1" and "ZX9", and "ab1" is
            // returned.
            return serials
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>
        /// Rejects blank serials and any serial whose uppercase form contains one of the listed
        /// tokens anywhere, so "XY00000000Z" fails because it contains "00000000".
        /// </summary>
        private static bool IsValidDiskSerial(string? serial)
        {
            if (string.IsNullOrWhiteSpace(serial))
            {
                return false;
            }

            string upper = serial.Trim().ToUpperInvariant();
            string[] invalidTokens =
            {
                "00000000",
                "000000000000",
                "UNKNOWN",
                "NONE",
                "TO BE FILLED BY O.E.M.",
                "DEFAULT STRING",
                "SYSTEM SERIAL NUMBER"
            };

            return !invalidTokens.Any(token => upper.Contains(token));
        }

        /// <summary>
        /// Doubles backslashes and backslash-escapes single quotes so the value can sit inside a
        /// single-quoted WMI object path; null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeWmiPathValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return value
                .Replace("\\", "\\\\")
                .Replace("'", "\\'");
        }

        /// <summary>
        /// Runs the query and returns the string form of the named property from the first row
        /// where it is non-null; returns null when no row has it, when the property is absent, or
        /// when the query throws, logging the query text with the warning.
        /// </summary>
        public string? ReadFirstWmiProperty(string query, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        ManagementObject mo = (ManagementObject)obj;
                        object? value = mo[property];
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("WMI query failed ({0}): {1}", query, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the input and returns 64 lowercase hex characters; blank input
        /// or a hashing failure returns null.
        /// </summary>
        public string ComputeSha256(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                    // BitConverter yields "AB-CD-..." pairs; removing the dashes and lowercasing
                    // gives the compact form such as "abcd...".
                    return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("SHA256 computation failed: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// One ranked adapter in TrySelectActiveNicMac; the sort reads DefaultRoutePreference,
        /// Metric, MediaPreference and FormattedMacUpper in that order, while the remaining fields
        /// feed only debug logging.
        /// </summary>
        private struct ActiveNicMacCandidate
        {
            public string FormattedMacUpper;
            /// <summary>
            /// 0 when the adapter carries the OS default route in gateway mode, 1 otherwise in that
            /// mode, and always 0 outside it.
            /// </summary>
            public int DefaultRoutePreference;
            /// <summary>
            /// WMI IPConnectionMetric for the adapter, or uint.MaxValue when none was found.
            /// </summary>
            public uint Metric;
            public int MediaPreference;
            public string AdapterName;
            /// <summary>
            /// The adapter's IPv4 interface index, or -1 when it could not be read.
            /// </summary>
            public int Ipv4InterfaceIndex;
            public NetworkInterfaceType NicType;
        }
    }
}
