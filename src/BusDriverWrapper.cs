/*
 * Wraps the COM bus driver, Sensei mouse driver and headset objects behind one class. It opens
 * them in a fixed order, tracks whether driver events are hooked up, and passes driver callbacks
 * on to its own events. Most device work goes through RunAction, which lists the attached devices,
 * skips invalid hardware IDs and hands each device ID to a delegate; record mode, ZBoard mode, KKD
 * mode and the Sensei check all use it. CheckBusDriverStateAllows guards driver calls on the
 * busDriverState flag: session switch events turn that flag off and on, and Initialize bypasses it
 * while it resets modes before connecting. Raw keyboard callbacks are turned into HID usages and
 * de-duplicated before they are recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BSteelLinkLib;
using System.Runtime.InteropServices;
using Utilities;
using ISSPlugin;
using System.ServiceModel;
using Microsoft.Win32;
using Localization;

namespace DriverCommunication
{
    public partial class BusDriverWrapper : ISSDriverWrapper, IDisposable
    {
        /// <summary>
        /// Firmware and hardware values that a ZboardV2 is compared against; keep them in step with
        /// the device constants checks.
        /// </summary>
        public const uint ZboardV2_32k = 101;
        public const uint ZboardV2_64k = 102;
        public const uint ZboardV2SupportedFirmware = 115;
        public const uint ZboardV2SupportedHardware = 102;
        /// <summary>
        /// Three layers of eight actions give 3 * 8 = 24 slots, which matches
        /// maxNumberOfFunctionKeys below; CountIndexFromLayer depends on this product.
        /// </summary>
        private const int numberOfLayers = 3;
        private const int numberOrActionsPerLayer = 8;

        /// <summary>
        /// Integer PIDs compared against DeviceHID.Pid and devicePID values; SenseiPid has the same
        /// value as SENSEI_ID.
        /// </summary>
        public const int ZBoardPidDec = 0x00000100;
        public const int ZBoardV2PidDec = 0x00001100;
        public const int SenseiPid = 0x00001361;
        public const int VoicePid = 0x00009999;
        public const int Default_VID = 0x00001038;

        private const int maxNumberOfFunctionKeys = 24;

        private const uint SENSEI_ID = 0x1361;
        private const uint MLG_SENSEI_ID = 0x136B;

        // 300ms
        private const int retryDelayOnSenseiError = 300;
        private const int maxUSBRetries = 20;

        /// <summary>
        /// Holds the last keyset ID reported for each device ID, stored before any ROM translation
        /// is applied, so it keeps the raw value the driver sent.
        /// </summary>
        private readonly Dictionary<uint, uint> lastCoverID = new Dictionary<uint, uint>();

        #region Event handler
        /// <summary>
        /// Both measure handlers do nothing when no subscriber is attached, so driver callbacks are
        /// dropped silently instead of throwing.
        /// </summary>
        private void busDriver_MesureMouse(uint ID, int MoveX, int MoveY, int MoveW)
        {
            if (OnMesureMouse != null)
            {
                OnMesureMouse(ID, MoveX, MoveY, MoveW);
            }
        }

        private void busDriver_MesureFree(uint ID, int MoveX1, int MoveY1, int MoveX2, int MoveY2)
        {
            if (OnMesureFree != null)
            {
                OnMesureFree(ID, MoveX1, MoveY1, MoveX2, MoveY2);
            }
        }
        #endregion
        public const int X2NumberButtons = 7;
        #region Free control stuff

        /// <summary>
        /// Joystick type codes run from 0 to 3, with 0 meaning the type is not set.
        /// </summary>
        public const int FREE_JOYSTICK_TYPE_UNSPECIFIED = 0;
        public const int FREE_JOYSTICK_TYPE_FOUR_WAY_DIRECTIONAL = 1;
        public const int FREE_JOYSTICK_TYPE_EIGHT_WAY_DIRECTIONAL = 2;
        public const int FREE_JOYSTICK_TYPE_MOUSE = 3;

        // Hot spots are a sort of invisible button on a joystick. You map them to do
        // certain things such as hold directional keys down or go into mouse mode.
        // The "start" constants are the scancode to map the topmost hot spot to.
        // The following hotspots are clockwise from there.
        public const int FREE_HOTSPOT_LEFT_JOY_START = 40;
        /// <summary>
        /// Adding a direction offset below to a start value gives the hotspot scancode. For
        /// example, the right stick pointing down is 50 + FREE_HOTSPOT_JOY_DOWN (4) = 54, and the
        /// left stick up-left is 40 + 7 = 47.
        /// </summary>
        public const int FREE_HOTSPOT_RIGHT_JOY_START = 50;
        public const int FREE_HOTSPOT_JOY_UP = 0;
        public const int FREE_HOTSPOT_JOY_UP_RIGHT = 1;
        public const int FREE_HOTSPOT_JOY_RIGHT = 2;
        public const int FREE_HOTSPOT_JOY_DOWN_RIGHT = 3;
        public const int FREE_HOTSPOT_JOY_DOWN = 4;
        public const int FREE_HOTSPOT_JOY_DOWN_LEFT = 5;
        public const int FREE_HOTSPOT_JOY_LEFT = 6;
        public const int FREE_HOTSPOT_JOY_UP_LEFT = 7;

        // Mouse values are X and Y values from -128 to 127, inclusive.
        public const int FREE_MIN_INPUT_VALUE = -128;
        /// <summary>
        /// The range -128..127 holds 256 values, which is the range of a signed byte.
        /// </summary>
        public const int FREE_MAX_INPUT_VALUE = 127;

        // Joystick number. Used to specify against which joystick a bind is issued to.
        public const int FREE_JOYSTICK_NUM_LEFT = 1;
        public const int FREE_JOYSTICK_NUM_RIGHT = 2;

        #region Mouse acceleration modes

        /// <summary>
        /// Zero means no acceleration mode is set; the working modes are 1 to 4.
        /// </summary>
        public const int FREE_MOUSE_ACCELERATION_MODE_UNSET = 0;
        public const int FREE_MOUSE_ACCELERATION_MODE_SMOOTH = 1;
        public const int FREE_MOUSE_ACCELERATION_MODE_EASE_IN = 2;
        public const int FREE_MOUSE_ACCELERATION_MODE_EASE_OUT = 3;
        public const int FREE_MOUSE_ACCELERATION_MODE_INSTANT = 4;
        #endregion

        #endregion

        /// <summary>
        /// Always returns true, so any check on it always takes the enabled branch.
        /// </summary>
        static bool MlgSenseiEnabled
        {
            get
            {
                return true;
            }
        }

        #region Driver existence, connection
        /// <summary>
        /// The order matters. The boot mode check comes before Open, and the headset open is
        /// wrapped so its connect callback is ignored. TurnOffAllModes runs while busDriverState is
        /// still false, so the state guard is switched off around it. After that the connection is
        /// activated, the control mode caches are set, the arrival action runs for each device, and
        /// the Sensei check runs. Any exception is logged, the busDriver reference is dropped and
        /// false is returned; initializing is cleared on every path.
        /// </summary>
        protected bool Initialize()
        {
            try
            {
                if (busDriverConnectionOnce)
                    throw new Exception(new LString("{fcac0597-7503-4a8f-8067-a6c08bfa4a13}", "Driver already open").Translated);

                // Runs before Open, when busDriver may still be unset, in which case
                // CheckIfBootmodeDeviceExists returns false.
                keyboardInBootMode = CheckIfBootmodeDeviceExists();

                LogWriter.LogSystem("Open");

                ((IBusDriver)busDriver).Open();

                WrapInIgnoreHeadsetConnect(() =>
                    {
                        try
                        {
                            ((ID3Headset)headset).D3HOpen();
                            // The connection state is read in both branches, so a failed D3HOpen
                            // still records whether the headset reports itself connected.
                            isHeadsetConnected = ((ID3Headset)headset).IsConnected;
                        }
                        catch
                        {
                            isHeadsetConnected = ((ID3Headset)headset).IsConnected;
                        }
                    });

                // CheckBusDriverStateAllows would throw here because busDriverState is false until
                // AtivateDriverConnection runs; the finally restores the guard even if
                // TurnOffAllModes throws.
                ignoreDriverConnectionState = true;
                try
                {
                    TurnOffAllModes();
                }
                finally
                {
                    ignoreDriverConnectionState = false;
                }

                AtivateDriverConnection();

                // The caches are set to true before CheckHasSensei, so its non-forced
                // X2SetDriverControlMode(true, false) finds the cache already true and makes no
                // driver call in this path.
                senseiDriverControlMode = true;
                mlgSenseiDriverControlMode = true;

                RunAction(new DeviceAction(BusDriverWrapper_BusDriverWrapper_ZDeviceArrival));

                CheckHasSensei();

                return true;
            }
            catch (Exception ex)
            {
                LogWriter.LogSystem(ex.ToString());
                LogWriter.LogSystem("null");
                if (busDriver != null)
                {
                    // Clearing the field makes later calls that test busDriver for null, such as
                    // CheckIfBootmodeDeviceExists, treat the driver as absent.
                    busDriver = null;
                }

                return false;
            }
            finally
            {
                initializing = false;
            }

        }

        /// <summary>
        /// Does nothing if already connected. Event handlers are unregistered before they are
        /// registered, so a second activation after a deactivation never attaches them twice.
        /// Subscribers are told of the new state last.
        /// </summary>
        private void AtivateDriverConnection()
        {
            DebugOutput.Print("Driver connect");
            if (busDriverState)
            {
                DebugOutput.Print("Failed driver connect");
                return;
            }
            busDriverState = true;
            UnRegisterAllDriverEvents();
            RegisterAllDriverEvents();
            FireBusDriverStateChange();
        }

        /// <summary>
        /// The mirror of AtivateDriverConnection: it returns early if already disconnected,
        /// detaches the handlers and then raises the state change with false.
        /// </summary>
        private void DeactivateDriverConnection()
        {
            DebugOutput.Print("Driver disconnect");
            if (!busDriverState)
            {
                DebugOutput.Print("Failed driver disconnect");
                return;
            }
            busDriverState = false;
            UnRegisterAllDriverEvents();
            FireBusDriverStateChange();
        }

        /// <summary>
        /// Passes the current busDriverState in the event args, so the flag must be set before this
        /// is called.
        /// </summary>
        private void FireBusDriverStateChange()
        {
            if (busDriverStateChanged != null)
            {
                busDriverStateChanged(this, new BusDriverStateEventArgs(busDriverState));
            }
        }

        private void miscControl_QuitProgram()
        {
            if (externalExitRequest != null)
            {
                externalExitRequest();
            }
        }

        public static BusDriverWrapper BusDriverInstance
        {
            get
            {
                return BusDriverWrapper.wrapper;
            }
        }
        public static bool Initialized { get { return initialized; } }
        private static bool initialized = false;

        /// <summary>
        /// Can succeed only once per process; a second call throws. Every failure, including the
        /// open failure raised inside the try, is wrapped in a single outer exception with the
        /// cause as its inner exception. initialized stays false after a failure, so a later call
        /// is not rejected by the first check.
        /// </summary>
        public static bool InitializeBusDriver()
        {
            if (initialized)
                throw new Exception(new LString("{3ab8441c-5588-4afd-894f-cfb843992658}", "Bus driver already initialized").Translated);
            try
            {
                initialized = wrapper.Initialize();

                if (!initialized)
                    throw new Exception(new LString("{ca03279f-5c08-44e1-88d4-6a5c62afe798}", "Failed to open driver").Translated);


                return initialized;
            }
            catch (Exception ex)
            {
                throw new Exception(new LString("{fa00613f-a572-4d39-b73e-db900903c6d9}", "Error in InitializeBusDriver").Translated, ex);
            }
        }

        public bool KeyboardInBootMode { get { return keyboardInBootMode; } }

        bool keyboardInBootMode = false;

        private bool busDriverConnectionOnce = false;
        private bool initializing = false;
        BSteelLinkLib.BusDriver busDriver;
        readonly BSteelLinkLib.SenseiMouse senseiMouseDriver;
        readonly BSteelLinkLib.SenseiMouse mlgMouseDriver;
        BSteelLinkLib.D3Headset headset;

        readonly BSteelLinkLib.MiscControl miscControl;

        bool isHeadsetConnected = false;

        /// <summary>
        /// Events are dropped while ignoreHeadsetConnect is set, and isHeadsetConnected is not
        /// refreshed then. Otherwise the method acts only when the connection state changes. A
        /// DeviceID of "1210" (compared case-insensitively) updates _D3Connected and raises the D3
        /// headset SID change, "1211" clears _D3Connected and raises the Siberia Frost SID change,
        /// and any other ID clears the flag without raising an event.
        /// </summary>
        private void headset_Connect(uint DevicesNumber, string DeviceID)
        {
            if (ignoreHeadsetConnect)
                return;
            bool wasConected = isHeadsetConnected;
            isHeadsetConnected = ((ID3Headset)headset).IsConnected;

            if (wasConected != isHeadsetConnected)
            {
                if (DeviceID.Equals("1210", StringComparison.InvariantCultureIgnoreCase))
                {
                    _D3Connected = isHeadsetConnected;
                    FireNonIDDeviceeStateChange(zD3HeadsetPID.MakeHardwareSID(), wasConected, isHeadsetConnected);
                }
                else if (DeviceID.Equals("1211", StringComparison.InvariantCultureIgnoreCase))
                {
                    _D3Connected = false;
                    FireNonIDDeviceeStateChange(zSiberiaFrostHeadsetPID.MakeHardwareSID(), wasConected, isHeadsetConnected);
                }
                else
                {
                    _D3Connected = false;
                }
            }
        }

        bool _D3Connected = false;
        bool ignoreHeadsetConnect = false;

        /// <summary>
        /// Returns false rather than throwing when the driver object is not present.
        /// </summary>
        public bool CheckIfBootmodeDeviceExists()
        {
            if (busDriver == null)
                return false;
            LogWriter.LogSystem("CheckIfBootmodeDeviceExists");
            return busDriver.CheckIfBootmodeDeviceExists();
        }

        void FireNonIDDeviceeStateChange(string sid, bool oldState, bool newState)
        {
            if (OnNonIDDeviceStateChange != null)
            {
                OnNonIDDeviceStateChange(sid, oldState, newState);
            }
        }

        readonly Dictionary<uint, UInt32> newRomOldRom;
        readonly Dictionary<string, RomFILE> oldRomNewRom;

        /// <summary>
        /// Parses each key and each RomID as hexadecimal and maps the old ID to the new ID; for
        /// example a key "1F" with RomID "2A" adds 31 -&gt; 42. A string that is not valid hex
        /// throws FormatException. Two keys that parse to the same number (such as "0A" and "a")
        /// make Add throw ArgumentException.
        /// </summary>
        Dictionary<UInt32, UInt32> MakeTranslationTable(Dictionary<string, RomFILE> oldRomNewRom)
        {
            Dictionary<UInt32, UInt32> translations = new Dictionary<uint, uint>();
            foreach (string key in oldRomNewRom.Keys)
            {
                RomFILE f = oldRomNewRom[key];

                uint oldID = Convert.ToUInt32(key, 16);
                uint newID = Convert.ToUInt32(f.RomID, 16);

                translations.Add(oldID, newID);
            }

            return translations;
        }
        #endregion
        readonly Dictionary<uint, UInt32> hwVersions = new Dictionary<uint, uint>();
        readonly Dictionary<uint, UInt32> swVersions = new Dictionary<uint, uint>();
        readonly Dictionary<uint, string> hwIDs = new Dictionary<uint, string>();

        /// <summary>
        /// On console disconnect or logoff the click count is saved before the events are detached.
        /// On connect or logon the connection is activated first, because SetZBordMode needs
        /// busDriverState to be true; the cached ZBoard mode is then reapplied to the devices.
        /// </summary>
        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            DebugOutput.Print("System event:" + e.Reason);

            if (e.Reason == SessionSwitchReason.ConsoleDisconnect || e.Reason == SessionSwitchReason.SessionLogoff)
            {
                D3SaveClickCount();
                DeactivateDriverConnection();
            }

            if (e.Reason == SessionSwitchReason.ConsoleConnect || e.Reason == SessionSwitchReason.SessionLogon)
            {
                DebugOutput.Print("Driver connect");
                AtivateDriverConnection();
                SetZBordMode(CurrentZboardMode);
            }
        }


        #region BusDriver Impl.
        /// <summary>
        /// A key is passed to busDriver_RecordKey only on a change of state. A repeated press of a
        /// key already held is ignored, and so is a release of a key never seen pressed. The
        /// dictionary is locked because callbacks may overlap.
        /// </summary>
        private void busDriver_HIDKeyboard(uint Index, uint MakeCode, uint Flags, uint VKey, uint WindowMessage, uint ExtraInfo)
        {
            LogWriter.LogSystem(string.Format("Hid Keyboard:{0} {1} {2} {3} {4}", MakeCode, Flags, VKey, WindowMessage, ExtraInfo));

            uint id;
            uint usagePage;
            uint usageID;
            bool isPress;
            if (TranslateSCToHid(MakeCode, Flags, VKey, WindowMessage, ExtraInfo, out id, out usagePage, out usageID, out isPress))
            {
                ScanCodeToHIDTranslator.HIDCode key = new ScanCodeToHIDTranslator.HIDCode(usagePage, usageID);
                lock (hidKeysPressed)
                {
                    if (isPress)
                    {
                        if (hidKeysPressed.ContainsKey(key))
                            return;
                        hidKeysPressed[key] = 0;
                    }
                    else
                    {
                        if (!hidKeysPressed.ContainsKey(key))
                            return;
                        hidKeysPressed.Remove(key);
                    }
                }

                busDriver_RecordKey(id, usagePage, usageID, isPress);
            }
        }

        readonly Dictionary<ScanCodeToHIDTranslator.HIDCode, int> hidKeysPressed = new Dictionary<ScanCodeToHIDTranslator.HIDCode, int>();
        readonly List<byte> recordedSC = new List<byte>();
        readonly Dictionary<int, int> specialCaseTranslations = new Dictionary<int, int>();
        /// <summary>
        /// Builds up make codes in recordedSC until they form a known sequence. An odd Flags value
        /// means release: for example Flags 1 or 3 gives IsPress false, and 0 or 2 gives true. Once
        /// a key resolves, the buffer is cleared and the page and usage are returned with true. If
        /// nothing resolves, the buffer is kept only while it is still a valid prefix of a longer
        /// sequence, and false is returned. ID is always 0.
        /// </summary>
        private bool TranslateSCToHid(uint MakeCode, uint Flags, uint VKey, uint WindowMessage, uint ExtraInfo, out uint ID, out uint UsagePage, out uint UsageID, out bool IsPress)
        {
            ID = 0;
            UsagePage = 0;
            UsageID = 0;

            IsPress = !((Flags % 2) == 1);

            ScanCodeToHIDTranslator.HIDCode key = null;
            recordedSC.Add((byte)MakeCode);

            // When VKey is 0xFF the lookup is skipped, and only the specialCaseTranslations
            // fallback below can produce a key.
            if (VKey != 0xFF) //Bug in driver
                if (Flags >= 4 && MakeCode == 0x1D)
                {
                    key = new ScanCodeToHIDTranslator.HIDCode(0x07, 0x48);
                }
                else if (Flags >= 2)
                {
                    if (specialCaseTranslations.Keys.Contains((int)MakeCode))
                        key = new ScanCodeToHIDTranslator.HIDCode(0x07, (uint)specialCaseTranslations[(int)MakeCode]);
                    else
                        key = ScanCodeToHIDTranslator.Instance.GetHid(recordedSC);
                }
                else
                {
                    key = ScanCodeToHIDTranslator.Instance.GetHid(recordedSC);
                }

            // The special case table is also the fallback when the sequence lookup found nothing,
            // always on page 7.
            if (key == null && specialCaseTranslations.Keys.Contains((int)MakeCode))
                key = new ScanCodeToHIDTranslator.HIDCode(7, (uint)specialCaseTranslations[(int)MakeCode]);

            if (key == null)
            {
                if (!ScanCodeToHIDTranslator.Instance.IsValidStart(recordedSC))
                    recordedSC.Clear();
            }
            else
            {
                recordedSC.Clear();
                UsagePage = key.Page;
                UsageID = key.Hid;      
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Works on the integer PID. Only the Sensei and Voice PIDs return false; every other
        /// value, including unknown ones, returns true. DeviceIsUsingCovers below is narrower and
        /// matches only ZBoard V1 and V2.
        /// </summary>
        public static bool DeviceUsesCover(int devicePID)
        {
            if (devicePID == SenseiPid)
            {
                return false;
            }
            if (devicePID == VoicePid)
            {
                return false;
            }
            return true;
        }

        #region ZBoard recording
        public bool CurrentRecordMouse { get { return currentRecordMouse; } }
        public bool CurrentRecordMode { get { return currentRecordMode; } }
        bool currentZboardMode = false;
        bool currentRecordMode = false;
        bool currentRecordMouse = false;
        bool currentListenMode = false;
        public bool CurrentZboardMode { get { return currentZboardMode; } }


        bool changingZBoardMode = false;

        /// <summary>
        /// Reads all 3 * 8 = 24 slots, one driver call each, and adds them to device.Keys under
        /// fresh GUIDs. Calling it twice on the same object therefore adds the keys twice instead
        /// of replacing them.
        /// </summary>
        public SSShiftFunctionKeys ReadDeviceFunctionKeys(uint ID, SSShiftFunctionKeys device)
        {
            for (int layer = 0; layer < BusDriverWrapper.numberOfLayers; layer++)
            {
                for (int keyNr = 0; keyNr < BusDriverWrapper.numberOrActionsPerLayer; keyNr++)
                {
                    List<ActionMemmory.FunctionKeyAction> keyData = ReadDeviceLayerActionFunctionKeys(ID, layer, keyNr);
                    SSShiftDeviceFunctionKeyID kid = new SSShiftDeviceFunctionKeyID(keyNr, layer, ID);
                    device.Keys.Add(Guid.NewGuid(), new SSShiftFunctionKey(kid.ID, keyData));
                }
            }
            return device;
        }

        /// <summary>
        /// A reply that is not a ushort array gives an empty action list instead of an error.
        /// </summary>
        private List<ActionMemmory.FunctionKeyAction> ReadDeviceLayerActionFunctionKeys(uint ID, int layer, int keyNr)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ReadZboard2FunctionKey");
            object output;
            busDriver.ReadZboard2FunctionKey(ID, CountIndexFromLayer(layer, keyNr), out output);
            if (output is ushort[])
            {
                return ActionMemmory.ParseSignleSlot((ushort[])output);
            }
            return new List<ActionMemmory.FunctionKeyAction>();
        }


        /// <summary>
        /// Flattens layer and action into a slot number, for example layer 1, action 3 -&gt; 1 * 8
        /// + 3 = 11, and layer 2, action 7 -&gt; 23. Values above 24 throw.
        /// </summary>
        private int CountIndexFromLayer(int layer, int action)
        {
            int retVal = (layer * BusDriverWrapper.numberOrActionsPerLayer) + action;
            if (retVal > maxNumberOfFunctionKeys)
                throw new Exception(new LString("ef85e85d-f653-4450-b98a-4bb2cad955ce", "Invalid address").Translated);
            return retVal % maxNumberOfFunctionKeys;
        }

        #endregion

        #region RunAction
        /// <summary>
        /// Lists devices on each call, so the delegate sees only the devices attached at that
        /// moment. A device whose hardware ID fails DeviceHID.IsValidHID is logged and skipped, and
        /// the delegate gets the hardware ID together with the driver's device ID.
        /// </summary>
        public void RunAction(DeviceAction action)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("EnumerateDevices");
            uint deviceCount = busDriver.EnumerateDevices();
            for (uint x = 0; x < deviceCount; x++)
            {
                uint deviceID = busDriver.GetDeviceID(x);
                LogWriter.LogSystem("GetHardwareID");
                string hardwareID = GetHardwareID(deviceID);
                if (!DeviceHID.IsValidHID(hardwareID))
                {
                    LogWriter.LogSystem(string.Format("Invalid hardware ID:\"{0}\"", hardwareID));
                    continue;
                }

                action(hardwareID, deviceID);
            }
        }

        private volatile bool busDriverState = false;
        private readonly Guid emptyGuid;
        private readonly Guid newGuid;

        /// <summary>
        /// Unlike RunAction, this does not check the connection state. It passes each HID device's
        /// name, type and enumeration index to the delegate.
        /// </summary>
        public void RunActionHID(BusDriverWrapper.DeviceActionHID action)
        {
            uint count = busDriver.EnumerateHIDDevices();
            LogWriter.LogSystem("EnumerateHIDDevices");
            for (uint x = 0; x < count; x++)
            {
                uint type = busDriver.GetHIDDeviceType(x);
                string name = busDriver.GetHIDDeviceName(x);
                action(name, type, x);
            }
        }

        /// <summary>
        /// Throws when events are disconnected unless ignoreDriverConnectionState is set;
        /// Initialize sets that flag only around TurnOffAllModes.
        /// </summary>
        private void CheckBusDriverStateAllows()
        {
            if (ignoreDriverConnectionState)
                return;
            if (!busDriverState)
                throw new Exception(new LString("{6a4ecebe-5a12-4ed4-beec-de36198e4542}", "Bus driver is not connected").Translated);
        }
        #endregion

        private static bool isFlashed = false;
        private readonly Dictionary<uint, bool> isUpdated;
        private int dh3Timeout;
        private Dictionary<uint, WirelessDeviceState> currentStates;


        #region Record & ZBoard setting
        public void SetRecordMode(bool mode)
        {
            SetRecordMode(mode, currentRecordMouse);
        }

        public void SetRecordModeMouse(bool mouseMode)
        {
            SetRecordMode(currentRecordMode, mouseMode);
        }

        /// <summary>
        /// Turning the mode on lists HID devices, hooks all keyboards and blocks HID keyboard
        /// input; turning it off unhooks and removes the block. The connection state is not checked
        /// here.
        /// </summary>
        public void SetRecordModeHID(bool mode)
        {
            if (mode)
            {
                busDriver.EnumerateHIDDevices();
                busDriver.KeyboardHookAll();

                busDriver.BlockKeyboard(BlockKeyboardMode.BKM_HID);
            }
            else
            {
                busDriver.KeyboardUnhook();
                busDriver.BlockKeyboard(BlockKeyboardMode.BKM_DISABLE);
            }
        }

        /// <summary>
        /// Accepts only device type 1 whose hardware ID contains "303"; every other case returns
        /// false.
        /// </summary>
        private bool IsValidHID(uint deviceType, string hardwareID)
        {
            if (deviceType == 1 && hardwareID.Contains("303")) //keyboard
            {
                return true;
            }
            return false;
        }

        public void SetRecordMode(bool mode, bool mouseMode)
        {
            SetRecordMode(mode, mouseMode, true);
        }

        /// <summary>
        /// Mice and free controllers get mouseMode, and all other devices get mode. The HID hook
        /// follows when useHID is set. The cached modes are written last, so an exception while
        /// devices are being set leaves the old cached values.
        /// </summary>
        public void SetRecordMode(bool mode, bool mouseMode, bool useHID)
        {
            CheckBusDriverStateAllows();
            RunAction(delegate(string hardwareID, uint deviceID)
            {
                if (!(DeviceIsMouse(new DeviceHID(hardwareID)) || DeviceIsFreeController(new DeviceHID(hardwareID))))
                    BusDriverInstance.SetRecordMode(deviceID, mode);
                else
                    BusDriverInstance.SetRecordMode(deviceID, mouseMode);
            });

            if (useHID)
                SetRecordModeHID(mode);

            currentRecordMode = mode;
            currentRecordMouse = mouseMode;
        }

        private void SetRecordMode(uint deviceID, bool mode)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("SetRecordMode");
            busDriver.SetRecordMode(deviceID, mode);
        }

        public bool ChangingZBoardMode { get { return changingZBoardMode; } }

        /// <summary>
        /// True only for ZBoard V1 or V2; SetZBordMode uses this to pick which devices to switch.
        /// </summary>
        public static bool DeviceIsUsingCovers(DeviceHID pid)
        {
            if (DeviceIsZboardV1(pid) || DeviceIsZboardV2(pid))
            {
                return true;
            }
            return false;
        }

        public static bool DeviceIsZboardV2(DeviceHID pid)
        {
            return pid.Equals(zBoardPID2);
        }

        public static bool DeviceIsApexRaw(DeviceHID pid)
        {
            return pid.Equals(zApexRawPID);
        }

        public static bool DeviceIsApex(DeviceHID pid)
        {
            return pid.Equals(zApexPID);
        }

        public static bool DeviceIsMSIGT70(DeviceHID pid)
        {
            return pid.Equals(zMSIGT70) || pid.Equals(zMSIGT60);
        }

        public static bool DeviceIsMSIGEMono(DeviceHID pid)
        {
            return pid.Equals(zMSIGE60) || pid.Equals(zMSIGE70);
        }

        public static bool DeviceIsMSIGEColor(DeviceHID pid)
        {
            return pid.Equals(zMSIGE60C) || pid.Equals(zMSIGE70C);
        }

        public static bool DeviceIsMSIGS(DeviceHID pid)
        {
            return pid.Equals(zMSIGS70) || pid.Equals(zMSIGS60);          
        }

        public static bool DeviceIsMSIGT72(DeviceHID pid)
        {
            return pid.Equals(zMSIGT72);
        }

        public static bool DeviceIsGW2KB(DeviceHID pid)
        {
            return pid.Equals(zGW2KBPID);
        }

        public static bool DeviceIsZboardV1(DeviceHID pid)
        {
            return pid.Equals(zBoardPID);
        }

        public static bool DeviceIsSensei(DeviceHID pid)
        {
            return pid.Equals(zSenseiPID);
        }

        public static bool DeviceIsMLGSensei(DeviceHID pid)
        {
            return pid.Equals(zMLGSensei);
        }

        /// <summary>
        /// Checks a fixed list of mouse PIDs, including the Sensei variants and both the WoW
        /// wireless device and its base; any PID not listed is treated as a non-mouse, which
        /// decides which record flag SetRecordMode sends to it.
        /// </summary>
        public static bool DeviceIsMouse(DeviceHID pid)
        {
            if (pid.Equals(zWowPID))
                return true;
            if (pid.Equals(zSenseiPID))
                return true;
            if (pid.Equals(zD3PID))
                return true;
            if (pid.Equals(zKana))
                return true;
            if (pid.Equals(zKanaV2))
                return true;
            if (pid.Equals(zKinzuV2))
                return true;
            if (pid.Equals(zKinzuV21))
                return true;
            if (pid.Equals(zSenseiRaw))
                return true;
            if (pid.Equals(zMLGSensei))
                return true;
            if (pid.Equals(zWoWGold))
                return true;
            if (pid.Equals(zDOTA2))
                return true;
            if (pid.Equals(zGW2Sensei))
                return true;
            if (pid.Equals(zCODSensei))
                return true;
            if (pid.Equals(zCSGO))
                return true;

            if (pid.Equals(zWoWWirelessDevice) || pid.Equals(zWoWWirelessBase))
                return true;

            if (pid.Equals(zWoTMouse))
                return true;

            return false;
        }

        /// <summary>
        /// Only keyboards that use covers are switched. A COM failure is rethrown, which leaves
        /// currentZboardMode unchanged.
        /// </summary>
        public void SetZBordMode(bool state)
        {
            CheckBusDriverStateAllows();
            // The flag reads true through ChangingZBoardMode while the devices are being switched;
            // the finally clears it even when a device fails.
            changingZBoardMode = true;
            try
            {
                RunAction(delegate(string hardwareID, uint deviceID)
                {
                    DeviceHID pid = new DeviceHID(hardwareID);

                    if (DeviceIsUsingCovers(pid))
                    {
                        try
                        {
                            DebugOutput.Print("ZBoardModeSync2 {0} {1}", deviceID, state);
                            // Goes through the private SetZBoardModeSync on the shared instance,
                            // which checks the connection state again for each device.
                            BusDriverInstance.SetZBoardModeSync(deviceID, state);
                        }
                        catch (COMException ex)
                        {
                            LogWriter.LogSystem(ex.ToString());
                            throw new Exception("Programming mode failed to turn on");
                        }
                    }
                });
            }
            finally
            {
                changingZBoardMode = false;
            }
            currentZboardMode = state;
        }

        bool ignoreDriverConnectionState = false;
        #endregion

        /// <summary>
        /// Skips every device whose PID is ZBoardV2PidDec and sets KKD or normal mode on all
        /// others. A COM failure on one device stops the loop, so later devices are left unchanged.
        /// </summary>
        public void SetKKDMode(bool state)
        {
            CheckBusDriverStateAllows();
            RunAction(delegate(string hardwareID, uint deviceID)
            {
                DeviceHID pid = new DeviceHID(hardwareID);
                if (pid.Pid != BusDriverWrapper.ZBoardV2PidDec)
                {
                    try
                    {
                        busDriver.KKDSetMode(deviceID, state ? KKDModes.KKDM_KKD : KKDModes.KKDM_NORMAL);
                    }
                    catch (COMException ex)
                    {
                        LogWriter.LogSystem(ex.ToString());
                        throw new Exception("Programming mode failed to turn on");
                    }
                }
            });
        }

        #region Sensei
        /// <summary>
        /// Nothing is recorded or translated when there is no subscriber. Otherwise the raw ID is
        /// stored in lastCoverID, and then it is mapped through newRomOldRom if it has an entry;
        /// IDs with no entry pass through unchanged.
        /// </summary>
        private void busDriver_ZBoardKeyset(uint ID, uint KeysetID, bool IsCoverInstalled)
        {
            DebugOutput.Print("ZBoard Keyset {0} {1} {2}", ID, KeysetID, IsCoverInstalled);
            if (OnZBoardKeyset != null)
            {
                lastCoverID[ID] = KeysetID;
                if (newRomOldRom.ContainsKey(KeysetID))
                {
                    KeysetID = newRomOldRom[KeysetID];
                }
                OnZBoardKeyset(ID, KeysetID, IsCoverInstalled);
            }
        }


        private bool hasSensei = false;

        /// <summary>
        /// hasSensei is reset and set again from the current device list on each call. When a
        /// Sensei is found, the Sensei driver is opened, the control mode is applied and the driver
        /// is closed, inside the retry helper.
        /// </summary>
        public void CheckHasSensei()
        {
            hasSensei = false;
            RunAction(delegate(string hardwareID, uint deviceID)
            {
                DeviceHID pid = new DeviceHID(hardwareID);

                if (DeviceIsSensei(pid))
                {
                    hasSensei = true;
                }
            });

            if (hasSensei)
            {
                RetryIfCommProblemSensei(0, () =>
                    {
                        LogWriter.LogSystem("CheckHasSensei");
                        senseiMouseDriver.X2Open(BusDriverWrapper.SENSEI_ID);
                        X2SetDriverControlMode(true, false);
                        senseiMouseDriver.X2Close();
                    });
            }

        }
        bool noExtraSensei = false;
        bool noExtraMLG = false;
        bool mlgSenseiDriverControlMode = false;
        bool senseiDriverControlMode = false;

        bool hasMLGSensei = false;

        /// <summary>
        /// Skips the call when the cached state already matches, unless force is set. The cached
        /// state is updated even when no Sensei is present, but not when the driver call throws.
        /// </summary>
        public void X2SetDriverControlMode(bool state, bool force)
        {
            if (senseiDriverControlMode != state || force)
            {
                if (hasSensei)
                {
                    try
                    {
                        LogWriter.LogSystem("SetDriverControlMode");
                        senseiMouseDriver.SetDriverControlMode(state);
                    }
                    catch
                    {
                        // Returning here skips the cache update, so a later non-forced call with
                        // the same state tries the driver again.
                        return;
                    }
                }

                senseiDriverControlMode = state;
            }
        }
        #endregion

        /// <summary>
        /// Checks the connection state for each device, so a disconnect between devices makes the
        /// remaining ones throw.
        /// </summary>
        private void SetZBoardModeSync(uint deviceID, bool state)
        {
            DebugOutput.Print("ZBoardModeSync {0} {1}", deviceID, state);
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("SetZBoardModeSync");
            busDriver.SetZBoardModeSync(deviceID, state);
        }

        #region Sensei implementation
        /// <summary>
        /// Driver event codes are passed on unchanged and dropped when there is no subscriber.
        /// </summary>
        private void busDriver_ActionEvent(uint EventCode)
        {
            DebugOutput.Print("Action Event");
            if (OnExternalAction != null)
            {
                OnExternalAction(EventCode);
            }
        }
        #endregion

        #region Profiler events
        public event MesureKeyEventHandler OnMesureKey;
        public event RecordKeyEventHandler OnRecordKey;

        public event ConnectEventHandler OnConnect;

        public event ActionEventEventHandler OnExternalAction;
        public event ZBoardKeysetEventHandler OnZBoardKeyset;

        public event BurnProgressEventHandler OnBurnProgress;

        public event NonIDDeviceStateChange OnNonIDDeviceStateChange;
        #endregion

        
    }
}
