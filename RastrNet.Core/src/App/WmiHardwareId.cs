using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RastrNet.Core;

namespace App
{
    /// <summary>
    /// Builds a machine string from WMI board, video and processor data, Base64-encoded twice.
    /// </summary>
    internal static class WmiHardwareId
    {
        private static bool Contains(string haystack, string needle)
        {
            if (string.IsNullOrEmpty(haystack))
                return false;
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Never throws. It tries the COM moniker path, then System.Management, and returns "" when
        /// both give nothing. A null log becomes a no-op.
        /// </summary>
        public static string Build(bool skipDeviceIds, bool requireDeviceIds, Action<string> log)
        {
            if (log == null)
                log = message => { };
            log("[WMI] Enter HardwareIdWmi.Build (expect MTA)");
            log(string.Format("[WMI] Apartment={0} tid={1}", Thread.CurrentThread.GetApartmentState(), Thread.CurrentThread.ManagedThreadId));
            try
            {
                // A null result becomes "", which makes BuildViaCom skip.
                string moniker = RastrNet.Core.NativeMethods.GMST(0, false) ?? "";
                log("[WMI] GMST(0) moniker='" + moniker + "'");
                string comResult = null;
                try
                {
                    comResult = BuildViaCom(moniker, skipDeviceIds, requireDeviceIds, log);
                }
                catch (Exception ex)
                {
                    log("[WMI] COM moniker path threw: " + ex.GetType().FullName + ": " + ex.Message);
                    log(ex.StackTrace ?? "");
                }

                if (!string.IsNullOrEmpty(comResult))
                {
                    log(string.Format("[WMI] COM path OK len={0}", comResult.Length));
                    return comResult;
                }

                log("[WMI] Trying System.Management...");
                try
                {
                    string managementResult = BuildViaSystemManagement(skipDeviceIds, requireDeviceIds, log);
                    if (!string.IsNullOrEmpty(managementResult))
                    {
                        log(string.Format("[WMI] System.Management OK len={0}", managementResult.Length));
                        return managementResult;
                    }
                }
                catch (Exception ex)
                {
                    log("[WMI] System.Management threw: " + ex.GetType().FullName + ": " + ex.Message);
                    log(ex.StackTrace ?? "");
                }

                log("[WMI] All WMI paths failed → empty");
                return "";
            }
            catch (Exception ex)
            {
                log("[WMI] CRITICAL: " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// Runs only when the moniker contains 'winmgmts'. Layout: sep, board
        /// Product+SerialNumber+Version, sep, sorted video names, sep, sorted processor names, sep,
        /// then, unless skipDeviceIds, one more sep and each sorted id followed by sep. With '|'
        /// and ids a, b this gives '|PSV|V|C||a|b|'.
        /// </summary>
        private static string BuildViaCom(string moniker, bool skipDeviceIds, bool requireDeviceIds, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(moniker) || !Contains(moniker, "winmgmts"))
            {
                log("[WMI-COM] moniker empty or not winmgmts — skip COM");
                return "";
            }

            log("[WMI-COM] Creating WbemScripting.SWbemLocator...");
            // Late binding через IDispatch — без import assemblies, через CoCreateInstance из COM.
            Type locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            if (locatorType == null)
            {
                log("[WMI-COM] ProgID WbemScripting.SWbemLocator not found");
                return "";
            }
            object locator = Activator.CreateInstance(locatorType);
            if (locator == null)
            {
                log("[WMI-COM] Activator.CreateInstance returned null");
                return "";
            }
            log("[WMI-COM] ConnectServer(., root\\cimv2)...");
            // Late-bound ConnectServer on the local machine ('.') in root\cimv2.
            object service = locatorType.InvokeMember("ConnectServer", BindingFlags.InvokeMethod, null, locator, new object[2] { ".", "root\\cimv2" });
            if (service == null)
            {
                log("[WMI-COM] ConnectServer returned null");
                return "";
            }
            Type serviceType = service.GetType();
            log("[WMI-COM] service type=" + serviceType.FullName);

            StringBuilder builder = new StringBuilder();
            List<string> deviceIds = new List<string>();
            List<string> names;
            string idsPart;
            string raw;
            try
            {
                log("[WMI-COM] ExecQuery Win32_Processor Model...");
                // This first query only logs. If it fails, the COM path returns "" and the
                // System.Management path runs.
                object processors = serviceType.InvokeMember("ExecQuery", BindingFlags.InvokeMethod, null, service, new object[1] { "SELECT Model FROM Win32_Processor" });
                if (processors != null)
                {
                    foreach (object processor in (IEnumerable)processors)
                    {
                        string model = GetComProperty(processor, "Model");
                        log("[WMI-COM] CPU Model='" + model + "'");
                    }
                }
            }
            catch (Exception ex)
            {
                log("[WMI-COM] Processor#1 FAIL: " + ex.GetType().FullName + ": " + ex.Message);
                if (Contains(ex.Message, "ExecQuery") || Contains(ex.InnerException?.Message, "ExecQuery"))
                {
                    log("[WMI-COM] ExecQuery missing — abort COM path");
                    ReleaseComObject(locator);
                    return "";
                }

                return "";
            }

            builder.Append(GetSeparator());
            try
            {
                log("[WMI-COM] ExecQuery Win32_BaseBoard...");
                object boards = serviceType.InvokeMember("ExecQuery", BindingFlags.InvokeMethod, null, service, new object[1] { "SELECT Product, SerialNumber, Version FROM Win32_BaseBoard" });
                if (boards != null)
                {
                    foreach (object board in (IEnumerable)boards)
                    {
                        string product = GetComProperty(board, "Product");
                        string serialNumber = GetComProperty(board, "SerialNumber");
                        string version = GetComProperty(board, "Version");
                        log("[WMI-COM] Board p='" + product + "' s='" + serialNumber + "' v='" + version + "'");
                        // Several boards are appended in WMI enumeration order; only names and ids
                        // are sorted.
                        builder.Append(product).Append(serialNumber).Append(version);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed section query is logged and left empty, so the string differs from a
                // run where that query succeeds.
                log("[WMI-COM] BaseBoard: " + ex.Message);
            }

            builder.Append(GetSeparator());
            names = new List<string>();
            try
            {
                log("[WMI-COM] ExecQuery Win32_VideoController...");
                object controllers = serviceType.InvokeMember("ExecQuery", BindingFlags.InvokeMethod, null, service, new object[1] { "SELECT PNPDeviceID, VideoProcessor FROM Win32_VideoController" });
                if (controllers != null)
                {
                    foreach (object controller in (IEnumerable)controllers)
                    {
                        string videoProcessor = GetComProperty(controller, "VideoProcessor");
                        log("[WMI-COM] Video='" + videoProcessor + "'");
                        if (!skipDeviceIds)
                        {
                            // From 'A\B\C' only the second part 'B' is kept; IDs with fewer than
                            // three parts add nothing.
                            string[] parts = GetComProperty(controller, "PNPDeviceID").Split('\\');
                            if (parts.Length > 2)
                                deviceIds.Add(parts[1]);
                        }

                        names.Add(videoProcessor);
                    }
                }
            }
            catch (Exception ex)
            {
                log("[WMI-COM] Video: " + ex.Message);
            }

            // Sorting makes the result independent of the order in which WMI enumerates devices.
            names.Sort();
            foreach (string name in names)
                builder.Append(name);
            builder.Append(GetSeparator());
            names.Clear();
            try
            {
                log("[WMI-COM] ExecQuery Win32_Processor Id/Name...");
                object processors = serviceType.InvokeMember("ExecQuery", BindingFlags.InvokeMethod, null, service, new object[1] { "SELECT ProcessorId, Name FROM Win32_Processor" });
                if (processors != null)
                {
                    foreach (object processor in (IEnumerable)processors)
                    {
                        string processorName = GetComProperty(processor, "Name");
                        string processorId = GetComProperty(processor, "ProcessorId");
                        log("[WMI-COM] CPU Name='" + processorName + "' Id='" + processorId + "'");
                        if (!skipDeviceIds)
                            deviceIds.Add(processorId);
                        names.Add(processorName);
                    }
                }
            }
            catch (Exception ex)
            {
                log("[WMI-COM] Processor#2: " + ex.Message);
            }

            names.Sort();
            foreach (string name in names)
                builder.Append(name);
            // idsPart starts with a separator, so two separators stand in a row before the ids.
            idsPart = GetSeparator();
            if (!skipDeviceIds)
            {
                if (requireDeviceIds)
                {
                    // With requireDeviceIds set, no ids, or one or two ids that are all empty,
                    // give "". The System.Management path checks only for no ids.
                    if (deviceIds.Count == 0 || (deviceIds.Count == 1 && deviceIds[0] == "") || (deviceIds.Count == 2 && deviceIds[0] == "" && deviceIds[1] == ""))
                    {
                        log("[WMI-COM] empty PNP → return ''");
                        ReleaseComObject(locator);
                        return "";
                    }
                }

                deviceIds.Sort();
                foreach (string deviceId in deviceIds)
                    idsPart = idsPart + deviceId + GetSeparator();
            }

            builder.Append(GetSeparator());
            if (!skipDeviceIds)
                builder.Append(idsPart);
            raw = builder.ToString();
            log(string.Format("[WMI-COM] raw len={0}", raw.Length));
            // Double Base64, the same encoding as BuildViaSystemManagement, so both paths give
            // equal strings for equal query data.
            string result = Base64Helper.EncodeBase64(Base64Helper.EncodeBase64(raw));
            ReleaseComObject(locator);
            return result;
        }

        /// <summary>
        /// Same sections and layout as BuildViaCom. Only the first Model query aborts this path;
        /// the others are logged and left empty.
        /// </summary>
        private static string BuildViaSystemManagement(bool skipDeviceIds, bool requireDeviceIds, Action<string> log)
        {
            StringBuilder builder = new StringBuilder();
            List<string> deviceIds = new List<string>();
            List<string> names;
            string idsPart;
            try
            {
                using ManagementObjectSearcher processorSearcher = new ManagementObjectSearcher("SELECT Model FROM Win32_Processor");
                foreach (ManagementObject processor in processorSearcher.Get())
                    log(string.Format("[WMI-SM] CPU Model='{0}'", processor["Model"]));
            }
            catch (Exception ex)
            {
                log("[WMI-SM] Processor#1: " + ex.Message);
                return "";
            }

            builder.Append(GetSeparator());
            try
            {
                using ManagementObjectSearcher boardSearcher = new ManagementObjectSearcher("SELECT Product, SerialNumber, Version FROM Win32_BaseBoard");
                foreach (ManagementObject board in boardSearcher.Get())
                {
                    builder.Append(board["Product"]?.ToString() ?? "");
                    builder.Append(board["SerialNumber"]?.ToString() ?? "");
                    builder.Append(board["Version"]?.ToString() ?? "");
                }
            }
            catch (Exception ex)
            {
                log("[WMI-SM] BaseBoard: " + ex.Message);
            }

            builder.Append(GetSeparator());
            names = new List<string>();
            try
            {
                using ManagementObjectSearcher videoSearcher = new ManagementObjectSearcher("SELECT PNPDeviceID, VideoProcessor FROM Win32_VideoController");
                foreach (ManagementObject controller in videoSearcher.Get())
                {
                    string videoProcessor = controller["VideoProcessor"]?.ToString() ?? "";
                    if (!skipDeviceIds)
                    {
                        string[] parts = (controller["PNPDeviceID"]?.ToString() ?? "").Split('\\');
                        if (parts.Length > 2)
                            deviceIds.Add(parts[1]);
                    }

                    names.Add(videoProcessor);
                }
            }
            catch (Exception ex)
            {
                log("[WMI-SM] Video: " + ex.Message);
            }

            names.Sort();
            foreach (string name in names)
                builder.Append(name);
            builder.Append(GetSeparator());
            names.Clear();
            try
            {
                using ManagementObjectSearcher processorSearcher = new ManagementObjectSearcher("SELECT ProcessorId, Name FROM Win32_Processor");
                foreach (ManagementObject processor in processorSearcher.Get())
                {
                    string processorName = processor["Name"]?.ToString() ?? "";
                    string processorId = processor["ProcessorId"]?.ToString() ?? "";
                    if (!skipDeviceIds)
                        deviceIds.Add(processorId);
                    names.Add(processorName);
                }
            }
            catch (Exception ex)
            {
                log("[WMI-SM] Processor#2: " + ex.Message);
            }

            names.Sort();
            foreach (string name in names)
                builder.Append(name);
            idsPart = GetSeparator();
            if (!skipDeviceIds)
            {
                // Only an empty list counts as missing here; empty ids are accepted.
                if (requireDeviceIds && deviceIds.Count == 0)
                    return "";
                deviceIds.Sort();
                foreach (string deviceId in deviceIds)
                    idsPart = idsPart + deviceId + GetSeparator();
            }

            builder.Append(GetSeparator());
            if (!skipDeviceIds)
                builder.Append(idsPart);
            return Base64Helper.EncodeBase64(Base64Helper.EncodeBase64(builder.ToString()));
        }

        /// <summary>
        /// Late-bound property read; null or any failure gives "".
        /// </summary>
        private static string GetComProperty(object comObject, string propertyName)
        {
            try
            {
                return comObject.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, comObject, null)?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Skips non-COM objects and swallows any release error.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                    Marshal.FinalReleaseComObject(comObject);
            }
            catch
            {
            }
        }

        /// <summary>
        /// GMST(12) is queried again on every call, with "|" used when it returns null or empty.
        /// All sections need the same separator, or the result changes.
        /// </summary>
        private static string GetSeparator()
        {
            string text = RastrNet.Core.NativeMethods.GMST(12, false);
            if (!string.IsNullOrEmpty(text))
                return text;
            return "|";
        }
    }
}
