/*
 * Scans every device known to the Windows setup API, across all classes, for a hardware ID whose
 * vendor, subsystem vendor and subsystem device fields match fixed values. It stops at the first
 * such device whose devnode status can be read, removes it only if its description lacks "NVIDIA",
 * and then asks Plug and Play to re-enumerate from the root node. NVFix drives the scan: it builds
 * one device information set, walks it by index with SetupDiEnumDeviceInfo, reads string
 * properties through GetStringPropertyForDevice and frees the set in a finally block. CheckError
 * turns a nonzero Win32 error into an ApplicationException, so a failed enumeration step ends the
 * run. RemoveIntelNetworkDevice repeats the same walk for network-class devices, using a substring
 * match on the hardware IDs.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;

namespace DGPUFix
{
    internal static class Program
    {
        /// <summary>
        /// Flags for SetupDiGetClassDevsW; both calls below pass DIGCF_ALLCLASSES alone.
        /// </summary>
        const uint DIGCF_DEFAULT = 0x00000001;
        const uint DIGCF_PRESENT = 0x00000002;
        const uint DIGCF_ALLCLASSES = 0x00000004;
        const uint DIGCF_PROFILE = 0x00000008;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// Win32 error codes compared with Marshal.GetLastWin32Error: ERROR_NO_MORE_ITEMS ends
        /// enumeration, and ERROR_INVALID_DATA marks a device that lacks the requested property.
        /// </summary>
        const uint ERROR_INVALID_DATA = 13;
        const uint ERROR_NO_MORE_ITEMS = 259;
        const uint ERROR_ELEMENT_NOT_FOUND = 1168;

        const uint DIF_PROPERTYCHANGE = 0x00000012;

        const int CR_SUCCESS = 0x00000000;

        const int DeviceFailed = 0;
        const int DeviceDisabled = 1;
        const int DeviceStopping = 2;
        const int DeviceRunning = 3;
        const int DeviceProblem = 4;

        const int DN_HAS_PROBLEM = 0x00000400;
        const int CM_PROB_DISABLED = 0x00000016;
        const int DN_PRIVATE_PROBLEM = 0x00008000;
        const int DN_STARTED = 0x00000008;
        const int CM_LOCATE_DEVNODE_NORMAL = 0x00000000;

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public uint lpData;
        }

        /// <summary>
        /// Setup class GUIDs; of these, only Net is compared, against SP_DEVINFO_DATA.classGuid in
        /// RemoveIntelNetworkDevice.
        /// </summary>
        static System.Guid ComPort = new System.Guid("4d36e978-e325-11ce-bfc1-08002be10318");
        static System.Guid USB = new System.Guid("36fc9e60-c465-11cf-8056-444553540000");
        static System.Guid Sensor = new System.Guid("5175d334-c371-4806-b3ba-71fd53c9258d");
        static System.Guid Net = new System.Guid("4D36E972-E325-11CE-BFC1-08002BE10318");
        static System.Guid CDROM = new System.Guid("4D36E965-E325-11CE-BFC1-08002BE10318");
        static System.Guid DiskDrive = new System.Guid("4D36E967-E325-11CE-BFC1-08002BE10318");
        static System.Guid Display = new System.Guid("4D36E968-E325-11CE-BFC1-08002BE10318");
        static System.Guid FDC = new System.Guid("4D36E969-E325-11CE-BFC1-08002BE10318");
        static System.Guid FloppyDisk = new System.Guid("4D36E980-E325-11CE-BFC1-08002BE10318");
        static System.Guid HDC = new System.Guid("4D36E96A-E325-11CE-BFC1-08002BE10318");
        static System.Guid HIDClass = new System.Guid("745A17A0-74D3-11D0-B6FE-00A0C90F57DA");
        static System.Guid IEEE1394 = new System.Guid("6BDD1FC1-810F-11D0-BEC7-08002BE2092F");
        static System.Guid Image = new System.Guid("6BDD1FC6-810F-11D0-BEC7-08002BE2092F");
        static System.Guid Keyboard = new System.Guid("4D36E96B-E325-11CE-BFC1-08002BE10318");
        static System.Guid Modem = new System.Guid("4D36E96D-E325-11CE-BFC1-08002BE10318");
        static System.Guid Mouse = new System.Guid("4D36E96F-E325-11CE-BFC1-08002BE10318");
        static System.Guid Media = new System.Guid("4D36E96C-E325-11CE-BFC1-08002BE10318");
        static System.Guid Ports = new System.Guid("4D36E978-E325-11CE-BFC1-08002BE10318");
        static System.Guid SCSIAdapter = new System.Guid("4D36E97B-E325-11CE-BFC1-08002BE10318");
        static System.Guid System = new System.Guid("4D36E97D-E325-11CE-BFC1-08002BE10318");

        static string VID = null;
        static string PID = null;
        static string Device = null;






        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);
        

        public enum SPDRP
        {
            SPDRP_DEVICEDESC = 0,
            SPDRP_HARDWAREID = 1,
            SPDRP_COMPATIBLEIDS = 2,
            SPDRP_UNUSED0 = 3,
            SPDRP_SERVICE = 4,
            SPDRP_UNUSED1 = 5,
            SPDRP_UNUSED2 = 6,
            SPDRP_CLASS = 7,
            SPDRP_CLASSGUID = 8,
            SPDRP_DRIVER = 9,
            SPDRP_CONFIGFLAGS = 10,
            SPDRP_MFG = 11,
            SPDRP_FRIENDLYNAME = 12,
            SPDRP_LOCATION_INFORMATION = 13,
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 14,
            SPDRP_CAPABILITIES = 15,
            SPDRP_UI_NUMBER = 16,
            SPDRP_UPPERFILTERS = 17,
            SPDRP_LOWERFILTERS = 18,
            SPDRP_BUSTYPEGUID = 19,
            SPDRP_LEGACYBUSTYPE = 20,
            SPDRP_BUSNUMBER = 21,
            SPDRP_ENUMERATOR_NAME = 22,
            SPDRP_SECURITY = 23,
            SPDRP_SECURITY_SDS = 24,
            SPDRP_DEVTYPE = 25,
            SPDRP_EXCLUSIVE = 26,
            SPDRP_CHARACTERISTICS = 27,
            SPDRP_ADDRESS = 28,
            SPDRP_UI_NUMBER_DESC_FORMAT = 29,
            SPDRP_DEVICE_POWER_DATA = 30,
            SPDRP_REMOVAL_POLICY = 31,
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 32,
            SPDRP_REMOVAL_POLICY_OVERRIDE = 33,
            SPDRP_INSTALL_STATE = 34,
            SPDRP_LOCATION_PATHS = 35,
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public uint InstallFunction;
        }

        /// <summary>
        /// cbSize must hold the marshaled size of this struct before it is passed in, and devInst
        /// is the devnode handle later given to CM_Get_DevNode_Status. Because of the IntPtr field,
        /// the size depends on process bitness, so it is computed with Marshal.SizeOf rather than
        /// written as a constant.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public System.Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }
        internal enum Scopes
        {
            Global = 0x00000001,
            ConfigSpecific = 0x00000002,
            ConfigGeneral = 0x00000004
        }
        internal enum StateChangeAction
        {
            Enable = 0x00000001,
            Disable = 0x00000002,
            PropChange = 0x00000003,
            Start = 0x00000004,
            Stop = 0x00000005,
        }
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData, [In] ref SP_PROPCHANGE_PARAMS classInstallParams, uint ClassInstallParamsSize);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(
            [In] ref System.Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPWStr)] string Enumerator,
            IntPtr parent,
            uint flags
        );
        [DllImport("setupapi.dll", EntryPoint = "SetupDiChangeState", SetLastError = true)]
        private static extern bool SetupDiChangeState(
            IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData
        );
        [DllImport("setupapi.dll", EntryPoint = "SetupDiRemoveDevice", SetLastError = true)]
        private static extern bool SetupDiRemoveDevice(
            IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData
        );
        /// <summary>
        /// The caller supplies the buffer and its size; RequiredSize receives the number of bytes
        /// written, or the number needed when the buffer is too small.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(
            IntPtr DeviceInfoSet,
            [In] ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            IntPtr PropertyBuffer,
            uint PropertyBufferSize,
            [In, Out] ref uint RequiredSize
        );
        /// <summary>
        /// Returns CR_SUCCESS (0) and fills the status flags and problem number; this code uses
        /// only the return value, as a gate.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "CM_Get_DevNode_Status", SetLastError = true)]
        private static extern int CM_Get_DevNode_Status(
            ref int pulStatus,
            ref int pulProblemNumber,
            uint dnDevInst,
            int ulFlags
        );

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        static extern int SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retStr, int bufferSize, string filePath);


        /// <summary>
        /// Sets up WinForms rendering defaults but opens no window; it runs NVFix once and discards
        /// its return code.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            NVFix();
        }
        #region NVFix
        /// <summary>
        /// Returns 99 when enumeration ends with no match. It returns 999 once a matching device
        /// with a readable devnode status is found, whether or not that device was removed.
        /// Exceptions from CheckError propagate after the finally block destroys the set.
        /// </summary>
        private static int NVFix()
        {
            int returnValue;
            Guid NullGuid = Guid.Empty;

            IntPtr deviceInfoSet = IntPtr.Zero;

            try
            {
                // A null class GUID plus DIGCF_ALLCLASSES yields devices of every class; without
                // DIGCF_PRESENT, devices not currently attached are included too.
                deviceInfoSet = SetupDiGetClassDevsW(ref NullGuid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;
                for (;; i++)
                {
                    // The BOOL result is ignored and the end of the list is detected from the last
                    // error. That check comes before CheckError so that ERROR_NO_MORE_ITEMS ends
                    // the loop instead of throwing.
                    SetupDiEnumDeviceInfo(deviceInfoSet, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        returnValue = 99;
                        break;
                    }
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    string hardwareIds = null;
                    // Exceptions from the lookup are swallowed, so hardwareIds stays null and the
                    // device is skipped.
                    try
                    {
                        hardwareIds = GetStringPropertyForDevice(deviceInfoSet, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                    }
                    catch { }
                    // The multi-string property is decoded as one string, so these offsets fall in
                    // the first ID, laid out as PCI\VEN_vvvv&DEV_dddd&SUBSYS_ssssyyyy&REV_rr:
                    // offset 8 is vvvv, 29 is ssss and 33 is yyyy. For
                    // PCI\VEN_AAAA&DEV_BBBB&SUBSYS_CCCCDDDD the checks read AAAA and DDDD here and
                    // CCCC below.
                    if (hardwareIds != null && hardwareIds.Substring(8, 4) == "10DE" && hardwareIds.Substring(33, 4) == "1558")
                    {
                        // DEVID holds the first four subsystem digits, not the DEV_ field, and is
                        // matched against a fixed list of values.
                        String DEVID = hardwareIds.Substring(29, 4);
                        if (DEVID == "6541" || DEVID == "6781" ||
                            DEVID == "6542" || DEVID == "6782" ||
                            DEVID == "1501" || DEVID == "1502" ||
                            DEVID == "1503" || DEVID == "1504" ||
                            DEVID == "1701" || DEVID == "1702" ||
                            DEVID == "1703" || DEVID == "1704" ||
                            DEVID == "6A01" || DEVID == "6A02" ||
                            DEVID == "6B01" || DEVID == "6B02" ||
                            DEVID == "6A03" || DEVID == "6A04" ||
                            DEVID == "6B03" || DEVID == "6B04" ||
                            DEVID == "65A1" || DEVID == "65A2" ||
                            DEVID == "65A3" || DEVID == "65A4" ||
                            DEVID == "67A1" || DEVID == "67A2" ||
                            DEVID == "67A3" || DEVID == "67A4"
                            ) {
                            int devFlags = 0;
                            int devProblem = 0;
                            // Only devices whose devnode status reads successfully go further; any
                            // other return lets the scan move on to the next index.
                            if (CM_Get_DevNode_Status(ref devFlags, ref devProblem, devdata.devInst, 0) == CR_SUCCESS)
                            {
                                try
                                {
                                    // The same variable now receives the device description; if
                                    // this read throws, it keeps the hardware-ID text instead.
                                    hardwareIds = GetStringPropertyForDevice(deviceInfoSet, devdata, (uint)SPDRP.SPDRP_DEVICEDESC);
                                }
                                catch { }
                                // The case-sensitive test leaves a device whose description
                                // contains "NVIDIA" in place. Otherwise the device is removed, and
                                // after a two-second pause the whole tree is re-enumerated so Plug
                                // and Play can detect the hardware again. The result of the
                                // removal is not checked.
                                if (!hardwareIds.Contains("NVIDIA"))
                                {
                                    SetupDiRemoveDevice(deviceInfoSet, ref devdata);
                                    Thread.Sleep(2000);
                                    ScanForHardwareChanges();
                                }
                                // The loop stops at the first gated match either way, so at most
                                // one device is removed per run.
                                returnValue = 999;
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including exceptions thrown by CheckError, so the set
                // is always released once it is created.
                if (deviceInfoSet != IntPtr.Zero) SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            return returnValue;
        }
        #endregion
        #region RemoveIntelNetworkDevice
        /// <summary>
        /// Walks the same all-class set, but only devices whose classGuid equals Net are examined.
        /// It removes the first one whose hardware IDs contain either of two fixed PCI
        /// vendor/device strings and whose devnode status reads successfully, returning 999; it
        /// returns 99 when the list ends. Contains searches every ID in the multi-string, unlike
        /// the fixed offsets in NVFix, and no rescan follows the removal.
        /// </summary>
        private static int RemoveIntelNetworkDevice()
        {
            int returnValue;
            Guid NullGuid = Guid.Empty;
            IntPtr deviceInfoSet = IntPtr.Zero;

            try
            {
                deviceInfoSet = SetupDiGetClassDevsW(ref NullGuid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;
                for (; ; i++)
                {
                    SetupDiEnumDeviceInfo(deviceInfoSet, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        returnValue = 99;
                        break;
                    }

                    CheckError("SetupDiEnumDeviceInfo", -1);

                    if (devdata.classGuid == Net)
                    {
                        string hardwareIds = null;
                        try
                        {
                            hardwareIds = GetStringPropertyForDevice(deviceInfoSet, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        }
                        catch { }
                        if (hardwareIds != null)
                        {
                            if (hardwareIds.Contains(@"PCI\VEN_8086&DEV_15B7") || hardwareIds.Contains(@"PCI\VEN_8086&DEV_15B8"))
                            {
                                int devFlags = 0;
                                int devProblem = 0;
                                if (CM_Get_DevNode_Status(ref devFlags, ref devProblem, devdata.devInst, 0) == CR_SUCCESS)
                                {
                                    SetupDiRemoveDevice(deviceInfoSet, ref devdata);
                                    returnValue = 999;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (deviceInfoSet != IntPtr.Zero) SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            return returnValue;
        }
        #endregion
        #region CheckError
        /// <summary>
        /// A lasterror of -1 means read the current Win32 error; any other value is used as the
        /// code itself. Zero passes, and anything else throws with the code and step name; for
        /// example, CheckError("x", 122) throws "Error disabling hardware device (Code 122): x",
        /// whatever the step was.
        /// </summary>
        private static void CheckError(string message, int lasterror = -1)
        {
            int errorCode = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (errorCode != 0) throw new ApplicationException(string.Format("Error disabling hardware device (Code {0}): {1}", errorCode, message));
        }
        #endregion
        #region GetStringPropertyForDevice
        /// <summary>
        /// Reads one registry property into a fixed 512-byte unmanaged buffer and decodes it as
        /// UTF-16. It returns null when the device lacks the property (ERROR_INVALID_DATA), and
        /// other nonzero errors throw through CheckError. A property longer than the buffer makes
        /// the call fail for lack of space, which also throws.
        /// </summary>
        private static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
        {
            uint expectedLength = 0, proptype;

            IntPtr ptrBuf = IntPtr.Zero;

            try
            {
                // 512 bytes hold 256 UTF-16 characters, counting the null after each string of a
                // multi-string and the final extra null.
                uint buffersize = 512;

                ptrBuf = Marshal.AllocHGlobal((int)buffersize);



                expectedLength = 0;

                SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out proptype, ptrBuf, buffersize, ref expectedLength);



                // Read straight after the call, before any other interop call can overwrite the
                // thread's last error.
                var lasterror = Marshal.GetLastWin32Error();

                if (lasterror == ERROR_INVALID_DATA) return null;

                CheckError("SetupDiGetDeviceProperty", lasterror);

                // Only the byte count reported by the call is copied; for example, 76 bytes yield
                // 38 characters. Embedded and trailing '\0' characters stay in the returned
                // string, which is why fixed offsets and Contains still reach the first ID.
                byte[] buffer = new byte[(int)expectedLength];

                Marshal.Copy(ptrBuf, buffer, 0, (int)expectedLength);

                return Encoding.Unicode.GetString(buffer);
            }
            finally
            {
                // Freed in finally, so an exception from CheckError does not leak the unmanaged
                // buffer.
                if (ptrBuf != IntPtr.Zero) Marshal.FreeHGlobal(ptrBuf);
            }
        }
        #endregion

        [DllImport(@"DataAddress.dll", EntryPoint = "DataAddress")]
        private extern static UInt32 DataAddress(IntPtr data1);

        [DllImport("cfgmgr32.dll")]
        public extern static uint CM_Locate_DevNode(ref uint DevInst, string pDeviceID, uint Flags);

        [DllImport("cfgmgr32.dll", SetLastError = true)]
        public extern static uint CM_Reenumerate_DevNode(uint DevInst, uint Flags);

        /// <summary>
        /// Locates the root devnode (a null device ID with normal flags) and asks cfgmgr32 to
        /// re-enumerate it, which rescans the devices below it. Returns 0 on success, -1 if the
        /// locate step fails and -2 if re-enumeration fails; NVFix ignores this result.
        /// </summary>
        private static int ScanForHardwareChanges()
        {
            uint DeviceNodeHandle = 0;
            uint ret = CM_Locate_DevNode(ref DeviceNodeHandle, null, CM_LOCATE_DEVNODE_NORMAL);
            if (ret != CR_SUCCESS)
            {
                return -1;
            }
            uint ret2 = CM_Reenumerate_DevNode(DeviceNodeHandle, 0);
            if (ret2 != CR_SUCCESS)
            {
                return -2;
            }
            return 0;
        }
    }
}
