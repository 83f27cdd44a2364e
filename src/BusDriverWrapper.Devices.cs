/*
 * Names the devices the wrapper knows as DeviceHID values parsed from hardware ID strings, and
 * gives one test per device kind that compares a DeviceHID with one of them. Every test goes
 * through DeviceHID.Equals, which compares vendor and product numbers only, so an ID with an
 * interface suffix such as &MI_00 still matches. The ACPI entries carry no VID_ tag, so their
 * vendor is -1 and they match only IDs that also lack one.
 */
using ISSPlugin;

namespace DriverCommunication
{
    public partial class BusDriverWrapper
    {
        #region Device ids
        /// <summary>
        /// zBoardPID and zBoardPID2 hold distinct product numbers, 0x0100 and 0x1100, so a check
        /// against one never accepts the other.
        /// </summary>
        public static readonly DeviceHID zBoardPID = new DeviceHID(@"HID\VID_1038&PID_0100");
        public static readonly DeviceHID zBoardPID2 = new DeviceHID(@"HID\VID_1038&PID_1100");
        public static readonly DeviceHID zSenseiPID = new DeviceHID(@"HID\VID_1038&PID_1361");
        public static readonly DeviceHID zMLGSensei = new DeviceHID(@"HID\VID_1038&PID_136B");
        public static readonly DeviceHID zApexRawPID = new DeviceHID(@"HID\VID_1038&PID_1200");
        public static readonly DeviceHID zApexPID = new DeviceHID(@"HID\VID_1038&PID_1202");
        public static readonly DeviceHID zD3HeadsetPID = new DeviceHID(@"HID\VID_1038&PID_1210");
        public static readonly DeviceHID zSiberiaFrostHeadsetPID = new DeviceHID(@"HID\VID_1038&PID_1211");
        public static readonly DeviceHID zSenseiRaw = new DeviceHID(@"HID\VID_1038&PID_1369");
        /// <summary>
        /// DeviceIsD3 compares with this product, 0x1362, and not with zD3HeadsetPID, 0x1210.
        /// </summary>
        public static readonly DeviceHID zD3PID = new DeviceHID(@"HID\VID_1038&PID_1362");
        public static readonly DeviceHID zGW2Sensei = new DeviceHID(@"HID\VID_1038&PID_136D");
        public static readonly DeviceHID zCODSensei = new DeviceHID(@"HID\VID_1038&PID_136F");
        public static readonly DeviceHID zWoTMouse = new DeviceHID(@"HID\VID_1038&PID_1380");
        public static readonly DeviceHID zKinzuV2 = new DeviceHID(@"HID\VID_1038&PID_1366");
        public static readonly DeviceHID zKinzuV21 = new DeviceHID(@"HID\VID_1038&PID_1378");
        public static readonly DeviceHID zKanaV2 = new DeviceHID(@"HID\VID_1038&PID_137A");
        public static readonly DeviceHID zWowPID = new DeviceHID(@"HID\VID_1038&PID_1364");
        public static readonly DeviceHID zKana = new DeviceHID(@"HID\VID_1038&PID_1365");
        public static readonly DeviceHID zWoWGold = new DeviceHID(@"HID\VID_1038&PID_1367");
        public static readonly DeviceHID zDOTA2 = new DeviceHID(@"HID\VID_1038&PID_1373");
        public static readonly DeviceHID zCSGO = new DeviceHID(@"HID\VID_1038&PID_1376");
        public static readonly DeviceHID zWoWWirelessDevice = new DeviceHID(@"HID\VID_1038&PID_1330");
        public static readonly DeviceHID zWoWWirelessBase = new DeviceHID(@"HID\VID_1038&PID_1331");
        public static readonly DeviceHID zFREEPID = new DeviceHID(@"HID\VID_1038&PID_1412");
        public static readonly DeviceHID zGW2KBPID = new DeviceHID(@"HID\VID_1038&PID_1204");

        // The laptop keyboards, by the PNP codes that GetHardwareID gives them.
        public static readonly DeviceHID zMSIGT70 = new DeviceHID(@"ACPI\PNP0303");
        /// <summary>
        /// ACPI\PNP0304 has no VID_ or PID_ tag, so DeviceHID sets vid to -1 and reads pid 0x0304
        /// from the PNP digits. The result equals any other DeviceHID read from that ID.
        /// </summary>
        public static readonly DeviceHID zMSIGT60 = new DeviceHID(@"ACPI\PNP0304");
        public static readonly DeviceHID zMSIGE60 = new DeviceHID(@"ACPI\PNP0305");
        public static readonly DeviceHID zMSIGE70 = new DeviceHID(@"ACPI\PNP0306");
        public static readonly DeviceHID zMSIGE60C = new DeviceHID(@"ACPI\PNP0307");
        public static readonly DeviceHID zMSIGE70C = new DeviceHID(@"ACPI\PNP0308");
        public static readonly DeviceHID zMSIGS70 = new DeviceHID(@"ACPI\PNP0309");
        /// <summary>
        /// The PNP digits are read as hex, so PNP030A gives 0x030A, one past PNP0309 above.
        /// </summary>
        public static readonly DeviceHID zMSIGS60 = new DeviceHID(@"ACPI\PNP030A");
        public static readonly DeviceHID zMSIGT72 = new DeviceHID(@"ACPI\PNP030B");
        #endregion

        #region Device kinds
        /// <summary>
        /// For example, new DeviceHID(@"HID\VID_1038&amp;PID_1362&amp;MI_00") has vendor 0x1038 and
        /// product 0x1362, so this gives true. The same product under another vendor gives false.
        /// The argument must not be null, since Equals is called on it.
        /// </summary>
        public static bool DeviceIsD3(DeviceHID pid)
        {
            return pid.Equals(zD3PID);
        }

        public static bool DeviceIsSenseiRaw(DeviceHID pid)
        {
            return pid.Equals(zSenseiRaw);
        }

        public static bool DeviceIsGW2Sensei(DeviceHID pid)
        {
            return pid.Equals(zGW2Sensei);
        }

        public static bool DeviceIsCODSensei(DeviceHID pid)
        {
            return pid.Equals(zCODSensei);
        }

        public static bool DeviceIsWoTMouse(DeviceHID pid)
        {
            return pid.Equals(zWoTMouse);
        }

        public static bool DeviceIsKana(DeviceHID pid)
        {
            return pid.Equals(zKana);
        }

        public static bool DeviceIsKanaV2(DeviceHID pid)
        {
            return pid.Equals(zKanaV2);
        }

        public static bool DeviceIsKinzuV2(DeviceHID pid)
        {
            return pid.Equals(zKinzuV2);
        }

        public static bool DeviceIsKinzuV21(DeviceHID pid)
        {
            return pid.Equals(zKinzuV21);
        }

        public static bool DeviceIsWoWGold(DeviceHID pid)
        {
            return pid.Equals(zWoWGold);
        }

        public static bool DeviceIsDOTA2(DeviceHID pid)
        {
            return pid.Equals(zDOTA2);
        }

        public static bool DeviceIsCSGO(DeviceHID pid)
        {
            return pid.Equals(zCSGO);
        }

        /// <summary>
        /// The wireless device and its base have separate products, 0x1330 and 0x1331.
        /// WoWWirelessGetWirelessParams accepts either by calling both tests.
        /// </summary>
        public static bool DeviceIsWoWWireless(DeviceHID pid)
        {
            return pid.Equals(zWoWWirelessDevice);
        }

        public static bool DeviceIsWoWWirelessBase(DeviceHID pid)
        {
            return pid.Equals(zWoWWirelessBase);
        }

        public static bool DeviceIsFreeController(DeviceHID pid)
        {
            return pid.Equals(zFREEPID);
        }
        #endregion
    }
}
