// Stand-in for WMI and the laptop firmware's class BatteryControl in root\wmi, used where Windows is not.
// It keeps the machine's batteries in a text file, one line a battery: its number, the functions it
// supports and the functions on (bit 1: Battery Extender, bit 2: calibration), for example "1 3 0".
// BATTERYCONTROL_STATE names the file; without the file the machine has battery 1, both functions off.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        private string _path;

        /// <summary>
        /// The options are dropped here, while the library's scope keeps them for its connection.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            _path = path;
        }

        /// <summary>
        /// Connect only compares the namespace path, whereas the library's Connect opens a WMI
        /// connection and reports failures from it.
        /// </summary>
        public void Connect()
        {
            if (!_path.TrimStart('\\').Equals(@"root\wmi", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid namespace");
            }
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; set; }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private ObjectQuery _query;

        /// <summary>
        /// The scope is ignored here, so no connection is ever made or checked.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _query = query;
        }

        /// <summary>
        /// Returns an array holding one object, not the library's ManagementObjectCollection, and
        /// accepts only this exact query text.
        /// </summary>
        public ManagementObject[] Get()
        {
            if (!_query.QueryString.Equals("select * from BatteryControl", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid class");
            }
            ManagementObject batteryControl = new ManagementObject();
            batteryControl.SetPropertyValue("InstanceName", @"ACPI\PNP0C0A\1_0");
            return new ManagementObject[] { batteryControl };
        }

        public void Dispose()
        {
        }
    }

    public class ManagementException : Exception
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementBaseObject
    {
        private Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get
            {
                if (!_properties.ContainsKey(propertyName))
                {
                    throw new ManagementException("Not found");
                }
                return _properties[propertyName];
            }
        }

        /// <summary>
        /// Any name is stored, whereas the library's SetPropertyValue throws for a property the
        /// class does not define.
        /// </summary>
        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            _properties[propertyName] = propertyValue;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (methodName != "GetBatteryHealthControlStatus" && methodName != "SetBatteryHealthControl")
            {
                throw new ManagementException("Method not found");
            }
            // An empty object is returned, whereas the library gives the method's declared input
            // parameters.
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            GetMethodParameters(methodName);
            uint batteryNo = Convert.ToUInt32(inParameters["uBatteryNo"]);
            Dictionary<uint, uint[]> batteries;
            try
            {
                batteries = ReadBatteries();
            }
            catch (FormatException)
            {
                // A state the firmware cannot read makes the call fail, as WMI reports a failed method.
                throw new ManagementException("Generic failure");
            }
            ManagementBaseObject outParameters = new ManagementBaseObject();
            if (methodName == "GetBatteryHealthControlStatus")
            {
                uint[] battery = batteries.ContainsKey(batteryNo) ? batteries[batteryNo] : null;
                byte[] functionStatus = new byte[5];
                if (battery != null)
                {
                    functionStatus[0] = (byte)(battery[1] & 1);
                    functionStatus[1] = (byte)((battery[1] >> 1) & 1);
                }
                outParameters.SetPropertyValue("uReturn", new byte[] { (byte)(battery == null ? 1 : 0), 0 });
                outParameters.SetPropertyValue("uFunctionList", battery == null ? 0 : battery[0]);
                outParameters.SetPropertyValue("uFunctionStatus", functionStatus);
                return outParameters;
            }

            uint functionMask = Convert.ToUInt32(inParameters["uFunctionMask"]);
            uint functionStatusIn = Convert.ToUInt32(inParameters["uFunctionStatus"]);
            uint errorCode = 0;
            if (!batteries.ContainsKey(batteryNo))
            {
                errorCode = 1;
            }
            else if ((functionMask & ~batteries[batteryNo][0]) != 0)
            {
                errorCode = 2;
            }
            else
            {
                batteries[batteryNo][1] = functionStatusIn == 1 ? batteries[batteryNo][1] | functionMask : batteries[batteryNo][1] & ~functionMask;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<uint, uint[]> battery in batteries)
                {
                    lines.Add(battery.Key + " " + battery.Value[0] + " " + battery.Value[1]);
                }
                File.WriteAllLines(StatePath(), lines);
            }
            outParameters.SetPropertyValue("uReturn", errorCode);
            return outParameters;
        }

        private static string StatePath()
        {
            string path = Environment.GetEnvironmentVariable("BATTERYCONTROL_STATE");
            return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "BatteryControl.state") : path;
        }

        // Battery number -> { functions supported, functions on }.
        private static Dictionary<uint, uint[]> ReadBatteries()
        {
            Dictionary<uint, uint[]> batteries = new Dictionary<uint, uint[]>();
            if (!File.Exists(StatePath()))
            {
                batteries[1] = new uint[] { 3, 0 };
                return batteries;
            }
            foreach (string line in File.ReadAllLines(StatePath()))
            {
                string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 3)
                {
                    batteries[Convert.ToUInt32(fields[0])] = new uint[] { Convert.ToUInt32(fields[1]), Convert.ToUInt32(fields[2]) };
                }
            }
            return batteries;
        }
    }
}
