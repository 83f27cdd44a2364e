/*
 * Tracks which bus-driver devices are connected and passes device, key and action-list calls
 * between the bus driver and the rest of the program. Connect notifications enter through
 * busDriver_Connect. For an Apex keyboard with no stored region, it raises a region or firmware
 * request and stops there. Otherwise UpdateConnectionsAndVersions records the hardware ID in hwIDs
 * and, for each device family, prepares the device and stores its firmware version in swVersions;
 * FireConnectEvent then notifies listeners. FindItemByHID, GetSWVersion and GetFreeDeviceVersion
 * read hwIDs under mutexLock and match entries by building a DeviceHID from each stored string.
 * The action-list and entry wrappers run CheckBusDriverStateAllows, log their own name and forward
 * to busDriver.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using BSteelLinkLib;

using ISSPlugin;
using Localization;
using System.ServiceModel;
using Utilities;

namespace DriverCommunication
{
    public partial class BusDriverWrapper : ISSDriverWrapper, IDisposable
    {
        #region driver events
        /// <summary>
        /// Each public event wraps a private delegate field. The Synchronized accessors lock on
        /// this instance, so subscriptions made at the same time from different threads do not
        /// overwrite each other. Code elsewhere invokes the field, not the event, after a null
        /// check.
        /// </summary>
        public event OnExternalExitRequestHandler ExternalExitRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.externalExitRequest += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.externalExitRequest -= value; }
        }

        public event RequestRegionInputHandler RequestRegionInput
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.requestRegionInput += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.requestRegionInput -= value; }
        }

        public event EventHandler RequestApexRawFWUpdate
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.requestApexRawFWUpdate += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.requestApexRawFWUpdate -= value; }
        }

        public event LayerChangedHandler LayerChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.layerChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.layerChanged -= value; }
        }

        public event OnSSENotificationHandler OnApexKeyboardFailed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.apexKeyboardFailed += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.apexKeyboardFailed -= value; }
        }

        public event EventHandler<BusDriverStateEventArgs> OnBusDriverStateChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.busDriverStateChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.busDriverStateChanged -= value; }
        }

        #endregion

        /// <summary>
        /// Returns the stored busDriverState flag without asking the bus driver.
        /// </summary>
        public bool BusDriverState
        {
            get { return this.busDriverState; }
        }

        /// <summary>
        /// Any ID that FindItemByHID finds counts as connected, including ID 0, because only -1
        /// means not found.
        /// </summary>
        public bool IsConnected(DeviceHID id)
        {
            return FindItemByHID(id) > -1;
        }

        /// <summary>
        /// Returns -1 if the device is not connected or no version was stored for it. Like
        /// FindItemByHID, it reads hwIDs under mutexLock.
        /// </summary>
        public int GetSWVersion(DeviceHID hid)
        {
            int version = -1;
            mutexLock.ExecuteCodeUsingLock(
                () => {
                    // When a HID matches but has no entry in swVersions, the loop goes on to later
                    // entries. The return below leaves only the lambda, and the captured version
                    // is then returned to the caller.
                    foreach (KeyValuePair<uint, string> hwID in hwIDs)
                    {
                        var deviceHID = new DeviceHID(hwID.Value);
                        if (deviceHID.Equals(hid))
                        {
                            var id = hwID.Key;
                            if (swVersions.ContainsKey(id))
                            {
                                // The stored version is cast from uint to int for the caller.
                                version = (int)swVersions[id];
                                return;
                            }
                        }
                    }
                }
            );

            return version;

        }

        public string GetFreeDeviceVersion()
        {
            // Stays empty when no stored hardware ID equals zFREEPID. Otherwise it holds the
            // version the bus driver reports for the first matching ID in enumeration order, and
            // that query runs while mutexLock is held.
            string freeVersion = "";
            mutexLock.ExecuteCodeUsingLock(
                () => {
                    foreach (KeyValuePair<uint, string> hwID in hwIDs)
                    {
                        var deviceHID = new DeviceHID(hwID.Value);
                        if (deviceHID.Equals(zFREEPID))
                        {
                            var id = hwID.Key;
                            freeVersion = busDriver.get_FreeVersion(id);
                            return;
                        }
                    }
                }
            );

            return freeVersion;

        }

        public int FindItemByHID(DeviceHID hid)
        {
            // The loop does not stop at the first match. If two IDs share a HID, the one
            // enumerated last is returned, so with entries 3 and 7 both matching, the result is
            // whichever comes second.
            int foundItem = -1;
            mutexLock.ExecuteCodeUsingLock(
                () => {
                    foreach (KeyValuePair<uint, string> hwID in hwIDs)
                    {
                        var deviceHID = new DeviceHID(hwID.Value);
                        if (deviceHID.Equals(hid))
                        {
                            // The uint key is cast to int, so callers such as IsConnected compare
                            // the result against -1.
                            foundItem = (int) hwID.Key;
                        }
                    }
                }
            );
            
            return foundItem;
        }

        /// <summary>
        /// Handles a connect or disconnect notification from the bus driver. A connecting Apex or
        /// Apex Raw keyboard with region ID 0 leads to a request event, and the method returns
        /// without recording the device or raising the connect event. Every other notification goes
        /// through bookkeeping and then FireConnectEvent.
        /// </summary>
        private void busDriver_Connect(int ID, bool IsConnect, int Device)
        {
            // While initializing is set, notifications are dropped entirely: hwIDs is not updated
            // and no event is raised.
            if (initializing)
            {
                return;
            }
            LogWriter.LogSystem("busDriver_Connect");
            // A negative ID is logged with a localized message and ignored, before any cast to
            // uint could turn it into a large device ID.
            if (ID < 0)
            {
                LogWriter.LogSystem(new LString("{f50b2275-8e72-4600-a1c0-3a4e2d64924d}", "Invalid id").Translated);
                return;
            }


            if (IsConnect)
            {
                // The hardware ID is read only on connect: a device that is gone can no longer
                // report it.
                string HWID = this.GetHardwareID((uint) ID);
                var deviceHID = new DeviceHID(HWID);
                // Apex Raw is recognised by comparing only the Pid of the hardware ID, not the
                // full DeviceHID.
                if (deviceHID.Pid == zApexRawPID.Pid)
                {
                    int apexId = GetApexRawRegionID();
                    if (apexId == 0)
                    {

                        uint keyboardFirmwareVersion = 0;
                        // If the first firmware read throws, it is tried once more. If the second
                        // attempt also throws, the exception leaves this method and no event is
                        // raised.
                        try
                        {
                            keyboardFirmwareVersion = busDriver.get_KKDFirmwareVersion((uint) ID);
                        }
                        catch
                        {
                            keyboardFirmwareVersion = busDriver.get_KKDFirmwareVersion((uint)ID);
                        }
                        // The range check is inclusive at both ends. Firmware inside it raises
                        // requestApexRawFWUpdate with null sender and args. Anything outside it
                        // raises requestRegionInput with the Pid. In both cases the method returns
                        // before UpdateConnectionsAndVersions, so hwIDs and connect listeners
                        // never see this connection.
                        if (keyboardFirmwareVersion >= APEX_RAW_MIN_FW_VERSION && keyboardFirmwareVersion <= APEX_RAW_MAX_FW_VERSION)
                        {
                            if (requestApexRawFWUpdate != null)
                                requestApexRawFWUpdate(null, null);
                            return;                            
                        }

                        if (requestRegionInput != null)
                            requestRegionInput(deviceHID.Pid);
                        return;
                    }
                }
                else if (deviceHID.Pid == zApexPID.Pid)
                {
                    // A plain Apex with region ID 0 always leads to the region request, with no
                    // firmware check, and is likewise left unregistered.
                    int apexId = GetApexRegionID();
                    if (apexId == 0)
                    {
                        if (requestRegionInput != null)
                            requestRegionInput(deviceHID.Pid);
                        return;
                    }
                }
            }

            // Disconnects always reach this point, because the region checks apply only to
            // connects. Bookkeeping runs before listeners are notified, so a connect handler
            // already finds the device in hwIDs and, for most families, its version in swVersions.
            UpdateConnectionsAndVersions(ID, IsConnect);

            FireConnectEvent(ID, IsConnect, Device);
        }

        /// <summary>
        /// Keeps hwIDs in step with the bus driver and, on connect, prepares each recognised device
        /// family and records its firmware version in swVersions. It is called only from
        /// busDriver_Connect. It runs on the notifying thread and may block there for seconds.
        /// </summary>
        private void UpdateConnectionsAndVersions(int ID, bool IsConnect)
        {
            LogWriter.LogSystem("UpdateConnectionsAndVersions");
            SystemOutput.WriteLine("{0} {1}", ID, IsConnect);
            // On connect the ID is read fresh from the bus driver. On disconnect it is taken from
            // hwIDs before the entry is removed, so the family checks below still recognise the
            // device that is leaving. An ID that was never recorded falls back to an empty string.
            string HWID = "";
            if (IsConnect)
                HWID = GetHardwareID((uint) ID);
            else if (hwIDs.ContainsKey((uint)ID))
                HWID = hwIDs[(uint) ID];
            var deviceHID = new DeviceHID(HWID);

            mutexLock.ExecuteCodeUsingLock(()=> {
                // A repeated connect for the same ID overwrites the stored HID, and removing an
                // unknown ID leaves hwIDs unchanged.
                if (IsConnect)
                    hwIDs[(uint)ID] = HWID;
                else
                    hwIDs.Remove((uint)ID);
            }
            );

            // Up to DeviceIsWoWGold the family checks are separate if statements, so a HID
            // matching several of them runs each matching block in turn. From DeviceIsSensei
            // onward they form one else-if chain in which only the first match runs. Nearly every
            // block acts only on connect.
            if (DeviceIsWoWWireless(deviceHID) || DeviceIsWoWWirelessBase(deviceHID))
            {
                if (IsConnect)
                {
                    Thread.Sleep(1000); // wait to be able to ask version
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    int channel = 0;
                    int speed = 0;
                    // The wireless parameters are read into local variables here.
                    WoWWirelessGetWirelessParams(ref channel, ref speed);
                }
            }
            if (DeviceIsD3(deviceHID))
            {
                if (IsConnect)
                {
                    // This block and the similar ones that follow pause, switch the device to
                    // application mode, then read its firmware version. The one-second sleep
                    // blocks the calling thread. A read that throws twice propagates out through
                    // busDriver_Connect, so FireConnectEvent is not reached.
                    Thread.Sleep(1000);
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsSenseiRaw(deviceHID))
            {
                if (IsConnect)
                {
                    Thread.Sleep(1000);
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsWoTMouse(deviceHID))
            {
                if (IsConnect)
                {
                    Thread.Sleep(1000);
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsGW2Sensei(deviceHID))
            {
                if (IsConnect)
                {
                    Thread.Sleep(1000);
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsCODSensei(deviceHID))
            {
                if (IsConnect)
                {
                    Thread.Sleep(1000);
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsKana(deviceHID))
            {
                if (IsConnect)
                {
                    // Kana, and the blocks after it, switch mode without the one-second pause used
                    // above.
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsKanaV2(deviceHID))
            {
                if (IsConnect)
                {
                    // KanaV2 reads its version without first switching to application mode.
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsDOTA2(deviceHID))
            {
                if (IsConnect)
                {
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsCSGO(deviceHID))
            {
                if (IsConnect)
                {
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsKinzuV2(deviceHID))
            {
                if (IsConnect)
                {
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsKinzuV21(deviceHID))
            {
                if (IsConnect)
                {
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsWoWGold(deviceHID))
            {
                if (IsConnect)
                {
                    busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }

            if (DeviceIsSensei(deviceHID))
            {
                if (IsConnect)
                {
                    // hasSensei is set on every Sensei connect, whatever the control mode. The
                    // version is read only when senseiDriverControlMode is on, so otherwise
                    // GetSWVersion returns -1 for this device.
                    hasSensei = true;
                    if (senseiDriverControlMode)
                    {
                        int retryCount = 0;
                        RetryIfCommProblemSensei(retryCount, () =>
                        {
                            // The driver is opened, put into driver control mode, queried and
                            // closed in that order. The version is read between open and close,
                            // and the whole sequence is handed to RetryIfCommProblemSensei with a
                            // starting count of 0.
                            senseiMouseDriver.X2Open(SENSEI_ID);
                            X2SetDriverControlMode(true, true);
                            uint senseiVersion = senseiMouseDriver.X2Version;
                            swVersions[(uint)ID] = senseiVersion;
                            senseiMouseDriver.X2Close();
                        }
                        );
                    }
                }
                else
                {
                    // On disconnect hasSensei is not simply cleared; CheckHasSensei decides
                    // whether it stays set.
                    CheckHasSensei();
                }
            }
            else if (DeviceIsMLGSensei(deviceHID))
            {
                // if sensei is connecting
                if (IsConnect)
                {
                    // The MLG Sensei path has the same structure, using the MLG flags, driver, ID
                    // and retry helper.
                    hasMLGSensei = true;
                    if (mlgSenseiDriverControlMode)
                    {
                        int retryCount = 0;
                        RetryIfCommProblemMLG(retryCount, () =>
                        {
                            mlgMouseDriver.X2Open(MLG_SENSEI_ID);
                            MLGSetDriverControlMode(true, true);
                            var namsterVersion = mlgMouseDriver.X2Version;
                            swVersions[(uint) ID] = namsterVersion;
                            mlgMouseDriver.X2Close();
                        }
                        );
                    }
                }
                else
                {
                    // CheckHasMLGSensei decides whether hasMLGSensei stays set after a disconnect.
                    CheckHasMLGSensei();
                }
            }
            else if (DeviceIsZboardV2(deviceHID))
            {
                if (IsConnect)
                {
                    uint byte1;
                    uint byte2;
                    // The ZboardV2 version is read through GetVersion rather than
                    // get_KKDFirmwareVersion, and this block writes nothing to swVersions.
                    GetVersion((uint)ID, out byte1, out byte2);
                }
            }
            else if (DeviceIsApexRaw(deviceHID))
            {
                if (IsConnect)
                {
                    // This loop asks for application mode and reads the mode back, up to 1000
                    // times. It sleeps 100 ms only when Z11GetMode throws, and a thrown read
                    // counts as bootloader. It stops as soon as application mode is reported.
                    var sleepDuration = 100;
                    KKDModes mode = KKDModes.KKD_MODE_BOOTLOADER;
                    UInt32 passcode = 0;
                    int count = 0;
                    for (int i = 0; i < 1000; i++)
                    {
                        busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                        try
                        {
                            busDriver.Z11GetMode((uint)ID, out mode, out passcode);
                        }
                        catch
                        {
                            mode = KKDModes.KKD_MODE_BOOTLOADER;
                            Thread.Sleep(sleepDuration);
                        }
                        if (mode == KKDModes.KKD_MODE_APPLICATION)
                            break;
                        count++;
                    }

                    
                    try
                    {
                        // The version is read even if the loop ended without reaching application
                        // mode.
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }
            else if (DeviceIsApex(deviceHID))
            {
                if (IsConnect)
                {
                    // Unlike Apex Raw, this loop stops at the first Z11GetMode exception and
                    // sleeps 100 ms after each reply that is not application mode. A keyboard that
                    // stays in bootloader therefore blocks the caller for up to 1000 × 100 ms,
                    // about 100 seconds.
                    var sleepDuration = 100;
                    KKDModes mode = KKDModes.KKD_MODE_BOOTLOADER;
                    UInt32 passcode = 0;
                    int count = 0;
                    for (int i = 0; i < 1000; i++)
                    {
                        busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                        try
                        {
                            busDriver.Z11GetMode((uint)ID, out mode, out passcode);
                        }
                        catch
                        {
                            break;
                        }
                        if (mode == KKDModes.KKD_MODE_APPLICATION)
                            break;
                        Thread.Sleep(sleepDuration);
                        count++;
                    }

                    // The firmware is queried only once application mode was confirmed.
                    if (mode == KKDModes.KKD_MODE_APPLICATION)
                    {
                        try
                        {
                            swVersions[(uint) ID] = busDriver.get_KKDFirmwareVersion((uint) ID);
                        }
                        catch
                        {
                            swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                        }
                    }
                    else
                    {
                        // A keyboard that never reached application mode is recorded with version
                        // 0, which GetSWVersion returns as 0 rather than the -1 it returns for a
                        // device with no stored version.
                        swVersions[(uint) ID] = 0;
                        return;
                    }
                }
            }
            else if (DeviceIsGW2KB(deviceHID))
            {
                if (IsConnect)
                {
                    // GW2KB uses the same mode loop as Apex Raw: it sleeps only on exceptions and
                    // reads the version whatever mode was reached.
                    var sleepDuration = 100;
                    KKDModes mode = KKDModes.KKD_MODE_BOOTLOADER;
                    UInt32 passcode = 0;
                    int count = 0;
                    for (int i = 0; i < 1000; i++)
                    {
                        busDriver.KKDSetMode((uint)ID, KKDModes.KKD_MODE_APPLICATION);
                        try
                        {
                            busDriver.Z11GetMode((uint)ID, out mode, out passcode);
                        }
                        catch
                        {

                            mode = KKDModes.KKD_MODE_BOOTLOADER;
                            Thread.Sleep(sleepDuration);
                        }
                        if (mode == KKDModes.KKD_MODE_APPLICATION)
                            break;
                        count++;
                    }
                    try
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                    catch
                    {
                        swVersions[(uint)ID] = busDriver.get_KKDFirmwareVersion((uint)ID);
                    }
                }
            }
            else if (DeviceIsMSIGT70(deviceHID))
            {
                if (IsConnect)
                {
                    bool ok = false;
                    // MSI devices first get special mode enabled and then a series of Fn link
                    // pairs passed as raw codes. GT70, GE Color, GS and GT72 set four pairs, and
                    // GE Mono sets only the first two. No firmware version is stored for these
                    // models.
                    busDriver.SetMSISpecialMode((uint)ID, true, out ok);
                    busDriver.SetMSIFnLink((uint)ID, 0x1e, 0xa8);
                    busDriver.SetMSIFnLink((uint)ID, 0x1f, 0xa9);
                    busDriver.SetMSIFnLink((uint)ID, 0x20, 0xaa);
                    busDriver.SetMSIFnLink((uint)ID, 0x21, 0xab);
                }
            }
            else if (DeviceIsMSIGEMono(deviceHID))
            {
                if (IsConnect)
                {
                    bool ok = false;
                    busDriver.SetMSISpecialMode((uint)ID, true, out ok);
                    busDriver.SetMSIFnLink((uint)ID, 0x1e, 0xa8);
                    busDriver.SetMSIFnLink((uint)ID, 0x1f, 0xa9);
                }
            }
            else if (DeviceIsMSIGEColor(deviceHID))
            {
                if (IsConnect)
                {
                    bool ok = false;
                    busDriver.SetMSISpecialMode((uint)ID, true, out ok);
                    busDriver.SetMSIFnLink((uint)ID, 0x1e, 0xa8);
                    busDriver.SetMSIFnLink((uint)ID, 0x1f, 0xa9);
                    busDriver.SetMSIFnLink((uint)ID, 0x20, 0xaa);
                    busDriver.SetMSIFnLink((uint)ID, 0x21, 0xab);
                }
            }
            else if (DeviceIsMSIGS(deviceHID))
            {
                if (IsConnect)
                {
                    bool ok = false;
                    busDriver.SetMSISpecialMode((uint)ID, true, out ok);
                    busDriver.SetMSIFnLink((uint)ID, 0x1e, 0xa8);
                    busDriver.SetMSIFnLink((uint)ID, 0x1f, 0xa9);
                    busDriver.SetMSIFnLink((uint)ID, 0x20, 0xaa);
                    busDriver.SetMSIFnLink((uint)ID, 0x21, 0xab);
                }
            }
            else if (DeviceIsMSIGT72(deviceHID))
            {
                if (IsConnect)
                {
                    bool ok = false;
                    busDriver.SetMSISpecialMode((uint)ID, true, out ok);
                    busDriver.SetMSIFnLink((uint)ID, 0x1e, 0xa8);
                    busDriver.SetMSIFnLink((uint)ID, 0x1f, 0xa9);
                    busDriver.SetMSIFnLink((uint)ID, 0x20, 0xaa);
                    busDriver.SetMSIFnLink((uint)ID, 0x21, 0xab);
                }
            }
            
        }

        private void FireConnectEvent(int ID, bool IsConnect, int Device)
        {
            // The two handlers fire in a fixed order: internalConnect first, then OnConnect.
            if (this.internalConnect != null)
            {
                // internalConnect is raised even when no public OnConnect subscriber exists.
                internalConnect(ID, IsConnect, Device);
            }
            if (this.OnConnect != null)
                OnConnect(ID, IsConnect, Device);
        }

        private void busDriver_RecordKey(uint ID, uint UsagePage, uint UsageID, bool IsPress)
        {
            // Logs the arrival time in milliseconds, computed from DateTime.Now ticks.
            DebugOutput.Print("Bus driver record key {0}", DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
            // Events on usage page 0x9 with usage ID 6 or above are dropped before OnRecordKey:
            // page 0x9 with ID 5 passes, ID 6 does not. Other usage pages pass whatever their ID.
            if (UsagePage == 0x9 && UsageID >= 6)
                return;

            if (this.OnRecordKey != null)
                this.OnRecordKey(ID, UsagePage, UsageID, IsPress);
        }

        private void busDriver_MesureKey(uint ID, uint UsagePage, uint UsageID, bool IsPress, uint ClickTime)
        {
            // The timestamp is in milliseconds, as in busDriver_RecordKey.
            DebugOutput.Print("Bus driver measure key {0}", DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
            // internalMesureKey is raised before the public OnMesureKey, and neither is skipped
            // when the other is null.
            if (this.internalMesureKey != null)
            {
                internalMesureKey(ID, UsagePage, UsageID, IsPress, ClickTime);
            }
            if (this.OnMesureKey != null)
                this.OnMesureKey(ID, UsagePage, UsageID, IsPress, ClickTime);
        }

        /// <summary>
        /// This delegates to GetHardwareID, so the returned string carries the same substitutions,
        /// and the state check runs twice.
        /// </summary>
        public string GetHardwareIDDontReplace(uint id)
        {
            CheckBusDriverStateAllows();
            return GetHardwareID(id);
        }
        
        /// <summary>
        /// Asks the bus driver for the raw hardware ID on every call, with no caching, then
        /// rewrites it. Both busDriver_Connect and UpdateConnectionsAndVersions go through here, so
        /// hwIDs and every DeviceHID comparison see the rewritten form.
        /// </summary>
        public string GetHardwareID(uint id)
        {
            CheckBusDriverStateAllows();
            string HWID = busDriver.GetHardwareID(id);
            // Every occurrence of "_1332" is replaced with "_1330", so IDs containing either
            // substring compare equal afterward.
            HWID = HWID.Replace("_1332", "_1330");

            // Only IDs that begin with ACPI, in any letter case, go on to the computer-ID lookup.
            // The unkown out value is not used further.
            if (HWID.StartsWith("ACPI", StringComparison.InvariantCultureIgnoreCase))
            {
                uint computerID = 0;
                uint unkown = 0;
                busDriver.MsiGetComputerID(id, out unkown, out computerID);
                
                // The computer ID selects which code replaces PNP0303. For example, 0x10e6 turns
                // "PNP0303" into "PNP0305", 0x10be and 0x10ec leave it unchanged, and any value
                // not listed falls to the default. IDs without PNP0303 pass through every case
                // unchanged.
                switch (computerID)
                {
                    case 0x10be:
                    case 0x10ec:
                        break;
                    case 0x10df:
                        HWID = HWID.Replace("PNP0303", "PNP0304");
                        break;
                    case 0x10e0:
                    case 0x10e6:
                    case 0x10fe:
                        HWID = HWID.Replace("PNP0303", "PNP0305");
                        break;
                    case 0x10e1:
                    case 0x10e7:
                    case 0x10ff:
                        HWID = HWID.Replace("PNP0303", "PNP0306");
                        break;
                    case 0x1107:
                    case 0x1108:
                        HWID = HWID.Replace("PNP0303", "PNP0307");
                        break;
                    case 0x1109:
                    case 0x110a:
                        HWID = HWID.Replace("PNP0303", "PNP0308");
                        break;
                    case 0x10fd:
                    case 0x1102:
                        HWID = HWID.Replace("PNP0303", "PNP0309");
                        break;
                    case 0x1103:
                    case 0x1104:
                        HWID = HWID.Replace("PNP0303", "PNP030A");
                        break;
                    case 0x1118:
                        HWID = HWID.Replace("PNP0303", "PNP030B");
                        break;
                    default:
                        // Any unlisted computer ID, including a zero that MsiGetComputerID leaves
                        // in place, maps PNP0303 to PNP0300.
                        HWID = HWID.Replace("PNP0303", "PNP0300");              
                        break;
                } 
            }
        
            return HWID;
        }

        
        /// <summary>
        /// This method and the action-list, enumeration and entry wrappers below share one pattern:
        /// run CheckBusDriverStateAllows, log the method name, then forward the arguments to
        /// busDriver and return its result unchanged.
        /// </summary>
        public void ActionListExecute(uint p)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListExecute");
            this.busDriver.ActionListExecute(p);
        }

        public void ActionListCreate()
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListCreate");
            this.busDriver.ActionListCreate();
        }

        public void ActionListAddPress(uint p, uint p_2, bool p_3)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListAddPress");
            this.busDriver.ActionListAddPress(p, p_2, p_3);
        }

        public void ActionListAddRelease(uint p, uint p_2, bool p_3)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListAddRelease");
            this.busDriver.ActionListAddRelease(p, p_2, p_3);
        }

        public void ActionListAddEvent(uint p, bool p_2)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListAddEvent");
            this.busDriver.ActionListAddEvent(p, p_2);
        }

        public void ActionListAddRepeat()
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListAddRepeat");
            this.busDriver.ActionListAddRepeat();
        }

        public void ActionListAddSpecial(uint p, uint p_2, uint p_3)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListAddSpecial");
            this.busDriver.ActionListAddSpecial(p, p_2, p_3);
        }

        public void ActionListAddDelay(uint p)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListAddDelay");
            this.busDriver.ActionListAddDelay(p);
        }

        public void ActionListAddMouseMovment(uint p, int p_2, bool p_3)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListAddMouseMovment");
            this.busDriver.ActionListAddMouseMovment(p, p_2, p_3);
        }

        /// <summary>
        /// The value from the bus driver's ActionListClose is returned as is, with no check here.
        /// </summary>
        public uint ActionListClose()
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListClose");
            return this.busDriver.ActionListClose();
        }

        public uint EnumerateDevices()
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("EnumerateDevices");
            // The count or value from EnumerateDevices is passed through unchanged; GetDeviceID
            // below takes its own index argument.
            return this.busDriver.EnumerateDevices();
        }

        public uint GetDeviceID(uint i)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("GetDeviceID");
            return this.busDriver.GetDeviceID(i);
        }

        public void ActionListReset()
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ActionListReset");
            this.busDriver.ActionListReset();
        }

        public void ClearDeviceEntry(uint p, uint p_2, uint p_3, uint p_4, bool p_5)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("ClearDeviceEntry");
            this.busDriver.ClearDeviceEntry(p, p_2, p_3, p_4, p_5);
        }

        public void SetDeviceEntry(uint p, uint p_2, uint p_3, uint p_4, bool p_5, uint sequencePress)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("SetDeviceEntry");
            this.busDriver.SetDeviceEntry(p, p_2, p_3, p_4, p_5, sequencePress);
        }

        public void SetKeyLink(uint p, uint p_2, uint p_3, uint p_4, uint linkedID)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("SetKeyLink");
            this.busDriver.SetKeyLink(p, p_3, p_4, linkedID);
        }

        public void SetMesureMode(uint deviceId, bool modeState)
        {
            CheckBusDriverStateAllows();
            LogWriter.LogSystem("SetMesureMode");
            this.busDriver.SetMesureMode(deviceId, modeState);
        }

        #region connection events

        public void SimulateUserSwith(bool p)
        {
            // False restores the driver connection and then reapplies CurrentZboardMode. The
            // connection is activated first, so the mode is set on a live connection. True only
            // deactivates it.
            if (!p)
            {
                AtivateDriverConnection();
                SetZBordMode(CurrentZboardMode);
            }
            else
            {
                DeactivateDriverConnection();
            }
        }

        
        #endregion connection events


        #region macros

        public void ClearAllMacros(uint handle)
        {
            // Builds a table with one entry per function key, maxNumberOfFunctionKeys in all. Each
            // entry is set to emptyGuid, and the full table is written through WriteMacroTable for
            // the given handle. If maxNumberOfFunctionKeys is 0, an empty table is written.
            var newGuids = new Guid[maxNumberOfFunctionKeys];
            for (int i=0; i<maxNumberOfFunctionKeys; i++)
                newGuids[i] = emptyGuid;
            WriteMacroTable(handle, newGuids);
        }

        #endregion macros
    }
}
