using System;
using System.Globalization;

namespace ISSPlugin
{
    public interface ISSDriverWrapper
    {
    }

    /// <summary>
    /// A device's vendor and product, read from a hardware ID such as HID\VID_1038&amp;PID_1361&amp;MI_00,
    /// or from an ACPI ID such as ACPI\PNP0304, which has no vendor and whose PNP number is the
    /// product.
    /// </summary>
    public class DeviceHID
    {
        private readonly int vid;
        private readonly int pid;

        public int Pid
        {
            get { return pid; }
        }

        public DeviceHID(string hardwareID)
        {
            vid = ReadHex(hardwareID, "VID_");
            pid = ReadHex(hardwareID, "PID_");
            if (pid < 0)
            {
                pid = ReadHex(hardwareID, "PNP");
            }
        }

        /// <summary>
        /// False when the ID holds neither a PID nor a PNP number.
        /// </summary>
        public static bool IsValidHID(string hardwareID)
        {
            return new DeviceHID(hardwareID).pid >= 0;
        }

        public string MakeHardwareSID()
        {
            if (vid < 0)
            {
                return string.Format("PNP{0:X4}", pid);
            }
            return string.Format("VID_{0:X4}&PID_{1:X4}", vid, pid);
        }

        public override bool Equals(object obj)
        {
            DeviceHID other = obj as DeviceHID;
            return other != null && other.vid == vid && other.pid == pid;
        }

        public override int GetHashCode()
        {
            return (vid << 16) ^ pid;
        }

        /// <summary>
        /// Reads the four hex digits after the tag, or -1 when the tag or the digits are missing.
        /// </summary>
        private static int ReadHex(string hardwareID, string tag)
        {
            int index = hardwareID.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            int value;
            if (index < 0 || index + tag.Length + 4 > hardwareID.Length
                || !int.TryParse(hardwareID.Substring(index + tag.Length, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                return -1;
            }
            return value;
        }
    }
}
