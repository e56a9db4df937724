// Stand-in for the OPCAutomation COM wrapper of OPC DA and for the OPC server behind it, so that
// OPC_Client runs without Windows. Only the members that OPC_Client calls, plus ShutDownAll for the
// host. Its address space is tags.csv beside this assembly: "item ID,VT code,initial value" a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace OPCAutomation
{
    public enum OPCServerState { OPCRunning = 1, OPCDisconnected }

    public delegate void ServerShutDownHandler(string Reason);
    public delegate void DataChangeHandler(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps);
    public delegate void AsyncWriteCompleteHandler(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors);

    public class OPCServer
    {
        private static readonly List<OPCServer> connected = new List<OPCServer>();
        internal Dictionary<string, Tag> tags = new Dictionary<string, Tag>();
        public int ServerState { get; private set; } = (int)OPCServerState.OPCDisconnected;
        public OPCGroups OPCGroups { get; }
        public event ServerShutDownHandler ServerShutDown;

        public OPCServer() { OPCGroups = new OPCGroups(this); }

        /// <summary>
        /// ProgID is ignored here, and the tags come from tags.csv, while the real
        /// OPCServer.Connect attaches to the server that the ProgID names.
        /// </summary>
        public void Connect(string ProgID)
        {
            DateTime loaded = DateTime.UtcNow;
            foreach (string[] f in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "tags.csv")).Where(line => line.Trim() != "").Select(line => line.Split(',')))
                tags[f[0]] = new Tag(short.Parse(f[1]), loaded, f[2] == "" ? null : f[2]);
            ServerState = (int)OPCServerState.OPCRunning;
            lock (connected) connected.Add(this);
        }

        public void Disconnect()
        {
            ServerState = (int)OPCServerState.OPCDisconnected;
            lock (connected) connected.Remove(this);
        }

        /// <summary>The host stops the server: every connected server leaves the running state and tells its clients.</summary>
        public static void ShutDownAll(string Reason)
        {
            OPCServer[] servers;
            lock (connected) servers = connected.ToArray();
            foreach (OPCServer server in servers)
            {
                server.ServerState = (int)OPCServerState.OPCDisconnected;
                server.ServerShutDown?.Invoke(Reason);
            }
        }
    }

    internal class Tag
    {
        public readonly short VT;
        public object Value;
        public DateTime Time;

        public Tag(short vt, DateTime time, string value)
        {
            VT = vt;
            Time = time;
            if (value != null && !Set(value, time)) throw new InvalidDataException("tags.csv: " + value);
        }

        /// <summary>Converts the value to the tag's type; false, and nothing changes, when it can't.</summary>
        public bool Set(object value, DateTime time)
        {
            Type type = (VarEnum)VT switch
            {
                VarEnum.VT_I2 => typeof(short), VarEnum.VT_I4 => typeof(int), VarEnum.VT_R4 => typeof(float),
                VarEnum.VT_R8 => typeof(double), VarEnum.VT_DATE => typeof(DateTime), VarEnum.VT_BOOL => typeof(bool),
                VarEnum.VT_I1 => typeof(sbyte), VarEnum.VT_UI1 => typeof(byte), VarEnum.VT_UI2 => typeof(ushort),
                VarEnum.VT_UI4 => typeof(uint), VarEnum.VT_I8 => typeof(long), VarEnum.VT_UI8 => typeof(ulong),
                _ => typeof(string)
            };
            try
            {
                Value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
            Time = time;
            return true;
        }
    }

    public class OPCGroups
    {
        private readonly OPCServer server;
        internal OPCGroups(OPCServer server) { this.server = server; }
        /// <summary>
        /// Name is ignored in this stub, while the real OPCGroups.Add gives the new group that
        /// name.
        /// </summary>
        public OPCGroup Add(string Name) => new OPCGroup(server);
    }

    public class OPCGroup
    {
        internal const int UnknownHandle = unchecked((int)0xC0040001), BadType = unchecked((int)0xC0040004);
        internal readonly OPCServer server;
        private int cancelIDs;
        public bool IsSubscribed { get; set; }
        public OPCItems OPCItems { get; }
        public event DataChangeHandler DataChange;
        public event AsyncWriteCompleteHandler AsyncWriteComplete;

        internal OPCGroup(OPCServer server)
        {
            this.server = server;
            OPCItems = new OPCItems(this);
        }

        internal static Array OneBased(Type type, int length) => Array.CreateInstance(type, new[] { length }, new[] { 1 });

        /// <summary>Sends the items' values as one DataChange; an item with no value has quality 0.</summary>
        internal void Send(int TransactionID, List<OPCItem> items)
        {
            int n = items.Count;
            Array handles = OneBased(typeof(int), n), values = OneBased(typeof(object), n);
            Array qualities = OneBased(typeof(int), n), times = OneBased(typeof(DateTime), n);
            for (int i = 1; i <= n; i++)
            {
                OPCItem item = items[i - 1];
                handles.SetValue(item.ClientHandle, i);
                values.SetValue(item.tag.Value, i);
                qualities.SetValue(item.tag.Value == null ? 0 : 192, i);
                times.SetValue(item.tag.Time, i);
            }
            if (n > 0) DataChange?.Invoke(TransactionID, n, ref handles, ref values, ref qualities, ref times);
        }

        /// <summary>
        /// This stub raises AsyncWriteComplete on the caller's thread before it returns, while the
        /// real AsyncWrite returns first and the completion arrives later as an event.
        /// </summary>
        public void AsyncWrite(int NumItems, ref Array ServerHandles, ref Array Values, out Array Errors, int TransactionID, out int CancelID)
        {
            Array handles = OneBased(typeof(int), NumItems), errors = OneBased(typeof(int), NumItems);
            List<OPCItem> written = new List<OPCItem>();
            DateTime now = DateTime.UtcNow;
            for (int i = 1; i <= NumItems; i++)
            {
                OPCItem item = OPCItems.Find(Convert.ToInt32(ServerHandles.GetValue(i)));
                int error = item == null ? UnknownHandle : item.tag.Set(Values.GetValue(i), now) ? 0 : BadType;
                handles.SetValue(item?.ClientHandle ?? 0, i);
                errors.SetValue(error, i);
                if (error == 0) written.Add(item);
            }
            Errors = errors;
            CancelID = ++cancelIDs;
            AsyncWriteComplete?.Invoke(TransactionID, NumItems, ref handles, ref errors);
            if (IsSubscribed) Send(0, written);
        }

        /// <summary>
        /// Source is ignored here, and the DataChange is sent before the call returns, while the
        /// real AsyncRefresh reads from cache or device as Source asks and reports later.
        /// </summary>
        public void AsyncRefresh(short Source, int TransactionID, out int CancelID)
        {
            CancelID = ++cancelIDs;
            Send(TransactionID, OPCItems.items.Values.ToList());
        }
    }

    public class OPCItems
    {
        internal const int UnknownItemID = unchecked((int)0xC0040007);
        private readonly OPCGroup group;
        internal readonly Dictionary<int, OPCItem> items = new Dictionary<int, OPCItem>();
        internal OPCItems(OPCGroup group) { this.group = group; }

        internal OPCItem Find(int ServerHandle) => items.TryGetValue(ServerHandle, out OPCItem item) ? item : null;

        public void AddItems(int NumItems, ref Array ItemIDs, ref Array ClientHandles, out Array ServerHandles, out Array Errors)
        {
            ServerHandles = OPCGroup.OneBased(typeof(int), NumItems);
            Errors = OPCGroup.OneBased(typeof(int), NumItems);
            for (int i = 1; i <= NumItems; i++)
            {
                if (group.server.tags.TryGetValue((string)ItemIDs.GetValue(i), out Tag tag))
                {
                    OPCItem item = new OPCItem(group, tag, Convert.ToInt32(ClientHandles.GetValue(i)), items.Count + 1);
                    items[item.ServerHandle] = item;
                    ServerHandles.SetValue(item.ServerHandle, i);
                }
                else
                {
                    Errors.SetValue(UnknownItemID, i);
                }
            }
        }

        public OPCItem GetOPCItem(int ServerHandle) => Find(ServerHandle) ?? throw new ArgumentException("unknown server handle " + ServerHandle);
    }

    public class OPCItem
    {
        private readonly OPCGroup group;
        internal readonly Tag tag;
        internal readonly int ClientHandle, ServerHandle;
        public short CanonicalDataType => tag.VT;

        internal OPCItem(OPCGroup group, Tag tag, int clientHandle, int serverHandle)
        {
            this.group = group;
            this.tag = tag;
            ClientHandle = clientHandle;
            ServerHandle = serverHandle;
        }

        public void Write(object Value)
        {
            if (!tag.Set(Value, DateTime.UtcNow)) throw new ArgumentException("the item can't take " + Value);
            if (group.IsSubscribed) group.Send(0, new List<OPCItem> { this });
        }
    }
}
