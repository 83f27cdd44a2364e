// Stand-in for the bus driver's COM library: the simulated hardware that BusDriver, SenseiMouse,
// D3Headset and MiscControl all see. A test or an example plays the hardware's part through
// Hardware: it attaches devices, presses keys on them and plugs in a headset, and each such call
// raises the driver event that the real device would cause.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BSteelLinkLib
{
    public class SimulatedDevice
    {
        public SimulatedDevice(string hardwareID, uint firmwareVersion)
        {
            HardwareID = hardwareID;
            FirmwareVersion = firmwareVersion;
        }

        /// <summary>The driver's id for the device, given when it is attached.</summary>
        public uint ID { get; internal set; }
        public string HardwareID { get; }
        public uint FirmwareVersion { get; set; }
        public uint HardwareVersion { get; set; }
        /// <summary>The laptop model that an ACPI keyboard reports.</summary>
        public uint ComputerID { get; set; }
        public uint HIDType { get; set; }
        public int Channel { get; set; }
        public int Speed { get; set; }
        public KKDModes Mode { get; set; }
        public bool RecordMode { get; internal set; }
        public bool MesureMode { get; internal set; }
        public bool ProgrammingMode { get; internal set; }
        public bool DriverControlMode { get; internal set; }
        public bool SpecialMode { get; internal set; }
        public uint ClickCount { get; internal set; }
        public uint SavedClickCount { get; internal set; }
        /// <summary>The function-key memory: one slot image (count word, then one word per action) an index.</summary>
        public ushort[][] FunctionKeys { get; } = new ushort[24][];
        public Guid[] MacroTable { get; internal set; }
        public Dictionary<uint, uint> FnLinks { get; } = new Dictionary<uint, uint>();
        public Dictionary<string, uint> Entries { get; } = new Dictionary<string, uint>();
        public Dictionary<string, uint> Links { get; } = new Dictionary<string, uint>();

        /// <summary>The product id in the hardware ID, 0 where it has none.</summary>
        public int Pid
        {
            get
            {
                int index = HardwareID.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
                return index < 0 ? 0 : Convert.ToInt32(HardwareID.Substring(index + 4, 4), 16);
            }
        }
    }

    public static class Hardware
    {
        private static uint nextID = 1;

        internal static readonly List<SimulatedDevice> Devices = new List<SimulatedDevice>();
        internal static readonly List<BusDriver> OpenDrivers = new List<BusDriver>();
        internal static readonly List<D3Headset> OpenHeadsets = new List<D3Headset>();
        internal static readonly List<MiscControl> MiscControls = new List<MiscControl>();

        public static bool HeadsetConnected { get; private set; }
        public static bool KeyboardHooked { get; internal set; }
        public static BlockKeyboardMode BlockMode { get; internal set; }
        /// <summary>The action lists closed so far, by the id that ActionListClose returned.</summary>
        public static List<List<string>> ActionLists { get; } = new List<List<string>>();
        /// <summary>Every action list that was executed, in order.</summary>
        public static List<List<string>> Executed { get; } = new List<List<string>>();

        internal static SimulatedDevice Find(uint id)
        {
            SimulatedDevice device = Devices.FirstOrDefault(d => d.ID == id);
            if (device == null)
                throw new COMException("No device with id " + id);
            return device;
        }

        public static SimulatedDevice Attach(SimulatedDevice device)
        {
            device.ID = nextID++;
            Devices.Add(device);
            ForEachDriver(d => d.OnConnect((int)device.ID, true, device.Pid));
            return device;
        }

        public static void Detach(SimulatedDevice device)
        {
            Devices.Remove(device);
            ForEachDriver(d => d.OnConnect((int)device.ID, false, device.Pid));
        }

        /// <summary>
        /// A key or button pressed or released on the device: reported in record mode and in
        /// measure mode; a press adds to the device's click count.
        /// </summary>
        public static void PressKey(SimulatedDevice device, uint usagePage, uint usageID, bool isPress, uint clickTime = 0)
        {
            if (isPress)
                device.ClickCount++;
            if (device.RecordMode)
                ForEachDriver(d => d.OnRecordKey(device.ID, usagePage, usageID, isPress));
            if (device.MesureMode)
                ForEachDriver(d => d.OnMesureKey(device.ID, usagePage, usageID, isPress, clickTime));
        }

        public static void MoveMouse(SimulatedDevice device, int moveX, int moveY, int moveW)
        {
            if (device.MesureMode)
                ForEachDriver(d => d.OnMesureMouse(device.ID, moveX, moveY, moveW));
        }

        /// <summary>Both sticks of a free controller moved.</summary>
        public static void MoveSticks(SimulatedDevice device, int moveX1, int moveY1, int moveX2, int moveY2)
        {
            if (device.MesureMode)
                ForEachDriver(d => d.OnMesureFree(device.ID, moveX1, moveY1, moveX2, moveY2));
        }

        /// <summary>
        /// One scan-code byte typed on the first keyboard, reported only while keyboards are
        /// hooked. Flags bit 0 marks a release.
        /// </summary>
        public static void TypeScanCode(uint makeCode, uint flags)
        {
            if (KeyboardHooked)
                ForEachDriver(d => d.OnHIDKeyboard(0, makeCode, flags, 0, (flags & 1) == 0 ? 0x100u : 0x101u, 0));
        }

        public static void PutCover(SimulatedDevice device, uint keysetID, bool installed)
        {
            ForEachDriver(d => d.OnZBoardKeyset(device.ID, keysetID, installed));
        }

        public static void PressActionKey(uint eventCode)
        {
            ForEachDriver(d => d.OnActionEvent(eventCode));
        }

        /// <summary>A headset plugged in or out; deviceID is its product id, such as "1210".</summary>
        public static void PlugHeadset(string deviceID, bool connected)
        {
            HeadsetConnected = connected;
            foreach (D3Headset headset in OpenHeadsets.ToArray())
                headset.OnConnect(connected ? 1u : 0u, deviceID);
        }

        public static void RequestQuit()
        {
            foreach (MiscControl control in MiscControls.ToArray())
                control.OnQuitProgram();
        }

        private static void ForEachDriver(Action<BusDriver> raise)
        {
            foreach (BusDriver driver in OpenDrivers.ToArray())
                raise(driver);
        }
    }
}
