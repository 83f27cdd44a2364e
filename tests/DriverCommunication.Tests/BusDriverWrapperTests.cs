/*
 * Runs the BusDriverWrapper singleton against the simulated hardware in Hardware. The fixture
 * attaches a ZBoard V2 (PID 1100) and a Sensei (PID 1361), then makes the one allowed
 * InitializeBusDriver call. Each test then attaches devices, presses keys or plugs in a headset
 * through Hardware. It checks either what the wrapper reports through its events and queries, or
 * what the wrapper wrote back into SimulatedDevice fields. The wrapper, Hardware's static lists
 * and the fixture's two devices are shared by all tests, so each test detaches what it attached
 * and turns off the modes it turned on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BSteelLinkLib;
using DriverCommunication;
using ISSPlugin;
using Microsoft.Win32;
using Xunit;

namespace DriverCommunication.Tests
{
    /// <summary>
    /// The wrapper opens once a process: a ZBoard V2 and a Sensei are attached in the stand-in and
    /// the driver is opened, as the calling program would, before the first test.
    /// </summary>
    public class OpenedBusDriver
    {
        /// <summary>
        /// Field initializers run before the constructor body, so both devices are attached before
        /// InitializeBusDriver enumerates. The keyboard's firmware 115 is what GetSWVersion must
        /// report.
        /// </summary>
        public readonly SimulatedDevice Keyboard = Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1100&MI_00", 115) { HardwareVersion = 102 });
        public readonly SimulatedDevice Mouse = Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1361&MI_00", 0x0203));
        public readonly List<bool> StateChanges = new List<bool>();
        public readonly bool Opened;

        public OpenedBusDriver()
        {
            // The handler is subscribed before opening, so the state change caused by opening is
            // StateChanges[0].
            BusDriverWrapper.BusDriverInstance.OnBusDriverStateChanged += (sender, e) => StateChanges.Add(e.State);
            // A second InitializeBusDriver call throws (see the first test), and xUnit builds a
            // class fixture once per test class, so this is the only call.
            Opened = BusDriverWrapper.InitializeBusDriver();
        }
    }

    /// <summary>
    /// One class, so that the tests of the one wrapper never run in parallel. Each test detaches
    /// the devices it attaches and turns off the modes it turns on.
    /// </summary>
    public class BusDriverWrapperTests : IClassFixture<OpenedBusDriver>
    {
        private readonly OpenedBusDriver opened;
        private readonly BusDriverWrapper driver = BusDriverWrapper.BusDriverInstance;
        /// <summary>
        /// xUnit creates a new test-class instance for each test, so each test gets an empty list.
        /// Handlers added to the singleton stay subscribed after their test ends, but each one
        /// appends to its own test's list, not to later ones.
        /// </summary>
        private readonly List<string> seen = new List<string>();

        public BusDriverWrapperTests(OpenedBusDriver opened)
        {
            this.opened = opened;
        }

        [Fact]
        public void InitializeBusDriver_OpensOnceAndRegistersTheAttachedDevices()
        {
            Assert.True(opened.Opened);
            Assert.True(BusDriverWrapper.Initialized);
            // Opening is recorded as a state change to true.
            Assert.True(opened.StateChanges[0]);
            Assert.True(driver.BusDriverState);
            Assert.False(driver.KeyboardInBootMode);
            Assert.True(driver.IsConnected(BusDriverWrapper.zBoardPID2));
            Assert.True(driver.IsConnected(BusDriverWrapper.zSenseiPID));
            Assert.Equal(115, driver.GetSWVersion(BusDriverWrapper.zBoardPID2));
            Assert.Equal(0x0203, driver.GetSWVersion(BusDriverWrapper.zSenseiPID));

            Assert.Throws<Exception>(() => BusDriverWrapper.InitializeBusDriver());
        }

        [Fact]
        public void DeviceAttachedAfterStart_IsTrackedUntilDetached()
        {
            // Hardware.Attach raises the connect with the product id taken from the hardware ID,
            // so PID_1412 appears as "1412" in hex.
            driver.OnConnect += (id, isConnect, device) => seen.Add(id + " " + isConnect + " " + device.ToString("X"));
            SimulatedDevice free = Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1412", 7));
            Assert.True(driver.IsConnected(BusDriverWrapper.zFREEPID));
            Assert.Equal((int)free.ID, driver.FindItemByHID(BusDriverWrapper.zFREEPID));
            // The free controller's version is its firmware number as a decimal string. Once the
            // controller is detached, the version is an empty string.
            Assert.Equal("7", driver.GetFreeDeviceVersion());

            Hardware.Detach(free);
            Assert.False(driver.IsConnected(BusDriverWrapper.zFREEPID));
            Assert.Equal("", driver.GetFreeDeviceVersion());
            Assert.Equal(new[] { free.ID + " True 1412", free.ID + " False 1412" }, seen);
        }

        [Fact]
        public void KeyboardWithoutRegion_AsksForRegionOrFirmwareUpdateInsteadOfConnecting()
        {
            driver.RequestRegionInput += pid => seen.Add("region " + pid.ToString("X"));
            driver.RequestApexRawFWUpdate += (sender, e) => seen.Add("update");
            driver.OnConnect += (id, isConnect, device) => seen.Add("connect " + isConnect);
            // With no region stored, the PID 1202 keyboard asks for a region. The PID 1200
            // keyboard with firmware 105 requests a raw firmware update, and the one with firmware
            // 200 asks for a region. None of the three produces a "connect" entry.
            SimulatedDevice[] keyboards =
            {
                Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1202", 30)),
                Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1200", 105)),
                Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1200", 200)),
            };
            Assert.Equal(new[] { "region 1202", "update", "region 1200" }, seen);
            Assert.False(driver.IsConnected(BusDriverWrapper.zApexPID));
            Assert.False(driver.IsConnected(BusDriverWrapper.zApexRawPID));
            Array.ForEach(keyboards, Hardware.Detach);

            // Once ApexRegionID is stored under this key, the same PID 1202 keyboard connects as
            // an Apex. The finally block removes the key so the region does not carry over into
            // later tests or runs.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\DriverCommunication"))
            {
                key.SetValue("ApexRegionID", 2);
            }
            try
            {
                SimulatedDevice apex = Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1202", 30));
                Assert.Equal(30, driver.GetSWVersion(BusDriverWrapper.zApexPID));
                Hardware.Detach(apex);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\DriverCommunication");
            }
        }

        [Fact]
        public void Enumeration_FoldsWirelessIdsAndNamesLaptopKeyboardsByComputer()
        {
            SimulatedDevice wireless = Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1332", 12));
            SimulatedDevice laptop = Hardware.Attach(new SimulatedDevice(@"ACPI\PNP0303", 0) { ComputerID = 0x10df, HIDType = 1 });
            try
            {
                // The wireless PID 1332 is reported as PID 1330. The ACPI keyboard with ComputerID
                // 0x10df is reported as PNP0304 even through GetHardwareIDDontReplace, counts as
                // zMSIGT60, and receives four Fn links.
                Assert.Equal(@"HID\VID_1038&PID_1330", driver.GetHardwareID(wireless.ID));
                Assert.Equal(@"ACPI\PNP0304", driver.GetHardwareIDDontReplace(laptop.ID));
                Assert.Equal(12, driver.GetSWVersion(BusDriverWrapper.zWoWWirelessDevice));
                Assert.True(driver.IsConnected(BusDriverWrapper.zMSIGT60));
                Assert.Equal(4, laptop.FnLinks.Count);

                List<string> devices = new List<string>();
                driver.RunAction((hardwareID, deviceID) => devices.Add(deviceID + " " + hardwareID));
                // EnumerateDevices must count exactly the devices that RunAction visits, and index
                // 0 is the fixture keyboard, the first device attached.
                Assert.Equal(driver.EnumerateDevices(), (uint)devices.Count);
                Assert.Equal(opened.Keyboard.ID, driver.GetDeviceID(0));
                Assert.Contains(wireless.ID + @" HID\VID_1038&PID_1330", devices);
                Assert.Contains(laptop.ID + @" ACPI\PNP0304", devices);

                List<string> hidDevices = new List<string>();
                // RunActionHID still lists the laptop keyboard under its own ID, PNP0303, along
                // with its HID type of 1.
                driver.RunActionHID((name, type, index) => hidDevices.Add(name + " " + type));
                Assert.Contains(@"ACPI\PNP0303 1", hidDevices);
            }
            finally
            {
                Hardware.Detach(wireless);
                Hardware.Detach(laptop);
            }
        }

        [Fact]
        public void DeviceKinds_AreToldByProductId()
        {
            // A PID 1362 ID counts as both a D3 and a mouse. DeviceUsesCover takes the plain pid
            // constants, while DeviceIsUsingCovers takes DeviceHID values.
            DeviceHID d3 = new DeviceHID(@"HID\VID_1038&PID_1362&MI_00");
            Assert.True(BusDriverWrapper.DeviceIsD3(d3));
            Assert.True(BusDriverWrapper.DeviceIsMouse(d3));
            Assert.False(BusDriverWrapper.DeviceIsMouse(BusDriverWrapper.zBoardPID2));
            Assert.True(BusDriverWrapper.DeviceIsFreeController(new DeviceHID(@"HID\VID_1038&PID_1412")));
            Assert.True(BusDriverWrapper.DeviceIsMSIGEColor(new DeviceHID(@"ACPI\PNP0308")));
            Assert.True(BusDriverWrapper.DeviceIsUsingCovers(new DeviceHID(@"HID\VID_1038&PID_0100")));
            Assert.False(BusDriverWrapper.DeviceIsUsingCovers(BusDriverWrapper.zApexPID));
            Assert.False(BusDriverWrapper.DeviceUsesCover(BusDriverWrapper.SenseiPid));
            Assert.True(BusDriverWrapper.DeviceUsesCover(BusDriverWrapper.ZBoardV2PidDec));
        }

        [Fact]
        public void RecordMode_FollowsModeAndMouseModeAndReportsKeys()
        {
            driver.OnRecordKey += (id, page, usage, isPress) => seen.Add(string.Format("{0} {1:X} {2:X} {3}", id, page, usage, isPress));
            // With a false second argument, only the keyboard enters record mode and keyboards are
            // hooked. The mouse press just below is not reported until SetRecordModeMouse is
            // called.
            driver.SetRecordMode(true, false);
            Assert.True(opened.Keyboard.RecordMode);
            Assert.False(opened.Mouse.RecordMode);
            Assert.True(Hardware.KeyboardHooked);
            Hardware.PressKey(opened.Keyboard, 7, 4, true);
            Hardware.PressKey(opened.Mouse, 9, 1, true);

            driver.SetRecordModeMouse(true);
            Assert.True(opened.Mouse.RecordMode);
            Hardware.PressKey(opened.Mouse, 9, 1, true);

            driver.SetRecordMode(false, false);
            // Turning record mode off clears it on both devices, unhooks keyboards and resets
            // CurrentRecordMode.
            Assert.False(opened.Keyboard.RecordMode || opened.Mouse.RecordMode || Hardware.KeyboardHooked || driver.CurrentRecordMode);
            Assert.Equal(new[] { opened.Keyboard.ID + " 7 4 True", opened.Mouse.ID + " 9 1 True" }, seen);
        }

        [Fact]
        public void ScanCodesTypedOnHookedKeyboard_ReachOnRecordKeyAsHidUsages()
        {
            driver.OnRecordKey += (id, page, usage, isPress) => seen.Add(string.Format("{0:X} {1:X} {2}", page, usage, isPress));
            // Scan codes reach OnRecordKey only while keyboards are hooked; the stub passes flags
            // through unchanged and uses bit 0 to mark a release. 0x1e maps to usage 7/4. The 0xe0
            // byte reports nothing by itself, and the pair 0xe0 0x1d yields the single usage 7/E4.
            // The last 0x1e, typed after unhooking, produces no entry.
            driver.SetRecordModeHID(true);
            Hardware.TypeScanCode(0x1e, 0);
            Hardware.TypeScanCode(0x1e, 1);
            Hardware.TypeScanCode(0xe0, 2);
            Hardware.TypeScanCode(0x1d, 2);
            Hardware.TypeScanCode(0xe0, 3);
            Hardware.TypeScanCode(0x1d, 3);
            driver.SetRecordModeHID(false);
            Hardware.TypeScanCode(0x1e, 0);

            Assert.Equal(new[] { "7 4 True", "7 4 False", "7 E4 True", "7 E4 False" }, seen);
        }

        [Fact]
        public void RepeatedPressUnmatchedReleaseAndHighMouseButtons_AreNotRecorded()
        {
            driver.OnRecordKey += (id, page, usage, isPress) => seen.Add(string.Format("{0:X} {1:X} {2}", page, usage, isPress));
            // Passing true as the second argument makes the mouse record too. A release of 0x30
            // with no matching press, the second press of a held 0x1e, and mouse button 6 are all
            // dropped, while button 5 is reported.
            driver.SetRecordMode(true, true);
            Hardware.TypeScanCode(0x30, 1);
            Hardware.TypeScanCode(0x1e, 0);
            Hardware.TypeScanCode(0x1e, 0);
            Hardware.TypeScanCode(0x1e, 1);
            Hardware.PressKey(opened.Mouse, 9, 6, true);
            Hardware.PressKey(opened.Mouse, 9, 5, true);
            driver.SetRecordMode(false, false);

            Assert.Equal(new[] { "7 4 True", "7 4 False", "9 5 True" }, seen);
        }

        [Fact]
        public void MesureMode_ReportsKeysAndMoves()
        {
            driver.OnMesureKey += (id, page, usage, isPress, clickTime) => seen.Add(string.Join(" ", "key", id, page, usage, isPress, clickTime));
            driver.OnMesureMouse += (id, x, y, w) => seen.Add(string.Join(" ", "mouse", id, x, y, w));
            driver.OnMesureFree += (id, x1, y1, x2, y2) => seen.Add(string.Join(" ", "free", id, x1, y1, x2, y2));
            SimulatedDevice free = Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1412", 7));
            uint mouse = opened.Mouse.ID;
            // Measure mode is set per device id, and the press's click time of 120 is passed
            // through. After the mouse's mode is turned off, its second move produces no entry.
            driver.SetMesureMode(mouse, true);
            driver.SetMesureMode(free.ID, true);
            Hardware.PressKey(opened.Mouse, 9, 1, true, 120);
            Hardware.MoveMouse(opened.Mouse, 3, -2, 1);
            Hardware.MoveSticks(free, 10, 20, -10, -20);
            driver.SetMesureMode(mouse, false);
            Hardware.MoveMouse(opened.Mouse, 3, -2, 1);
            Hardware.Detach(free);

            Assert.Equal(new[] { "key " + mouse + " 9 1 True 120", "mouse " + mouse + " 3 -2 1", "free " + free.ID + " 10 20 -10 -20" }, seen);
        }

        [Fact]
        public void ProgrammingMode_ReachesOnlyCoverKeyboards()
        {
            driver.OnZBoardKeyset += (id, keyset, installed) => seen.Add(string.Format("{0} {1:X} {2}", id, keyset, installed));
            // Programming mode reaches the cover keyboard but not the mouse. The keyset 0x42 is
            // formatted in hex as "42".
            driver.SetZBordMode(true);
            Assert.True(driver.CurrentZboardMode);
            Assert.True(opened.Keyboard.ProgrammingMode);
            Assert.False(opened.Mouse.ProgrammingMode);
            Hardware.PutCover(opened.Keyboard, 0x42, true);

            // KKD mode is set on the mouse only; the keyboard's mode is left unchanged.
            driver.SetKKDMode(true);
            Assert.Equal(KKDModes.KKDM_KKD, opened.Mouse.Mode);
            Assert.NotEqual(KKDModes.KKDM_KKD, opened.Keyboard.Mode);
            driver.SetKKDMode(false);
            driver.SetZBordMode(false);
            Assert.False(opened.Keyboard.ProgrammingMode);
            Assert.Equal(new[] { opened.Keyboard.ID + " 42 True" }, seen);
        }

        [Fact]
        public void DriverControlMode_IsSetOnSenseiAndMLGSensei()
        {
            // Initialization has already put the fixture Sensei into driver control mode.
            // CheckHasSensei turns it back on after the mode is cleared, and the MLG Sensei (PID
            // 136B) receives it as soon as it is attached.
            Assert.True(opened.Mouse.DriverControlMode);
            driver.X2SetDriverControlMode(false, false);
            Assert.False(opened.Mouse.DriverControlMode);
            driver.CheckHasSensei();
            Assert.True(opened.Mouse.DriverControlMode);

            SimulatedDevice mlg = Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_136B", 0x0105));
            Assert.True(mlg.DriverControlMode);
            Assert.Equal(0x0105, driver.GetSWVersion(BusDriverWrapper.zMLGSensei));
            driver.MLGSetDriverControlMode(false, false);
            Assert.False(mlg.DriverControlMode);
            driver.CheckHasMLGSensei();
            Assert.True(mlg.DriverControlMode);
            Hardware.Detach(mlg);
        }

        [Fact]
        public void ActionList_BuiltAndExecuted_IsTheOneTheDriverRuns()
        {
            driver.ActionListCreate();
            driver.ActionListAddPress(7, 4, false);
            driver.ActionListAddDelay(50);
            driver.ActionListAddRelease(7, 4, false);
            driver.ActionListAddMouseMovment(1, -5, true);
            driver.ActionListAddRepeat();
            driver.ActionListExecute(driver.ActionListClose());

            // Hardware.Executed stores each step as text, in the order it was added.
            // ActionListReset must empty the stored lists as well.
            Assert.Equal(new[] { "Press 7 4 False", "Delay 50", "Release 7 4 False", "MouseMovment 1 -5 True", "Repeat" }, Hardware.Executed.Last());
            driver.ActionListReset();
            Assert.Empty(Hardware.ActionLists);
        }

        [Fact]
        public void EntriesAndLinks_ReachTheDevice()
        {
            uint keyboard = opened.Keyboard.ID;
            // The entry for 7/5 is set and then cleared, so only 7/4 with value 3 remains. Links
            // are keyed by page and usage alone, so 99 does not appear in the key.
            driver.SetDeviceEntry(keyboard, 7, 4, 1, true, 3);
            driver.SetDeviceEntry(keyboard, 7, 5, 1, true, 0);
            driver.ClearDeviceEntry(keyboard, 7, 5, 1, true);
            driver.SetKeyLink(keyboard, 99, 7, 6, 2);

            Assert.Equal(new Dictionary<string, uint> { { "7 4 1 True", 3 } }, opened.Keyboard.Entries);
            Assert.Equal(new Dictionary<string, uint> { { "7 6", 2 } }, opened.Keyboard.Links);
        }

        [Fact]
        public void FunctionKeys_AreReadFromTheKeyboardAndClearedInOneWrite()
        {
            // Each slot image is a count word followed by actions. 0x8010 is read back as a delay
            // of 16, and slot 9 is expected to return as layer 1, key 1.
            opened.Keyboard.FunctionKeys[0] = new ushort[] { 2, 0x0004, 0x0104 };
            opened.Keyboard.FunctionKeys[9] = new ushort[] { 1, 0x8010 };
            SSShiftFunctionKeys keys = driver.ReadDeviceFunctionKeys(opened.Keyboard.ID, new SSShiftFunctionKeys());
            // The slots are reset once read, so no other test finds macros on the shared keyboard.
            opened.Keyboard.FunctionKeys[0] = opened.Keyboard.FunctionKeys[9] = null;

            Assert.Equal(24, keys.Keys.Count);
            List<SSShiftFunctionKey> macros = keys.Keys.Values.Where(k => k.Macro.Count > 0).ToList();
            Assert.Equal(new[] { "0 0 2", "1 1 1" }, macros.Select(k => k.LayerNr + " " + k.KeyNr + " " + k.Macro.Count));
            Assert.True(((ActionMemmory.Key)macros[0].Macro[0]).IsPress);
            Assert.Equal(16, ((ActionMemmory.Delay)macros[1].Macro[0]).Lenght);

            // Clearing leaves all 24 entries of the keyboard's macro table as Guid.Empty.
            driver.ClearAllMacros(opened.Keyboard.ID);
            Assert.Equal(Enumerable.Repeat(Guid.Empty, 24), opened.Keyboard.MacroTable);
        }

        [Fact]
        public void SimulateUserSwith_DropsTheConnectionAndRestoresItWithTheProgrammingMode()
        {
            driver.SetZBordMode(true);
            // While the connection is dropped, calls throw, and a ZBoard attached in the meantime
            // is not registered. Restoring reconnects, puts that ZBoard into the programming mode
            // that was on before the switch, and reports false and then true.
            driver.SimulateUserSwith(true);
            Assert.False(driver.BusDriverState);
            Assert.Throws<Exception>(() => driver.EnumerateDevices());
            Assert.Throws<Exception>(() => driver.SetZBordMode(false));
            SimulatedDevice second = Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_0100", 3));
            Assert.False(driver.IsConnected(BusDriverWrapper.zBoardPID));

            driver.SimulateUserSwith(false);
            Assert.True(driver.BusDriverState);
            Assert.True(second.ProgrammingMode);
            Assert.Equal(new[] { false, true }, opened.StateChanges.Skip(opened.StateChanges.Count - 2));
            driver.SetZBordMode(false);
            Hardware.Detach(second);
        }

        [Fact]
        public void SessionSwitch_SavesClickCountsOnLeavingAndReconnectsOnLogon()
        {
            // Mono raises no session events, so the test hands the wrapper's handler what Windows
            // would.
            MethodInfo handler = typeof(BusDriverWrapper).GetMethod("SystemEvents_SessionSwitch", BindingFlags.NonPublic | BindingFlags.Instance);
            // Only the press adds to ClickCount, so the count is 1. ConsoleDisconnect saves that
            // count to SavedClickCount and drops the connection, and SessionLogon restores it.
            SimulatedDevice d3 = Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1362", 0x0110));
            Hardware.PressKey(d3, 9, 1, true);
            Hardware.PressKey(d3, 9, 1, false);

            handler.Invoke(driver, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.ConsoleDisconnect) });
            Assert.Equal(1u, d3.SavedClickCount);
            Assert.False(driver.BusDriverState);
            handler.Invoke(driver, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLogon) });
            Assert.True(driver.BusDriverState);
            Hardware.Detach(d3);
        }

        [Fact]
        public void OutsideNotices_ReachTheirEvents()
        {
            driver.OnExternalAction += code => seen.Add("action " + code);
            driver.ExternalExitRequest += () => seen.Add("exit");
            driver.OnNonIDDeviceStateChange += (sid, oldState, newState) => seen.Add(sid + " " + oldState + " " + newState);
            // An action key, a quit request and a headset plugged in then out each reach their own
            // event. The headset changes are reported under the SID of zD3HeadsetPID, with the old
            // state followed by the new one.
            Hardware.PressActionKey(5);
            Hardware.RequestQuit();
            Hardware.PlugHeadset("1210", true);
            Hardware.PlugHeadset("1210", false);

            string headset = BusDriverWrapper.zD3HeadsetPID.MakeHardwareSID();
            Assert.Equal(new[] { "action 5", "exit", headset + " False True", headset + " True False" }, seen);
        }
    }
}
