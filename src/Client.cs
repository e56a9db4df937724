/*
 * Wraps one OPC Automation server connection. Connect builds a single subscribed group, adds the
 * items listed in itemIDs using 1-based client handles, and stores each accepted item in
 * dataCenter under its handle. Data-change events are passed to the thread pool, where ThreadProc
 * updates the matching Data entries under a lock and then calls Data_Change. Writes look up server
 * handles in dataCenter, either one item at a time or as a padded batch through AsyncWrite, whose
 * completion goes to Async_WriteMuchComplete. Connect must run first, since refresh and writes use
 * the group and item collections it sets up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OPCAutomation;

using System.Threading;
using System.Timers;
namespace OPC_Client
{
    /// <summary>
    /// Holds the latest state of one subscribed item, identified by its client handle in id and its
    /// server handle in serverID.
    /// </summary>
    [Serializable]
    public   class Data
    {
        public int id { get; set; }
        public int serverID { get; set; }
        public string description { get; set; }
        public object value { get; set; }
        public string quality { get; set; }
        public DateTime DateTime1 { get; set; }
        public string  itemID{ get; set; }
        public string timeStamp{ get; set; }
        public string batchNum { get; set; }
        public string equipMentCode { get; set; }
        public string dataType { get; set; }

        public string equipMentCode1 { get; set; }
        public string str1 { get; set; }
        public string  str2 { get; set; }
        /// <summary>
        /// Until the first data change arrives, an entry reads as value 0 with quality "Bad" and
        /// its creation time in DateTime1; serverID stays 0 until Connect sets it.
        /// </summary>
        public Data()
        {
            id = 0;
            description = "";
            value = 0;
            quality = "Bad";
            DateTime1 = DateTime.Now;
            itemID = "";
            timeStamp = "";
            batchNum = "";
            equipMentCode = "";
            equipMentCode1 = "";
            str1 = "";
            str2 = "";
            dataType = "";
        }
    }
    public class Client
    {
        #region 变量
        private OPCServer Server1 = null;
        private OPCGroups Groups1 = null;
        private OPCGroup Group1 = null;
        private OPCItems Items1 = null;
        /// <summary>
        /// Set true only when Connect finishes, and set false by the shutdown handler when the
        /// server is no longer running.
        /// </summary>
        public  bool isConnected = false;
        /// <summary>
        /// ClientHandles is the 1-based array of client handles from the server, so element k is a
        /// key into dataCenter.
        /// </summary>
        public delegate void DataChange(int NumItems, ref Array ClientHandles);
       
        public DataChange Data_Change = null;

        public string _opcServerName;


        /// <summary>
        /// Keyed by client handle, which Connect makes equal to the item's index in itemIDs.
        /// </summary>
        public  Dictionary<int, Data> dataCenter = new Dictionary<int, Data>();
        /// <summary>
        /// itemIDs, descritions and equipMentCodes are parallel lists, and index k describes item
        /// k. Callers must append to all three together, because Connect reads descritions[k] and
        /// equipMentCodes[k] for every k.
        /// </summary>
        public  List<string> itemIDs = new List<string>();
        public List<string> descritions = new List<string>();
        public List<string> equipMentCodes = new List<string>();
        /// <summary>
        /// Lets only one ThreadProc run at a time, so pool threads apply their batches to
        /// dataCenter one after another.
        /// </summary>
        private object obj_DataChange = new object();//线线程状态



        #endregion
        #region 方法
        public Client()
        {
     
            // Slot 0 holds a placeholder so that real items start at index 1, which matches the
            // 1-based arrays used by OPC Automation.
            itemIDs.Add("0");
            descritions.Add("0");
            equipMentCodes.Add("0");
            
            // Default ProgID; the field is public and can be changed before Connect.
            _opcServerName = "Kepware.KEPServerEX.V6";
        }


       


        //异步写功能已完成
        public delegate void AsyncWriteMuchComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors);
       
        public AsyncWriteMuchComplete Async_WriteMuchComplete = null;//用于写成功响应事件



        /// <summary>
        /// Passes the per-item write results on to the caller; without an assigned handler they are
        /// dropped.
        /// </summary>
        private void Group1_AsyncWriteComplete(int TransactionID, int NumItems, ref Array ClientHandles, ref Array Errors)
        {
           
            if (Async_WriteMuchComplete != null)
            {
                Async_WriteMuchComplete(TransactionID, NumItems, ref ClientHandles, ref Errors);
            }
        }


        /// <summary>
        /// Maps the VARIANT type code from CanonicalDataType to a display name. Array types are
        /// matched with the VT_ARRAY flag combined, so VT_ARRAY|VT_I2 gives "Short Array*", and any
        /// unlisted code gives "Default".
        /// </summary>
        private string GetDataType(short dataType)
        {
           
           
                switch ((VarEnum)dataType)
                {
                case VarEnum.VT_I2:
                    return "Short";
                case VarEnum.VT_I4:
                     return  "INT";
                case VarEnum.VT_R4:
                    return "REAL";
                case VarEnum.VT_R8:
                    return  "Double";
                case VarEnum.VT_DATE:
                    return "Date";
                case VarEnum.VT_BOOL:
                    return "BOOL";
                case VarEnum.VT_I1:
                    return "Char";
                case VarEnum.VT_UI1:
                    return "Byte";
                case VarEnum.VT_UI2:              
                    return "Word";
                case VarEnum.VT_UI4:                  
                    return "Double Word";
                case VarEnum.VT_ARRAY | VarEnum.VT_BOOL:
                    return "Boolean Array";
                case VarEnum.VT_ARRAY | VarEnum.VT_UI1:
                    return "Byte Array*";
                case VarEnum.VT_ARRAY | VarEnum.VT_I2:
                    return  "Short Array*";
                case VarEnum.VT_BSTR:
                    return "String";
                case VarEnum.VT_UI8:
                    return "QWord";
                case VarEnum.VT_I8:
                    return "LLong";
                default:
                    return "Default";
                }                   





        }
        /// <summary>
        /// Copies the event arguments into an object[] for the pool thread. Slot 0 is always 0 and
        /// the real TransactionID goes last in slot 6, which is the layout ThreadProc unpacks.
        /// </summary>
        private void Group_DataChange(int TransactionID, int NumItems, ref Array ClientHandles, ref Array ItemValues, ref Array Qualities, ref Array TimeStamps)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProc), new object[] { 0, NumItems, ClientHandles, ItemValues, Qualities, TimeStamps, TransactionID });
        }
        /// <summary>
        /// 192 is the OPC DA "good" quality code. Every other status, including good codes with
        /// limit bits set such as 193, is reported as "Bad".
        /// </summary>
        private string GetQuality(int status)
        {
            if(status== 192)
            {
                return "Good";
            }
            else
            {
                return"Bad";
            }
        }
        /// <summary>
        /// Group1 is null until Connect has run, so calling this earlier throws.
        /// </summary>
        public void AsyncRefreshAll() //异步刷新功能
        {

         
            int Cancelid;
            // Source 1 reads the server's cache and the transaction id is fixed at 1; every item
            // of the group is refreshed.
            Group1.AsyncRefresh(1, 1, out Cancelid);



        }
        /// <summary>
        /// Applies one data-change batch. The loop runs from 1 to ItemNum because the server arrays
        /// are 1-based, and handles missing from dataCenter are skipped.
        /// </summary>
        private void ThreadProc(Object obj)
        {
            lock (obj_DataChange)
            {
                Object[] objs = obj as object[];
                int TransID = (int)objs[0];
                int ItemNum = (int)objs[1];
               Array ClientHandles = (Array)objs[2];
                Array ItemValues = (Array)objs[3];
                Array Quality = (Array)objs[4];
                Array Times = (Array)objs[5];
                int TransactionID = (int)objs[6];

                for (int I = 1; I <= ItemNum; I++)
                {
                    int key = Convert.ToInt32(ClientHandles.GetValue(I));
                    // DateTime1 records when the client received the value, not the source time.
                    DateTime dateTime = DateTime.Now;
                    if (dataCenter.TryGetValue(key, out Data tmp))
                    {
                        tmp.value = ItemValues.GetValue(I);
                        tmp.quality = GetQuality((int)Quality.GetValue(I));
                        tmp.DateTime1 = dateTime;
                        DateTime  timeStamp= ((DateTime)Times.GetValue(I)).ToLocalTime();
                        // If converting to local time puts the stamp after now, the raw value is
                        // kept. For example, a stamp already in local time of 10:00 at UTC+8 would
                        // become 18:00, so 10:00 is used instead. The format writes four
                        // fractional digits after a colon.
                        if (timeStamp > DateTime.Now)
                        {
                            tmp.timeStamp = (((DateTime)Times.GetValue(I)).ToString("yyyy/MM/dd HH:mm:ss:ffff"));
                        }
                        else
                        {
                            tmp.timeStamp = timeStamp.ToString("yyyy/MM/dd HH:mm:ss:ffff");
                        }
                       
                    }
               

                }

               
                // The handler runs on the pool thread while the lock is held, so a slow handler
                // delays the next batch.
                if (Data_Change != null)
                {
                    Data_Change(ItemNum, ref ClientHandles);
                }
            }

        }
     

        #endregion

        private static System.Timers.Timer timer = new System.Timers.Timer(60 * 1000);


        #region 连接
        /// <summary>
        /// 连接服务器并订阅itemIDs中的项; item k gets client handle k and, when the server knows it,
        /// dataCenter[k].
        /// </summary>
        public void Connect()
        {
            Server1 = new OPCServer();
            Server1.Connect(_opcServerName);
            Server1.ServerShutDown += OPCServer_ServerShutDown;
            Groups1 = Server1.OPCGroups;
            Group1 = Groups1.Add("Group1");
            // The handlers are attached before AddItems, so callbacks for the newly added items
            // have a handler to reach.
            Group1.IsSubscribed = true;
            Group1.DataChange += Group_DataChange;
            Group1.AsyncWriteComplete += Group1_AsyncWriteComplete;
            Items1 = Group1.OPCItems;

            // Index 0 of both arrays is the padding slot, as in AsyncWriteMuchValue.
            Array ids = itemIDs.ToArray();
            // Handles run from 0 to Count-1, so item k gets handle k. For example, itemIDs
            // {"0","A","B"} gives AddItems(2, …) with A→1 and B→2, and slot 0 is ignored.
            Array clientHandles = Enumerable.Range(0, itemIDs.Count).ToArray();
            Items1.AddItems(itemIDs.Count - 1, ref ids, ref clientHandles, out Array serverHandles, out Array errors);
            for (int k = 1; k < itemIDs.Count; k++)
            {
                // An item the server rejects gets no entry.
                if ((int)errors.GetValue(k) == 0)
                {
                    int serverID = (int)serverHandles.GetValue(k);
                    // The indexer replaces any entry left by an earlier Connect for the same k.
                    // dataType comes from the server's canonical type for the item.
                    dataCenter[k] = new Data
                    {
                        id = k,
                        serverID = serverID,
                        itemID = itemIDs[k],
                        description = descritions[k],
                        equipMentCode = equipMentCodes[k],
                        dataType = GetDataType(Items1.GetOPCItem(serverID).CanonicalDataType)
                    };
                }
            }
            isConnected = true;
        }

        #endregion
        #region 断开连接处理

        /// <summary>
        /// Reason is not used. The connection is dropped only when the server reports a state other
        /// than running.
        /// </summary>
        private void OPCServer_ServerShutDown(string Reason)
        {
            if (Server1.ServerState !=(int)OPCServerState.OPCRunning)
            {
                Server1.Disconnect();
                isConnected = false;

            }
        }

        #endregion
        #region 写值--已完成
        /// <summary>
        /// 写单个值
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="value"></param>
        [System.ComponentModel.Description("写单个值")]
        public void WriteOneValue(int clientID, object value)
        {
            //提交写请求的入口

                int tmp_server_id = 0;
                    // An unknown clientID is ignored without error. Otherwise the value is written
                    // straight to the item, not through the group's async path.
                    if (dataCenter.TryGetValue(clientID, out Data tmp))
                    {
                        tmp_server_id = tmp.serverID;

                        Items1.GetOPCItem(tmp_server_id).Write(value);


                    }
        }
        /// <summary>
        /// 同时写多个值
        /// </summary>
        /// <param name="nums"></param>
        /// <param name="clientIDs"></param>
        /// <param name="values"></param>
        /// <param name="erros"></param>
        /// <param name="TransactionID"></param>
        /// <param name="cancelID"></param>
   [System.ComponentModel.Description("同时写多个值")]
        public void AsyncWriteMuchValue(int nums, List<int> clientIDs, List<Object> values, out Array erros, int TransactionID, out int cancelID)//异步批量写OPC参数
        {
            //提交写请求的入口
              List<int> tmp_server_ids = new List<int>();
              // Leading 0 gives the 1-based layout that AsyncWrite expects.
              tmp_server_ids.Add(0);

                // An id missing from dataCenter keeps its place with handle 0, which the server
                // rejects in erros, so the handles still match values by position.
                foreach (int clientID in clientIDs)
                {
                    if (dataCenter.TryGetValue(clientID, out Data tmp))
                    {

                        tmp_server_ids.Add(tmp.serverID);
                    }
                    else
                    {
                        tmp_server_ids.Add(0);
                    }
                }
                 
              // This pads a copy of values to the same 1-based layout; the caller's list stays as it was.
              values = new List<Object>(values);
              // nums should equal clientIDs.Count. For example, clientIDs {3,7} with values
              // {1.5,true} give handles {0,s3,s7}, values {0,1.5,true} and nums 2.
              values.Insert(0, 0);

              Array values_array = values.ToArray();
              Array server_handles_array = tmp_server_ids.ToArray();
              // erros holds the immediate 1-based per-item errors. The final results arrive later
              // with the same TransactionID through Group1_AsyncWriteComplete.
              Group1.AsyncWrite(nums, ref server_handles_array, ref values_array, out erros, TransactionID, out cancelID); //异步写入
        }

        #endregion

   

    }
}
