/*
 * Tests two lookups. ScanCodeToHIDTranslator maps scan-code byte sequences to HID page and usage
 * pairs and back, including 0xe0-prefixed pairs. DeviceHID parses an ID into a vendor and product,
 * or takes an ACPI PNP number, for equality, hashing, SIDs and validity checks.
 */
using System.Collections.Generic;
using DriverCommunication;
using ISSPlugin;
using Xunit;

namespace DriverCommunication.Tests
{
    public class ScanCodeAndDeviceIdTests
    {
        [Fact]
        public void ScanCodes_TranslateToHidUsagesAndBack()
        {
            ScanCodeToHIDTranslator translator = ScanCodeToHIDTranslator.Instance;

            // The single byte 0x1e maps to page 7, usage 4, and reverses to 0x1e.
            ScanCodeToHIDTranslator.HIDCode a = translator.GetHid(new List<byte> { 0x1e });
            Assert.Equal(new uint[] { 0x07, 0x04 }, new[] { a.Page, a.Hid });
            Assert.Equal(0x1eu, translator.GetScanCode(0x04));

            // The prefix 0xe0 alone is a valid start but gives no code yet. Once 0x1d is added it
            // gives 7/E4 and is no longer a valid start. The reverse lookup of 0xe4 gives only
            // 0xe0, the first byte of the pair.
            List<byte> rightControl = new List<byte> { 0xe0 };
            Assert.True(translator.IsValidStart(rightControl));
            Assert.Null(translator.GetHid(rightControl));
            rightControl.Add(0x1d);
            ScanCodeToHIDTranslator.HIDCode control = translator.GetHid(rightControl);
            Assert.Equal(new uint[] { 0x07, 0xe4 }, new[] { control.Page, control.Hid });
            Assert.False(translator.IsValidStart(rightControl));
            Assert.Equal(0xe0u, translator.GetScanCode(0xe4));

            // Some prefixed pairs map to page 0x0c instead of 7.
            ScanCodeToHIDTranslator.HIDCode mute = translator.GetHid(new List<byte> { 0xe0, 0x20 });
            ScanCodeToHIDTranslator.HIDCode volumeUp = translator.GetHid(new List<byte> { 0xe0, 0x30 });
            Assert.Equal(new uint[] { 0x0c, 0xe2, 0x0c, 0xe9 }, new[] { mute.Page, mute.Hid, volumeUp.Page, volumeUp.Hid });
        }

        [Fact]
        public void DeviceHID_ReadsVendorAndProductOrThePnpNumber()
        {
            // The PID is read as hex, 0x1361. Equality and hashing ignore the HID versus USB
            // prefix and the MI_ part, and the SID ignores the interface number. A different
            // vendor makes the IDs unequal, and a different PID gives a different SID.
            DeviceHID sensei = new DeviceHID(@"HID\VID_1038&PID_1361&MI_00");
            Assert.Equal(0x1361, sensei.Pid);
            Assert.Equal(new DeviceHID(@"USB\VID_1038&PID_1361"), sensei);
            Assert.Equal(new DeviceHID(@"USB\VID_1038&PID_1361").GetHashCode(), sensei.GetHashCode());
            Assert.Equal(new DeviceHID(@"HID\VID_1038&PID_1361&MI_01").MakeHardwareSID(), sensei.MakeHardwareSID());
            Assert.NotEqual(new DeviceHID(@"HID\VID_1039&PID_1361"), sensei);
            Assert.NotEqual(new DeviceHID(@"HID\VID_1038&PID_1362").MakeHardwareSID(), sensei.MakeHardwareSID());

            // PNP0304 gives Pid 0x0304, yet it is neither equal to nor SID-equal with a HID device
            // that has the same number.
            DeviceHID laptop = new DeviceHID(@"ACPI\PNP0304");
            Assert.Equal(0x0304, laptop.Pid);
            Assert.NotEqual(new DeviceHID(@"HID\VID_1038&PID_0304"), laptop);
            Assert.NotEqual(new DeviceHID(@"HID\VID_1038&PID_0304").MakeHardwareSID(), laptop.MakeHardwareSID());

            // Hex digits such as A are accepted in a PNP number. A missing PID, a PID with no
            // digits, and an empty string are all invalid.
            Assert.True(DeviceHID.IsValidHID(@"ACPI\PNP030A"));
            Assert.False(DeviceHID.IsValidHID(@"HID\VID_1038"));
            Assert.False(DeviceHID.IsValidHID(@"HID\VID_1038&PID_"));
            Assert.False(DeviceHID.IsValidHID(""));
        }
    }
}
