/*
 * Holds the single wrapper, which on construction creates the bus driver, two mouse drivers, the
 * headset and misc-control objects, builds the two ROM lookup tables and hooks the user
 * session-switch event. RegisterAllDriverEvents adds the driver event handlers and
 * UnRegisterAllDriverEvents takes them off; Dispose calls the latter and also removes the
 * session-switch hook. The other members are helpers on that shared state: switching every mode
 * off, retrying mouse calls after COM failures, probing with CheckHasMLGSensei and caching the
 * control mode, and reading versions, stored regions and wireless parameters. GetVersion,
 * WoWWirelessGetWirelessParams and WriteMacroTable call CheckBusDriverStateAllows before they
 * reach the bus driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BSteelLinkLib;
using ISSPlugin;
using Microsoft.Win32;
using Utilities;

namespace DriverCommunication
{
    public partial class BusDriverWrapper
    {
        /// <summary>
        /// Built once, when the class is first used. The constructor is private, so no other
        /// instance can be made from outside. An exception in the constructor surfaces as a
        /// TypeInitializationException.
        /// </summary>
        private static readonly BusDriverWrapper wrapper = new BusDriverWrapper();

        /// <summary>
        /// An Apex Raw with firmware in this range, both bounds inclusive, must be updated before a
        /// region can be chosen for it.
        /// </summary>
        private const uint APEX_RAW_MIN_FW_VERSION = 100;
        /// <summary>
        /// Firmware 100 and 112 lie in the range; 99 and 113 do not.
        /// </summary>
        private const uint APEX_RAW_MAX_FW_VERSION = 112;

        /// <summary>
        /// The calling program stores the region chosen for each keyboard under this key of the
        /// current user.
        /// </summary>
        private const string regionSettingsKey = @"Software\DriverCommunication";

        /// <summary>
        /// Code passed to ExecuteCodeUsingLock on this instance runs one caller at a time. It is a
        /// C# lock, so the same thread can enter again from inside, and an exception releases it.
        /// </summary>
        private readonly MutexLock mutexLock = new MutexLock();

        private OnExternalExitRequestHandler externalExitRequest;
        private RequestRegionInputHandler requestRegionInput;
        private EventHandler requestApexRawFWUpdate;
        private LayerChangedHandler layerChanged;
        private OnSSENotificationHandler apexKeyboardFailed;
        private EventHandler<BusDriverStateEventArgs> busDriverStateChanged;
        private ConnectEventHandler internalConnect;
        private MesureKeyEventHandler internalMesureKey;

        public event MesureMouseEventHandler OnMesureMouse;
        public event MesureFreeEventHandler OnMesureFree;

        private BusDriverWrapper()
        {
            busDriver = new BusDriver();
            senseiMouseDriver = new SenseiMouse();
            mlgMouseDriver = new SenseiMouse();
            headset = new D3Headset();
            miscControl = new MiscControl();
            oldRomNewRom = new Dictionary<string, RomFILE>();
            // Swaps key and value of each pair that MakeTranslationTable returns. ToDictionary
            // throws ArgumentException if two pairs share a value, and that would stop the static
            // instance from being built.
            newRomOldRom = MakeTranslationTable(oldRomNewRom).ToDictionary(p => p.Value, p => p.Key);
            emptyGuid = Guid.Empty;
            // SystemEvents holds this handler in a static event, which keeps the wrapper reachable
            // until Dispose removes it.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        }

        public void Dispose()
        {
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            UnRegisterAllDriverEvents();
        }

        #region Driver events
        private void RegisterAllDriverEvents()
        {
            busDriver.Connect += busDriver_Connect;
            busDriver.RecordKey += busDriver_RecordKey;
            busDriver.MesureKey += busDriver_MesureKey;
            busDriver.MesureMouse += busDriver_MesureMouse;
            busDriver.MesureFree += busDriver_MesureFree;
            busDriver.HIDKeyboard += busDriver_HIDKeyboard;
            busDriver.ZBoardKeyset += busDriver_ZBoardKeyset;
            busDriver.ActionEvent += busDriver_ActionEvent;
            headset.Connect += headset_Connect;
            miscControl.QuitProgram += miscControl_QuitProgram;
        }

        /// <summary>
        /// This must take off exactly the handlers RegisterAllDriverEvents adds. A handler added
        /// there but missing here stays attached after Dispose.
        /// </summary>
        private void UnRegisterAllDriverEvents()
        {
            busDriver.Connect -= busDriver_Connect;
            busDriver.RecordKey -= busDriver_RecordKey;
            busDriver.MesureKey -= busDriver_MesureKey;
            busDriver.MesureMouse -= busDriver_MesureMouse;
            busDriver.MesureFree -= busDriver_MesureFree;
            busDriver.HIDKeyboard -= busDriver_HIDKeyboard;
            busDriver.ZBoardKeyset -= busDriver_ZBoardKeyset;
            busDriver.ActionEvent -= busDriver_ActionEvent;
            headset.Connect -= headset_Connect;
            miscControl.QuitProgram -= miscControl_QuitProgram;
        }

        private void WrapInIgnoreHeadsetConnect(Action action)
        {
            // The flag is true only while the action runs; finally clears it even when the action
            // throws.
            ignoreHeadsetConnect = true;
            try
            {
                action();
            }
            finally
            {
                ignoreHeadsetConnect = false;
            }
        }
        #endregion

        private void TurnOffAllModes()
        {
            // The record, ZBoard and KKD modes are switched off in that order, and then measure
            // mode is switched off per device through RunAction.
            SetRecordMode(false, false, true);
            SetZBordMode(false);
            SetKKDMode(false);
            RunAction(delegate(string hardwareID, uint deviceID)
            {
                SetMesureMode(deviceID, false);
            });
        }

        /// <summary>
        /// Registers a device that is already attached when the driver opens, as a connect does.
        /// </summary>
        private void BusDriverWrapper_BusDriverWrapper_ZDeviceArrival(string hardwareID, uint deviceID)
        {
            UpdateConnectionsAndVersions((int)deviceID, true);
            // Device gets the product number only. HID\VID_1038&PID_1361&MI_00 gives 0x1361, which
            // is 4961; an ID with neither PID_ nor PNP digits gives -1.
            FireConnectEvent((int)deviceID, true, new DeviceHID(hardwareID).Pid);
        }

        private void D3SaveClickCount()
        {
            RunAction(delegate(string hardwareID, uint deviceID)
            {
                // Only the product that DeviceIsD3 matches saves its click count; all other
                // devices, the headset product included, are passed over.
                if (DeviceIsD3(new DeviceHID(hardwareID)))
                {
                    LogWriter.LogSystem("D3SaveClickCount");
                    busDriver.D3SaveClickCount(deviceID);
                }
            });
        }

        #region Sensei retries
        /// <summary>
        /// The two wrappers differ only in which mouse object is closed before a retry.
        /// </summary>
        private void RetryIfCommProblemSensei(int retryCount, Action action)
        {
            RetryIfCommProblem(senseiMouseDriver, retryCount, action);
        }

        private void RetryIfCommProblemMLG(int retryCount, Action action)
        {
            RetryIfCommProblem(mlgMouseDriver, retryCount, action);
        }

        /// <summary>
        /// Runs the action again after a COM failure, closing the mouse first, up to maxUSBRetries
        /// times. The failure past that is rethrown.
        /// </summary>
        private void RetryIfCommProblem(SenseiMouse mouse, int retryCount, Action action)
        {
            try
            {
                action();
            }
            catch (COMException ex)
            {
                LogWriter.LogSystem(ex.ToString());
                // Callers start with retryCount 0, so the action runs at most maxUSBRetries + 1
                // times. With maxUSBRetries 2 it fails at counts 0, 1 and 2, and the third failure
                // is rethrown with its stack kept. Exceptions other than COMException leave at
                // once, with no close and no retry.
                if (retryCount >= maxUSBRetries)
                    throw;
                Thread.Sleep(retryDelayOnSenseiError);
                LogWriter.LogSystem("X2Close");
                // The mouse is closed before the next try, so an action that opens it first, as
                // the one in CheckHasMLGSensei does, starts from a closed mouse. If X2Close
                // throws, that exception ends the retries.
                mouse.X2Close();
                RetryIfCommProblem(mouse, retryCount + 1, action);
            }
        }
        #endregion

        #region MLG Sensei
        /// <summary>
        /// The MLG twin of CheckHasSensei.
        /// </summary>
        public void CheckHasMLGSensei()
        {
            // Reset before the scan, so the flag tells only whether a matching device is attached
            // now.
            hasMLGSensei = false;
            RunAction(delegate(string hardwareID, uint deviceID)
            {
                if (DeviceIsMLGSensei(new DeviceHID(hardwareID)))
                {
                    hasMLGSensei = true;
                }
            });

            if (hasMLGSensei)
            {
                // The whole open, mode set and close is retried after a COM failure from X2Open or
                // X2Close, since MLGSetDriverControlMode catches its own exceptions. When the
                // cached mode is already true, no mode is sent and the mouse is only opened and
                // closed.
                RetryIfCommProblemMLG(0, () =>
                    {
                        LogWriter.LogSystem("CheckHasMLGSensei");
                        mlgMouseDriver.X2Open(BusDriverWrapper.MLG_SENSEI_ID);
                        MLGSetDriverControlMode(true, false);
                        mlgMouseDriver.X2Close();
                    });
            }
        }

        /// <summary>
        /// The MLG twin of X2SetDriverControlMode.
        /// </summary>
        public void MLGSetDriverControlMode(bool state, bool force)
        {
            // Sends nothing when the cached mode already equals state, unless force is set. With
            // no MLG Sensei found, the mode is only cached. Any exception from the device returns
            // before caching, so a later call with the same state tries again.
            if (mlgSenseiDriverControlMode != state || force)
            {
                if (hasMLGSensei)
                {
                    try
                    {
                        LogWriter.LogSystem("SetDriverControlMode");
                        mlgMouseDriver.SetDriverControlMode(state);
                    }
                    catch
                    {
                        return;
                    }
                }

                mlgSenseiDriverControlMode = state;
            }
        }
        #endregion

        #region Versions and settings
        /// <summary>
        /// Reads a ZBoard V2's hardware version (byte1) and firmware version (byte2) and stores them.
        /// </summary>
        private void GetVersion(uint ID, out uint byte1, out uint byte2)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("GetZboard2Version");
            busDriver.GetZboard2Version(ID, out byte1, out byte2);
            // hwVersions and swVersions are keyed by device ID, and each read overwrites the
            // earlier values for that ID.
            hwVersions[ID] = byte1;
            swVersions[ID] = byte2;
        }

        private int GetApexRawRegionID()
        {
            return GetStoredRegion("ApexRawRegionID");
        }

        private int GetApexRegionID()
        {
            return GetStoredRegion("ApexRegionID");
        }

        /// <summary>
        /// 0 where no region is stored yet.
        /// </summary>
        private static int GetStoredRegion(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regionSettingsKey))
            {
                // OpenSubKey opens the key read-only and gives null when it is missing. A missing
                // value falls back to 0 through the GetValue default. A stored string such as "3"
                // converts to 3, while non-numeric text throws FormatException.
                return key == null ? 0 : Convert.ToInt32(key.GetValue(name, 0));
            }
        }

        private void WoWWirelessGetWirelessParams(ref int channel, ref int speed)
        {
            // The first device of either wireless kind answers, and then the loop returns. With
            // none attached, channel and speed keep the values the caller passed in, since they
            // are ref parameters.
            foreach (KeyValuePair<uint, string> hwID in hwIDs)
            {
                var deviceHID = new DeviceHID(hwID.Value);
                if (DeviceIsWoWWireless(deviceHID) || DeviceIsWoWWirelessBase(deviceHID))
                {
                    CheckBusDriverStateAllows();
                    LogWriter.LogSystem("WoWWirelessGetWirelessParams");
                    busDriver.WoWWirelessGetWirelessParams(hwID.Key, out channel, out speed);
                    return;
                }
            }
        }
        #endregion

        private void WriteMacroTable(uint handle, Guid[] table)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("WriteMacroTable");
            busDriver.WriteMacroTable(handle, table);
        }
    }
}
