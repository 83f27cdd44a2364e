using System;
using BSteelLinkLib;
using DriverCommunication;
using ISSPlugin;

namespace Example
{
    /// <summary>
    /// Plays the calling program's part through the library's public members, and the hardware's
    /// part through the bus driver's stand-in (stubs/BSteelLinkLib).
    /// </summary>
    class Program
    {
        static void Main()
        {
            // The hardware: a ZBoard V2 whose function-key memory holds two macros, and a Sensei.
            SimulatedDevice keyboard = new SimulatedDevice(@"HID\VID_1038&PID_1100&MI_00", 115) { HardwareVersion = 102 };
            // Slot images: the action count, then one word per action (0x8000 + n: a delay of n;
            // bit 8 set: a release; else a press of the key number in the low byte).
            keyboard.FunctionKeys[0] = new ushort[] { 3, 0x0004, 0x8064, 0x0104 };
            keyboard.FunctionKeys[9] = new ushort[] { 4, 0x00e1, 0x0005, 0x0105, 0x01e1 };
            Hardware.Attach(keyboard);
            Hardware.Attach(new SimulatedDevice(@"HID\VID_1038&PID_1361&MI_00", 0x0203));

            BusDriverWrapper.InitializeBusDriver();
            BusDriverWrapper driver = BusDriverWrapper.BusDriverInstance;
            driver.RunAction((hardwareID, deviceID) =>
                Console.WriteLine("Device {0}: {1}, firmware {2}", deviceID, hardwareID, driver.GetSWVersion(new DeviceHID(hardwareID))));

            driver.OnRecordKey += (id, usagePage, usageID, isPress) =>
                Console.WriteLine("Recorded on device {0}: page 0x{1:X2}, usage 0x{2:X2}, {3}", id, usagePage, usageID, isPress ? "press" : "release");
            driver.SetRecordMode(true);
            Hardware.PressKey(keyboard, 0x07, 0x04, true);
            Hardware.PressKey(keyboard, 0x07, 0x04, false);
            Hardware.PressKey(keyboard, 0x07, 0xe1, true);
            Hardware.PressKey(keyboard, 0x07, 0xe1, false);

            SSShiftFunctionKeys functionKeys = driver.ReadDeviceFunctionKeys(keyboard.ID, new SSShiftFunctionKeys());
            foreach (SSShiftFunctionKey key in functionKeys.Keys.Values)
            {
                if (key.Macro.Count == 0)
                    continue;
                Console.Write("Macro on layer {0}, key {1}:", key.LayerNr, key.KeyNr);
                foreach (ActionMemmory.FunctionKeyAction action in key.Macro)
                {
                    ActionMemmory.Key pressed = action as ActionMemmory.Key;
                    if (pressed != null)
                        Console.Write(" {0} 0x{1:X2}", pressed.IsPress ? "press" : "release", pressed.KeyNr);
                    else
                        Console.Write(" delay {0}", ((ActionMemmory.Delay)action).Lenght);
                }
                Console.WriteLine();
            }
            driver.SetRecordMode(false);
            Console.WriteLine("Record mode: {0}", driver.CurrentRecordMode);
        }
    }
}
