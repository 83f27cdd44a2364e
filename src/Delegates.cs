/*
 * Declares the callback signatures the wrapper uses for device actions and events. Also declares
 * small data types: event arguments carrying one bool fixed at construction, and a ROM entry with
 * a settable RomID.
 */
using System;

namespace DriverCommunication
{
    /// <summary>
    /// TurnOffAllModes and D3SaveClickCount pass RunAction an anonymous method of this shape, which
    /// receives a hardware ID string and a numeric device ID.
    /// </summary>
    public delegate void DeviceAction(string hardwareID, uint deviceID);
    public delegate void ConnectEventHandler(int ID, bool IsConnect, int Device);
    public delegate void RecordKeyEventHandler(uint ID, uint UsagePage, uint UsageID, bool IsPress);
    public delegate void MesureKeyEventHandler(uint ID, uint UsagePage, uint UsageID, bool IsPress, uint ClickTime);
    public delegate void MesureMouseEventHandler(uint ID, int MoveX, int MoveY, int MoveW);
    public delegate void MesureFreeEventHandler(uint ID, int MoveX1, int MoveY1, int MoveX2, int MoveY2);
    public delegate void ActionEventEventHandler(uint EventCode);
    public delegate void ZBoardKeysetEventHandler(uint ID, uint KeysetID, bool IsCoverInstalled);
    public delegate void NonIDDeviceStateChange(string sid, bool oldState, bool newState);
    public delegate void OnExternalExitRequestHandler();
    public delegate void RequestRegionInputHandler(int pid);
    public delegate void LayerChangedHandler();
    public delegate void OnSSENotificationHandler();
    public delegate void BurnProgressEventHandler();

    public partial class BusDriverWrapper
    {
        public delegate void DeviceActionHID(string name, uint type, uint index);
    }

    /// <summary>
    /// State is set once in the constructor and cannot change afterwards.
    /// </summary>
    public class BusDriverStateEventArgs : EventArgs
    {
        private readonly bool state;

        public bool State
        {
            get { return state; }
        }

        public BusDriverStateEventArgs(bool state)
        {
            this.state = state;
        }
    }

    public class RomFILE
    {
        public string RomID { get; set; }
    }

    public class WirelessDeviceState
    {
    }
}
