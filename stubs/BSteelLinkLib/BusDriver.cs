// Stand-in for the bus driver's COM library: BusDriver answers from the simulated devices in
// Hardware and raises its events when Hardware reports what a device did.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BSteelLinkLib
{
    public enum KKDModes
    {
        KKDM_NORMAL,
        KKDM_KKD,
        KKD_MODE_APPLICATION,
        KKD_MODE_BOOTLOADER
    }

    public enum BlockKeyboardMode
    {
        BKM_DISABLE,
        BKM_HID
    }

    public delegate void _IBusDriverEvents_ConnectEventHandler(int ID, bool IsConnect, int Device);
    public delegate void _IBusDriverEvents_RecordKeyEventHandler(uint ID, uint UsagePage, uint UsageID, bool IsPress);
    public delegate void _IBusDriverEvents_MesureKeyEventHandler(uint ID, uint UsagePage, uint UsageID, bool IsPress, uint ClickTime);
    public delegate void _IBusDriverEvents_MesureMouseEventHandler(uint ID, int MoveX, int MoveY, int MoveW);
    public delegate void _IBusDriverEvents_MesureFreeEventHandler(uint ID, int MoveX1, int MoveY1, int MoveX2, int MoveY2);
    public delegate void _IBusDriverEvents_HIDKeyboardEventHandler(uint Index, uint MakeCode, uint Flags, uint VKey, uint WindowMessage, uint ExtraInfo);
    public delegate void _IBusDriverEvents_ZBoardKeysetEventHandler(uint ID, uint KeysetID, bool IsCoverInstalled);
    public delegate void _IBusDriverEvents_ActionEventEventHandler(uint EventCode);

    public interface IBusDriver
    {
        void Open();
    }

    public class BusDriver : IBusDriver
    {
        private List<string> actionList;

        public event _IBusDriverEvents_ConnectEventHandler Connect;
        public event _IBusDriverEvents_RecordKeyEventHandler RecordKey;
        public event _IBusDriverEvents_MesureKeyEventHandler MesureKey;
        public event _IBusDriverEvents_MesureMouseEventHandler MesureMouse;
        public event _IBusDriverEvents_MesureFreeEventHandler MesureFree;
        public event _IBusDriverEvents_HIDKeyboardEventHandler HIDKeyboard;
        public event _IBusDriverEvents_ZBoardKeysetEventHandler ZBoardKeyset;
        public event _IBusDriverEvents_ActionEventEventHandler ActionEvent;

        internal void OnConnect(int id, bool isConnect, int device) => Connect?.Invoke(id, isConnect, device);
        internal void OnRecordKey(uint id, uint page, uint usage, bool isPress) => RecordKey?.Invoke(id, page, usage, isPress);
        internal void OnMesureKey(uint id, uint page, uint usage, bool isPress, uint clickTime) => MesureKey?.Invoke(id, page, usage, isPress, clickTime);
        internal void OnMesureMouse(uint id, int x, int y, int w) => MesureMouse?.Invoke(id, x, y, w);
        internal void OnMesureFree(uint id, int x1, int y1, int x2, int y2) => MesureFree?.Invoke(id, x1, y1, x2, y2);
        internal void OnHIDKeyboard(uint index, uint makeCode, uint flags, uint vKey, uint message, uint extraInfo) => HIDKeyboard?.Invoke(index, makeCode, flags, vKey, message, extraInfo);
        internal void OnZBoardKeyset(uint id, uint keysetID, bool installed) => ZBoardKeyset?.Invoke(id, keysetID, installed);
        internal void OnActionEvent(uint eventCode) => ActionEvent?.Invoke(eventCode);

        /// <summary>Starts this driver's events.</summary>
        public void Open()
        {
            Hardware.OpenDrivers.Add(this);
        }

        public bool CheckIfBootmodeDeviceExists()
        {
            return Hardware.Devices.Any(d => d.Mode == KKDModes.KKD_MODE_BOOTLOADER);
        }

        public uint EnumerateDevices()
        {
            return (uint)Hardware.Devices.Count;
        }

        public uint GetDeviceID(uint index)
        {
            return Hardware.Devices[(int)index].ID;
        }

        public string GetHardwareID(uint id)
        {
            return Hardware.Find(id).HardwareID;
        }

        public uint EnumerateHIDDevices()
        {
            return (uint)Hardware.Devices.Count;
        }

        public uint GetHIDDeviceType(uint index)
        {
            return Hardware.Devices[(int)index].HIDType;
        }

        public string GetHIDDeviceName(uint index)
        {
            return Hardware.Devices[(int)index].HardwareID;
        }

        public void KeyboardHookAll()
        {
            Hardware.KeyboardHooked = true;
        }

        public void KeyboardUnhook()
        {
            Hardware.KeyboardHooked = false;
        }

        public void BlockKeyboard(BlockKeyboardMode mode)
        {
            Hardware.BlockMode = mode;
        }

        public void SetRecordMode(uint ID, bool mode)
        {
            Hardware.Find(ID).RecordMode = mode;
        }

        public void SetMesureMode(uint ID, bool mode)
        {
            Hardware.Find(ID).MesureMode = mode;
        }

        public void SetZBoardModeSync(uint ID, bool state)
        {
            Hardware.Find(ID).ProgrammingMode = state;
        }

        public void KKDSetMode(uint ID, KKDModes mode)
        {
            Hardware.Find(ID).Mode = mode;
        }

        public void Z11GetMode(uint ID, out KKDModes mode, out uint passcode)
        {
            mode = Hardware.Find(ID).Mode;
            passcode = 0;
        }

        public uint get_KKDFirmwareVersion(uint ID)
        {
            return Hardware.Find(ID).FirmwareVersion;
        }

        public string get_FreeVersion(uint ID)
        {
            return Hardware.Find(ID).FirmwareVersion.ToString();
        }

        public void GetZboard2Version(uint ID, out uint hardwareVersion, out uint firmwareVersion)
        {
            SimulatedDevice device = Hardware.Find(ID);
            hardwareVersion = device.HardwareVersion;
            firmwareVersion = device.FirmwareVersion;
        }

        public void WoWWirelessGetWirelessParams(uint ID, out int channel, out int speed)
        {
            SimulatedDevice device = Hardware.Find(ID);
            channel = device.Channel;
            speed = device.Speed;
        }

        public void MsiGetComputerID(uint ID, out uint unknown, out uint computerID)
        {
            unknown = 0;
            computerID = Hardware.Find(ID).ComputerID;
        }

        public void SetMSISpecialMode(uint ID, bool state, out bool ok)
        {
            Hardware.Find(ID).SpecialMode = state;
            ok = true;
        }

        public void SetMSIFnLink(uint ID, uint fnKey, uint linkedKey)
        {
            Hardware.Find(ID).FnLinks[fnKey] = linkedKey;
        }

        public void D3SaveClickCount(uint ID)
        {
            SimulatedDevice device = Hardware.Find(ID);
            device.SavedClickCount = device.ClickCount;
        }

        /// <summary>The slot image at the index, or null where the device holds none.</summary>
        public void ReadZboard2FunctionKey(uint ID, int index, out object output)
        {
            output = Hardware.Find(ID).FunctionKeys[index];
        }

        public void WriteMacroTable(uint ID, Guid[] table)
        {
            Hardware.Find(ID).MacroTable = (Guid[])table.Clone();
        }

        public void ActionListCreate()
        {
            actionList = new List<string>();
        }

        public void ActionListAddPress(uint p, uint p_2, bool p_3) => AddAction("Press", p, p_2, p_3);
        public void ActionListAddRelease(uint p, uint p_2, bool p_3) => AddAction("Release", p, p_2, p_3);
        public void ActionListAddEvent(uint p, bool p_2) => AddAction("Event", p, p_2);
        public void ActionListAddRepeat() => AddAction("Repeat");
        public void ActionListAddSpecial(uint p, uint p_2, uint p_3) => AddAction("Special", p, p_2, p_3);
        public void ActionListAddDelay(uint p) => AddAction("Delay", p);
        public void ActionListAddMouseMovment(uint p, int p_2, bool p_3) => AddAction("MouseMovment", p, p_2, p_3);

        private void AddAction(string action, params object[] args)
        {
            actionList.Add(action + string.Concat(args.Select(a => " " + a)));
        }

        /// <summary>Returns the id that ActionListExecute takes.</summary>
        public uint ActionListClose()
        {
            Hardware.ActionLists.Add(actionList);
            actionList = null;
            return (uint)Hardware.ActionLists.Count - 1;
        }

        public void ActionListExecute(uint id)
        {
            Hardware.Executed.Add(Hardware.ActionLists[(int)id]);
        }

        public void ActionListReset()
        {
            Hardware.ActionLists.Clear();
        }

        public void SetDeviceEntry(uint ID, uint p_2, uint p_3, uint p_4, bool p_5, uint sequencePress)
        {
            Hardware.Find(ID).Entries[string.Join(" ", p_2, p_3, p_4, p_5)] = sequencePress;
        }

        public void ClearDeviceEntry(uint ID, uint p_2, uint p_3, uint p_4, bool p_5)
        {
            Hardware.Find(ID).Entries.Remove(string.Join(" ", p_2, p_3, p_4, p_5));
        }

        public void SetKeyLink(uint ID, uint p_2, uint p_3, uint linkedID)
        {
            Hardware.Find(ID).Links[string.Join(" ", p_2, p_3)] = linkedID;
        }
    }
}
