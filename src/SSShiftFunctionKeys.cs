/*
 * Holds identity and macro data for function keys: an ID pairs a key number with a layer number,
 * optionally extended with a Guid or paired with a device handle, and a key couples an ID with its
 * list of actions. Key and device-key objects forward their layer, key, HID and page queries to
 * the ID they hold, so those values always come from the ID.
 */
using System;
using System.Collections.Generic;
using static DriverCommunication.ActionMemmory;

namespace DriverCommunication
{
    public class SSShiftFunctionKeys
    {
        public Dictionary<Guid, SSShiftFunctionKey> Keys
        {
            get { return keys; }
        }

        /// <summary>
        /// Exposed directly through Keys, so callers add and remove entries on this one instance.
        /// </summary>
        private readonly Dictionary<Guid, SSShiftFunctionKey> keys = new Dictionary<Guid, SSShiftFunctionKey>();
    }

    public class SSShiftDeviceFunctionKeyID
    {
        private readonly SSShiftFunctionKeyID id;
        private readonly uint deviceHandle;

        public SSShiftFunctionKeyID ID
        {
            get { return this.id; }
        }

        public int LayerNr
        {
            get { return this.id.LayerNr; }
        }

        public int KeyNr
        {
            get { return this.id.KeyNr; }
        }

        public int GetHID()
        {
            return this.id.GetHID();
        }

        public int GetPage()
        {
            return this.id.GetPage();
        }

        public uint DeviceHandle
        {
            get { return this.deviceHandle; }
        }

        /// <summary>
        /// Builds its own ID from the two numbers, keeping the device handle beside that ID rather
        /// than inside it.
        /// </summary>
        public SSShiftDeviceFunctionKeyID(int keyNr, int layerNr, uint deviceHandle)
        {
            this.id = new SSShiftFunctionKeyID(keyNr, layerNr);
            this.deviceHandle = deviceHandle;
        }
    }

    public class SSShiftFunctionKeyID
    {
        private readonly int layerNr;
        private readonly int keyNr;

        public int LayerNr
        {
            get { return layerNr; }
        }

        public int KeyNr
        {
            get { return keyNr; }
        }

        public int GetHID()
        {
            return HidFromNr(keyNr);
        }

        public int GetPage()
        {
            return 0x0C;
        }

        private int HidFromNr(int keyNr)
        {
            return -1;
        }

        /// <summary>
        /// Takes the key number first and the layer second, the reverse of the field order.
        /// </summary>
        public SSShiftFunctionKeyID(int keyNr, int layerNr)
        {
            this.layerNr = layerNr;
            this.keyNr = keyNr;
        }
    }

    /// <summary>
    /// Because it derives from SSShiftFunctionKeyID, it can be passed wherever a plain ID is
    /// expected, such as to SSShiftFunctionKey.
    /// </summary>
    public class SSShiftFunctionKeyIDWithGuid : SSShiftFunctionKeyID
    {
        private readonly Guid guid;

        public Guid Guid
        {
            get { return guid; }
        }

        public SSShiftFunctionKeyIDWithGuid(int keyNr, int layerNr, Guid guid)
            : base(keyNr, layerNr)
        {
            this.guid = guid;
        }
    }

    public class SSShiftFunctionKey
    {
        private readonly SSShiftFunctionKeyID id;
        private readonly List<FunctionKeyAction> macro;

        public SSShiftFunctionKeyID ID
        {
            get { return this.id; }
        }

        public int LayerNr
        {
            get { return this.id.LayerNr; }
        }

        public int KeyNr
        {
            get { return this.id.KeyNr; }
        }

        public int GetHID()
        {
            return this.id.GetHID();
        }

        public int GetPage()
        {
            return this.id.GetPage();
        }

        public List<FunctionKeyAction> Macro
        {
            get { return macro; }
        }

        /// <summary>
        /// Stores the list reference as given, so changes through Macro reach the caller's list; a
        /// null id makes every forwarding member throw NullReferenceException.
        /// </summary>
        public SSShiftFunctionKey(SSShiftFunctionKeyID id, List<FunctionKeyAction> macro)
        {
            this.id = id;
            this.macro = macro;
        }
    }
}
