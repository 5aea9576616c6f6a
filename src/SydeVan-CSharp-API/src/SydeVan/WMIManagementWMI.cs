using System;
using System.Management;

namespace SydeVan
{
    public class WMIManagementWMI
    {
        private ManagementScope _ms = null;

        /// <summary>
        /// Connect runs in the constructor, so a namespace that can't be reached raises an
        /// exception here, and Main builds this object outside any try block.
        /// </summary>
        public WMIManagementWMI()
        {
            ConnectionOptions wmiiConOpt = new ConnectionOptions();
            wmiiConOpt.Impersonation = ImpersonationLevel.Impersonate;
            wmiiConOpt.EnablePrivileges = true;
            _ms = new ManagementScope(@"\root\wmi", wmiiConOpt);
            _ms.Connect();
        }
        /// <summary>
        /// Returns the first instance whose InstanceName is non-null. If none matches, the result
        /// is a new ManagementObject bound to no WMI object. Each call builds and connects its own
        /// scope.
        /// </summary>
        private ManagementObject GetInstance(string ClassName)
        {
            ManagementObject instance = new ManagementObject();
            ConnectionOptions wmiiConOpt = new ConnectionOptions();
            ManagementScope ms = new ManagementScope(@"\root\wmi", wmiiConOpt);
            wmiiConOpt.Impersonation = ImpersonationLevel.Impersonate;
            wmiiConOpt.EnablePrivileges = true;
            ms.Connect();
            // Selects every instance of the named class; both callers pass the literal
            // BatteryControl.
            ObjectQuery wmiiClassQuery = new WqlObjectQuery("select * from " + ClassName);
            ManagementObjectSearcher wmiiSearcher = new ManagementObjectSearcher(ms, wmiiClassQuery);
            foreach (ManagementObject findClass in wmiiSearcher.Get())
            {
                if ((findClass != null) && (findClass["InstanceName"] != null))
                {
                    instance = findClass;
                    break;
                }
            }
            wmiiSearcher.Dispose();

            return instance;
        }
        
        /// <summary>
        /// Returns true only when the WMI method reports a uReturn of 0. errorcode receives uReturn
        /// on both outcomes. If any exception is caught, errorcode is left unchanged, so Main keeps
        /// its starting value of 0xff.
        /// </summary>
        public bool WMISetBatteryHealthControlstatus(uint BatteryIndex, int FunctionMask, bool Status,ref uint errorcode)
        {
            try
            {
                uint errcode = 0;
                ManagementObject classInstance = this.GetInstance("BatteryControl");
                InvokeMethodOptions methodOptions = new InvokeMethodOptions();
                ManagementBaseObject methodParams = null;

                int functionStatus;
                // The WMI parameter takes 1 or 0 rather than a bool.
                if (Status == true) { functionStatus = 1; }
                else { functionStatus = 0; }
                
                // uReservedIn must be sent as five zeroed uints.
                uint[] WMIDTemps = new uint[5];
                for (int i = 0; i < WMIDTemps.Length; i++) { WMIDTemps[i] = 0; }

                methodParams = classInstance.GetMethodParameters("SetBatteryHealthControl");
                methodParams.SetPropertyValue("uBatteryNo", BatteryIndex);
                methodParams.SetPropertyValue("uFunctionMask", FunctionMask);
                methodParams.SetPropertyValue("uFunctionStatus", functionStatus);
                methodParams.SetPropertyValue("uReservedIn", WMIDTemps);
                errcode = Convert.ToUInt32(classInstance.InvokeMethod("SetBatteryHealthControl", methodParams, methodOptions)["uReturn"]);

                if (errcode > 0)
                {
                    errorcode = errcode; 
                    return false;
                }

                errorcode = errcode;
                return true;

            }
            catch
            {
                return false;
            }
           
        }

        /// <summary>
        /// Returns false and sets output to the first uReturn byte when that byte is nonzero. On a
        /// ManagementException it returns false and leaves every ref unchanged. Other exceptions,
        /// such as a failed byte[] cast, are not caught here.
        /// </summary>
        public bool GetBatteryHealthControlStatus(uint BatteryIndex, int SupportQuery, ref uint output, ref int HealthMode, ref int CalibrationMode, ref bool HealthStatus, ref bool CalibrationStatus)
        {
            try
            {
                ManagementObject classInstance = this.GetInstance("BatteryControl");
                InvokeMethodOptions methodOptions = new InvokeMethodOptions();
                ManagementBaseObject methodParams = null;
                ManagementBaseObject outBaseObj=null;
               

                uint[] WMIDReserves = new uint[2];
                for (int i = 0; i < WMIDReserves.Length; i++) { WMIDReserves[i] = 0; }
               
                methodParams = classInstance.GetMethodParameters("GetBatteryHealthControlStatus");
                methodParams.SetPropertyValue("uBatteryNo", BatteryIndex);
                methodParams.SetPropertyValue("uFunctionQuery", SupportQuery);
                methodParams.SetPropertyValue("uReserved", WMIDReserves);
                outBaseObj = classInstance.InvokeMethod("GetBatteryHealthControlStatus", methodParams, methodOptions);
                
                // uReturn arrives as a byte array. Only its first two bytes are copied, and only
                // byte 0 is used as the error code.
                int[] outData = new int[2];
                int j = 0;
                while (j < 2)
                {
                    outData[j] = ((byte[])outBaseObj["uReturn"])[j];
                    j++;
                }

                // Read as 1 for health, 2 for calibration and 3 for both. Any other value sets
                // both modes to 255.
                uint uFunctionList = Convert.ToUInt32(outBaseObj["uFunctionList"]);

                // Index 0 holds the health status and index 1 the calibration status; the other
                // three bytes are read but not used.
                int[] uFunctionStatus = new int[5];
                int l = 0;
                while (l < 5)
                {
                    uFunctionStatus[l] = ((byte[])outBaseObj["uFunctionStatus"])[l]; l++;
                }

                if (outData[0] > 0)
                {
                    output = (uint)outData[0];
                    return false;
                }
                else
                {
                    output = (uint)outData[0];
                    if (uFunctionList == 1)
                    {
                        HealthMode = 1;
                        HealthStatus = uFunctionStatus[0] > 0 ? true : false;
                    }
                    else if (uFunctionList == 2)
                    {
                        CalibrationMode = 2;
                        CalibrationStatus = uFunctionStatus[1] > 0 ? true : false;
                    }
                    else if (uFunctionList == 3)
                    {
                        HealthMode = 1;
                        CalibrationMode = 2;
                        HealthStatus = uFunctionStatus[0] > 0 ? true : false;
                        CalibrationStatus = uFunctionStatus[1] > 0 ? true : false;
                    }
                    else
                    {
                        // In the branches above, a mode that isn't reported keeps the caller's
                        // value. Here both modes become 255, and the status refs stay unchanged.
                        HealthMode = 255;
                        CalibrationMode = 255;
                    }
                    return true;
                }

            }
            catch (ManagementException)
            {   
                return false;
            }

        }
        

    }

    internal class Program
    {


        /// <summary>
        /// The exit code is 0xff when the arguments match neither form, when a read fails, when the
        /// set call throws, or when SetStatus is neither 0 nor 1. Otherwise it is the packed read
        /// value or the set call's uReturn.
        /// </summary>
        static int Main(string[] args)
        {
            uint errcode = 0xff;
            if (args.Length >= 2 && args.GetValue(0).ToString()== "read")//Read Battery Extender status
            {
                uint batteryno = Convert.ToUInt32(args.GetValue(1).ToString());
                int HealthModeInt = 0, CalibrationModeInt = 0;
                bool HealthModeBool = false, CalibrationModeBool = false;
                uint getStatusErrorCode = 0x00;
                uint BatteryExtenderVaule = 0;
                //HealthModeInt=1:BatteryExtender,CalibrationModeInt=2:Calibration
                WMIManagementWMI oSydeVan = new WMIManagementWMI();
                // Passes 1 as the support query. A nonzero WMI error code is also treated as
                // failure, even though the method already returns false in that case.
                if (!oSydeVan.GetBatteryHealthControlStatus(batteryno, 1, ref getStatusErrorCode, ref HealthModeInt, ref CalibrationModeInt, ref HealthModeBool, ref CalibrationModeBool) || getStatusErrorCode > 0)
                {
                    return (int)errcode;
                }
                // The low nibble holds health and the high nibble calibration: 3 means supported
                // and on, 2 means supported and off, 0 means not reported. For example, health on
                // and calibration off gives 0x3 | 0x20 = 0x23, so the exit code is 35.
                if (HealthModeInt == 1)
                {
                    if (HealthModeBool == true)
                    {
                        BatteryExtenderVaule |= 0x3;
                    }
                    else 
                    {
                        BatteryExtenderVaule |= 0x2;
                    }
                }
                if (CalibrationModeInt == 2)
                {
                    if (CalibrationModeBool == true)
                    {
                        BatteryExtenderVaule |= 0x30;
                    }
                    else 
                    {
                        BatteryExtenderVaule |= 0x20;
                    }
                }
                return (int)BatteryExtenderVaule;
            }
            else if(args.Length >= 3){
                // Convert throws on non-numeric arguments, and nothing here catches it.
                uint batteryno = Convert.ToUInt32(args.GetValue(0).ToString());
                int FunctionMask = Convert.ToInt32(args.GetValue(1).ToString());
                int SetStatus= Convert.ToInt32(args.GetValue(2).ToString());
                WMIManagementWMI oSydeVan = new WMIManagementWMI();
                // Only 0 and 1 lead to a call; any other value leaves errcode at 0xff.
                if (SetStatus == 1)
                {
                    oSydeVan.WMISetBatteryHealthControlstatus(batteryno, FunctionMask, true, ref errcode);
                }
                if (SetStatus == 0)
                {
                    oSydeVan.WMISetBatteryHealthControlstatus(batteryno, FunctionMask, false, ref errcode);
                }
            }

            return (int)errcode;
        }
        
    }
   
}
