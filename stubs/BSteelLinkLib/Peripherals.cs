// Stand-in for the bus driver's COM library: the mouse, headset and program-control objects,
// answering from the simulated devices in Hardware.
using System.Linq;
using System.Runtime.InteropServices;

namespace BSteelLinkLib
{
    /// <summary>
    /// X2Open picks the mouse by product id; the driver control mode stays with that product after
    /// X2Close.
    /// </summary>
    public class SenseiMouse
    {
        private uint pid;
        private SimulatedDevice opened;

        public uint X2Version
        {
            get
            {
                if (opened == null)
                    throw new COMException("The mouse is not open");
                return opened.FirmwareVersion;
            }
        }

        public void X2Open(uint pid)
        {
            opened = Hardware.Devices.FirstOrDefault(d => d.Pid == pid);
            if (opened == null)
                throw new COMException("No mouse with pid " + pid.ToString("X4"));
            this.pid = pid;
        }

        public void X2Close()
        {
            opened = null;
        }

        public void SetDriverControlMode(bool state)
        {
            if (pid == 0)
                throw new COMException("No mouse was opened");
            foreach (SimulatedDevice device in Hardware.Devices.Where(d => d.Pid == pid))
                device.DriverControlMode = state;
        }
    }

    public delegate void _ID3HeadsetEvents_ConnectEventHandler(uint DevicesNumber, string DeviceID);

    public interface ID3Headset
    {
        void D3HOpen();
        bool IsConnected { get; }
    }

    public class D3Headset : ID3Headset
    {
        public event _ID3HeadsetEvents_ConnectEventHandler Connect;

        internal void OnConnect(uint devicesNumber, string deviceID) => Connect?.Invoke(devicesNumber, deviceID);

        public void D3HOpen()
        {
            Hardware.OpenHeadsets.Add(this);
        }

        public bool IsConnected
        {
            get { return Hardware.HeadsetConnected; }
        }
    }

    public delegate void _IMiscControlEvents_QuitProgramEventHandler();

    public class MiscControl
    {
        public event _IMiscControlEvents_QuitProgramEventHandler QuitProgram;

        internal void OnQuitProgram() => QuitProgram?.Invoke();

        public MiscControl()
        {
            Hardware.MiscControls.Add(this);
        }
    }
}
