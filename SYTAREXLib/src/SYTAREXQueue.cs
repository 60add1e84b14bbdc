/*
 * Holds work items in a thread-safe FIFO, runs each one through a flow on a worker thread, and
 * keeps a JSON copy on disk. A producer builds a SYTAREXQueueItem, which loads its XML or text
 * when constructed; Enqueue then adds it and rewrites the store. When a suspend length is set,
 * producers wait once the queue reaches it, until dequeues bring it down to the resume length. The
 * worker peeks at the head, runs flow.Start then flow.Join, dequeues, saves, and calls the item's
 * action on status 0 or its error action on status 1. Create and CreateFromStore set the static
 * mainQueue, and MIBCTerminalServer gives each terminal its own queue and flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using GERTECMT720Connector;

namespace SYTAREXLib
{
    /// <summary>
    /// One unit of work in an SYTAREXQueue: the source document, the device it came from, and the
    /// actions to run once the flow has finished with it. XmlDoc is filled for xml-like formats;
    /// RawSource holds text read by the string constructors.
    /// </summary>
    public class SYTAREXQueueItem
    {
        /// <summary>
        /// Decides how the item is parsed and restored. In the string constructors, the prefixes
        /// xml, xml/, ret, ret/ and xmll/ get an XmlDoc.
        /// </summary>
        public string format { get; set; }
        /// <summary>
        /// Set only when this item read the file itself. When a document or text is passed in, it
        /// stays null, so items rebuilt by CreateFromStore carry no path in later saves.
        /// </summary>
        public string FilePath { get; set; }
        public XmlDocument XmlDoc { get; set; }
        public string RawSource { get; set; }
        public SYTAREXFlowUIDevice device { get; set; }
        public SYTAREXQueueAction action { get; set; }
        public SYTAREXQueueAction erroraction { get; set; }
        /// <summary>
        /// Filled only by the two constructors that take a filename. saveToStore does not write it,
        /// so it is lost across a restore.
        /// </summary>
        public string fileName { get; set; }

        /// <summary>
        /// The format is fixed to xml. XmlDocument.Load runs on the calling thread, so a missing or
        /// malformed file throws out of the constructor and nothing is queued.
        /// </summary>
        public SYTAREXQueueItem(string filepath, XmlDocument xmldoc, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null)
        {
            this.device = device;
            this.format = "xml";
            this.action = action;
            this.erroraction = erroraction;

            if (filepath != null)
            {
                if (xmldoc == null)
                {
                    FilePath = filepath;
                    XmlDoc = new XmlDocument();
                    XmlDoc.Load(FilePath);
                }
                else
                {
                    XmlDoc = xmldoc;
                }
            }
            else
            {
                // With no path, the given document is kept as it is, so passing null for both
                // leaves XmlDoc null.
                XmlDoc = xmldoc;
            }
        }
        /// <summary>
        /// Same as the constructor above, but a load failure is also written to the text log before
        /// it reaches the caller.
        /// </summary>
        public SYTAREXQueueItem(string format, string filepath, XmlDocument xmldoc, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null)
        {
            this.device = device;
            this.format = format;
            this.action = action;
            this.erroraction = erroraction;
            if (filepath != null)
            {
                if (xmldoc == null)
                {
                    try
                    {
                        FilePath = filepath;
                        XmlDoc = new XmlDocument();
                        XmlDoc.Load(FilePath);
                    } catch (Exception ex)
                    {
                        ETUtil.TxtLog.Debug(string.Format("error:{0},{1}","Mal formação de arquivo", ex.Message));
                        throw;
                    }
                }
                else
                {
                    XmlDoc = xmldoc;
                }
            }
            else
            {
                XmlDoc = xmldoc;
            }
        }
        /// <summary>
        /// Like the format-taking constructor, but load errors are not logged here; a malformed file
        /// makes Enqueue throw before anything is queued.
        /// </summary>
        public SYTAREXQueueItem(string format, string filepath, string filename, XmlDocument xmldoc, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null)
        {
            this.device = device;
            this.format = format;
            this.action = action;
            this.erroraction = erroraction;
            this.fileName = filename;
            if (filepath != null)
            {
                if (xmldoc == null)
                {
                    FilePath = filepath;
                    XmlDoc = new XmlDocument();
                    XmlDoc.Load(FilePath);
                }
                else
                {
                    XmlDoc = xmldoc;
                }
            }
            else
            {
                XmlDoc = xmldoc;
            }
        }
        /// <summary>
        /// When no RawSource is given, reads the whole file as text, then parses it as XML for
        /// xml-like formats. A RawSource that is passed in is used even when filepath is set, and
        /// the file is not opened.
        /// </summary>
        public SYTAREXQueueItem(string format, string filepath, string RawSource, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null)
        {
            this.format = format;
            this.device = device;
            this.action = action;
            this.erroraction = erroraction;

            if (filepath != null)
            {
                if (RawSource == null)
                {
                    try
                    {
                        // A read failure below is logged and then reaches the caller.
                        ETUtil.EventLogHelper.LogEvent(450, System.Diagnostics.EventLogEntryType.Information, filepath);
                        FilePath = filepath;
                        // StreamReader reads as UTF-8 unless the file starts with a byte-order
                        // mark for another encoding.
                        StreamReader sr = new StreamReader(filepath);                        
                        this.RawSource = sr.ReadToEnd();
                        ETUtil.TxtLog.Debug(string.Format("{0},{1}", "json:", this.RawSource));
                        sr.Close();
                    } catch (System.Exception ex) {
                        ETUtil.EventLogHelper.LogEvent(191, System.Diagnostics.EventLogEntryType.Information, string.Format("MIAT READ FILE ERROR: {0}\r\n{1}", ex.Message, ex.StackTrace));
                        throw;
                    }
                }
                else
                {
                    this.RawSource = RawSource;
                }
            }
            else
            {
                this.RawSource = RawSource;
            }
            // format must not be null here, because StartsWith would throw, nor RawSource for
            // xml-like formats, because LoadXml would.
            if (format == "xml" || format.StartsWith("xml/") || format == "ret" || format.StartsWith("ret/") || format.StartsWith("xmll/") )
            {
                XmlDoc = new XmlDocument();
                XmlDoc.LoadXml(this.RawSource);
            }
        }
        /// <summary>
        /// Same as the constructor above, but it also keeps a file name on the item, and a read
        /// failure goes to the text log instead of the event log before it is rethrown.
        /// </summary>
        public SYTAREXQueueItem(string format, string filepath, string filename, string RawSource, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null)
        {
            this.format = format;
            this.device = device;
            this.action = action;
            this.erroraction = erroraction;
            this.fileName = filename;
            if (filepath != null)
            {
                if (RawSource == null)
                {
                    try
                    {
                        ETUtil.EventLogHelper.LogEvent(450, System.Diagnostics.EventLogEntryType.Information, filepath);
                        FilePath = filepath;
                        StreamReader sr = new StreamReader(filepath);
                        this.RawSource = sr.ReadToEnd();
                        ETUtil.TxtLog.Debug(string.Format("{0},{1}", "json:", this.RawSource));
                        sr.Close();
                    }
                    catch (System.Exception ex)
                    {
                        ETUtil.TxtLog.Debug(string.Format("MIAT READ FILE ERROR: {0}\r\n{1}", ex.Message, ex.StackTrace));
                        throw;
                    }
                }
                else
                {
                    this.RawSource = RawSource;
                }
            }
            else
            {
                this.RawSource = RawSource;
            }
            // The same null rules as the constructor above apply.
            if (format == "xml" || format.StartsWith("xml/") || format == "ret" || format.StartsWith("ret/") || format.StartsWith("xmll/") )
            {
                XmlDoc = new XmlDocument();
                XmlDoc.LoadXml(this.RawSource);
            }
        }

        /// <summary>
        /// Runs the success action with this item as its argument; with a null action it does
        /// nothing.
        /// </summary>
        public void ExecuteAction()
        {
            if (this.action != null)
            {
                this.action.Execute(this);
            }
        }
        public void ExecuteErrorAction()
        {
            if (this.erroraction != null)
            {
                this.erroraction.Execute(this);
            }
        }
    }

    /// <summary>
    /// A FIFO of SYTAREXQueueItem with its own worker thread and a JSON store under Work named
    /// after queueName. Length limits throttle producers, and the store is rewritten on each
    /// enqueue and on each successful TryDequeue.
    /// </summary>
    public class SYTAREXQueue
    {
        // Static Members
        static public int stlengthcondition_suspend = -1;
        /// <summary>
        /// Together with stlengthcondition_suspend, these are the limits the two-argument
        /// constructor uses; -1 leaves throttling off unless they are changed before a queue is
        /// built.
        /// </summary>
        static public int stlengthcondition_resume = -1;
        /// <summary>
        /// The fallback flow for queues built without one. It is read once at construction, so a
        /// later change does not reach queues that already exist.
        /// </summary>
        static public SYTAREXFlow stflow { get; set; }
        /// <summary>
        /// The shared instance that the directory monitors enqueue into; each call to Create or
        /// CreateFromStore replaces it.
        /// </summary>
        static public SYTAREXQueue mainQueue { get; protected set; }

        // Mambers
        public Thread thread { get; protected set; }
        public bool isRunning { get; protected set; }
        /// <summary>
        /// Pause clears it and Resume sets it. While it is false, the worker keeps ticking but
        /// takes no items.
        /// </summary>
        public bool isProcessing { get; protected set; }
        /// <summary>
        /// True while producers must wait. Enqueue sets it at the suspend length, and a dequeue
        /// clears it at the resume length.
        /// </summary>
        public bool isSuspended { get; protected set; }
        public ConcurrentQueue<SYTAREXQueueItem> _queue { get; protected set; }
        public string queueName { get; set; }
        /// <summary>
        /// Milliseconds between worker ticks and between checks in the blocking waits; it defaults
        /// to 1000.
        /// </summary>
        public int interval { get; set; }
        protected SYTAREXFlow flow { get; set; }

        public int lengthcondition_suspend { get; set;  }
        /// <summary>
        /// The constructor normalizes these: both are -1 when throttling is off; otherwise resume
        /// lies between 0 and suspend minus one.
        /// </summary>
        public int lengthcondition_resume { get; set; }

        public SYTAREXQueue(string queueName = "main", SYTAREXFlow flow = null)
            : this(queueName, flow, SYTAREXQueue.stlengthcondition_suspend, SYTAREXQueue.stlengthcondition_resume)
        {
        }
        /// <summary>
        /// A suspend length above zero turns throttling on, and a resume length that is negative or
        /// not below it becomes 0. For example, suspend 10 with resume 3 stays as given, suspend 10
        /// with resume 15 becomes resume 0, and suspend 0 turns both into -1. The thread is not
        /// created until Start.
        /// </summary>
        public SYTAREXQueue(string queueName, SYTAREXFlow flow, int lengthcondition_suspend, int lengthcondition_resume)
        {
            this.queueName = queueName;
            this.isRunning = false;
            this.isProcessing = false;
            this.isSuspended = false;
            this.thread = null;            
            this.interval = 1000;
            this._queue = new ConcurrentQueue<SYTAREXQueueItem>();
            this.lengthcondition_suspend = lengthcondition_suspend;
            this.lengthcondition_resume = lengthcondition_resume;
            if (this.lengthcondition_suspend > 0)
            {
                if (this.lengthcondition_resume < 0)
                {
                    this.lengthcondition_resume = 0;
                }
                else if (this.lengthcondition_resume >= this.lengthcondition_suspend)
                {
                    this.lengthcondition_resume = 0;
                }
            }
            else
            {
                this.lengthcondition_suspend = -1;
                this.lengthcondition_resume = -1;
            }
            if (flow == null)
            {
                this.flow = SYTAREXQueue.stflow;
            }
            else
            {
                this.flow = flow;
            }
        }
        /// <summary>
        /// Builds &lt;entry assembly folder&gt;\Work\work.queue.&lt;queueName&gt;.json, for example
        /// work.queue.main.json, or work.queue.json for a null name. With create set, it makes the
        /// folder and seeds a missing file with [], so a first restore reads an empty list.
        /// </summary>
        static public string getQueueFilePath(string queueName, bool create = true)
        {
            string MAppPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            string dirPath = System.IO.Path.GetDirectoryName(MAppPath);
            string newDir = string.Format("{0}\\{1}", dirPath, "Work");
            if (create && !System.IO.Directory.Exists(newDir))
            {
                System.IO.Directory.CreateDirectory(newDir);
            }
            string filepath = string.Format("{0}\\{1}{2}{3}", newDir, "work.queue", queueName != null ? "." + queueName : "", ".json");
            if (create && !System.IO.File.Exists(filepath))
            {
                StreamWriter sw = new StreamWriter(filepath);
                sw.Write("[]");
                sw.Close();
            }
            return filepath;
        }
        /// <summary>
        /// Builds the same path for this queue's name. saveToStore passes false, so only the path
        /// is built, and StreamWriter makes the file if it is missing.
        /// </summary>
        public string getQueueFilePath(bool create = true)
        {
            string MAppPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            string dirPath = System.IO.Path.GetDirectoryName(MAppPath);
            string newDir = string.Format("{0}\\{1}", dirPath, "Work");
            if (create && !System.IO.Directory.Exists(newDir))
            {
                System.IO.Directory.CreateDirectory(newDir);
            }
            string filepath = string.Format("{0}\\{1}{2}{3}", newDir, "work.queue", queueName != null ? "." + queueName : "", ".json");
            if (create && !System.IO.File.Exists(filepath))
            {
                StreamWriter sw = new StreamWriter(filepath);
                sw.Write(Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
                sw.Close();
            }
            return filepath;
        }

        /// <summary>
        /// Builds a queue with the given limits and makes it mainQueue, replacing the earlier
        /// reference; the new queue is not started.
        /// </summary>
        static public SYTAREXQueue Create(string queueName = "main", SYTAREXFlow flow = null, int lengthcondition_suspend = -1, int lengthcondition_resume = -1)
        {
            mainQueue = new SYTAREXQueue(queueName, flow, lengthcondition_suspend, lengthcondition_resume);
            return mainQueue;
        }
        
        /// <summary>
        /// Rebuilds the queue from its JSON file. Items are re-enqueued with ignoresuspension so
        /// that a long backlog cannot block startup. Device is null for restored items, and the
        /// given actions replace whatever the items had before. Formats not listed in the switch
        /// are dropped, and so is an item that cannot be rebuilt; both errors are logged. When the
        /// store cannot be read, mainQueue is left as a previous queue, or a new empty one.
        /// </summary>
        static public SYTAREXQueue CreateFromStore(string queueName = "main", SYTAREXFlow flow = null, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null)
        {
            try
            {
                // Passing true makes a missing store file appear as [], so a first run restores
                // nothing.
                System.IO.StreamReader sr = new StreamReader(getQueueFilePath(queueName, true));
                string json = sr.ReadToEnd();
                ETUtil.TxtLog.Debug(string.Format("{0},{1}", "json:", json));
                sr.Close();
                List<SYTAREXSimpleQueueItem> l = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SYTAREXSimpleQueueItem>>(json);

                // The new queue becomes mainQueue before any item is added, so if a later item
                // fails, the items rebuilt so far stay in place.
                mainQueue = new SYTAREXQueue(queueName, flow);

                for (int i = 0; i < l.Count(); i++)
                {
                    switch (l[i].format)
                    {
                        case "ret/venda":
                        case "ret/cliente":
                        case "xmll/venda":
                        case "xml/venda":
                        case "xml/cliente":
                        case "xml/nfe":
                            try
                            {
                                XmlDocument xmldoc = new XmlDocument();
                                // The stored Source is the XML text written by saveToStore. It is
                                // parsed again here so the item gets an XmlDoc without reading the
                                // original file.
                                xmldoc.LoadXml(l[i].Source);
                                // Each Enqueue rewrites the store file with what has been rebuilt
                                // so far, so an item that fails here is dropped from it.
                                mainQueue.Enqueue(l[i].format, l[i].FilePath, xmldoc, null, action, erroraction, true);
                            }
                            catch (Exception ex)
                            {
                                ETUtil.EventLogHelper.LogEvent(3119, System.Diagnostics.EventLogEntryType.Error, string.Format("QUEUE RESTORE ITEM ERROR: {0}\r\n{1}", ex.Message, ex.StackTrace));
                            }
                            break;
                        case "txt/arquivodevenda":
                        case "txt/cliente":
                        case "txt/estornodevenda":
                            try
                            {
                                // Source is passed as RawSource, so the original file is not read
                                // again and these formats get no XmlDoc.
                                mainQueue.EnqueueStr(l[i].format, l[i].FilePath, l[i].Source, null, action, erroraction, true);
                            }                                
                            catch (Exception ex)
                            {
                                ETUtil.EventLogHelper.LogEvent(3119, System.Diagnostics.EventLogEntryType.Error, string.Format("QUEUE RESTORE ITEM ERROR: {0}\r\n{1}", ex.Message, ex.StackTrace));
                            }
                            break;
                    }
                }
            }
            catch (Exception ex) {
                ETUtil.EventLogHelper.LogEvent(3120, System.Diagnostics.EventLogEntryType.Error, string.Format("QUEUE RESTORE ERROR: {0}\r\n{1}", ex.Message, ex.StackTrace));
                if (mainQueue == null)
                {
                    mainQueue = new SYTAREXQueue(queueName, flow);
                }
            }
            return mainQueue;
        }

        /// <summary>
        /// Create is called without limits, so its defaults of -1 leave throttling off, and the
        /// worker starts at once.
        /// </summary>
        static public SYTAREXQueue createAndLoad(string queueName = "main", SYTAREXFlow flow = null)
        {
            SYTAREXQueue dm = Create(queueName, flow);
            dm.Start();            
            return dm;
        }
        /// <summary>
        /// Count is a snapshot, and other threads may change the queue right after it is taken.
        /// </summary>
        public int Size()
        {
            return this._queue.Count();
        }
        /// <summary>
        /// Restores the queue, logs its restored size, then starts the worker, so restored items
        /// are processed in their stored order.
        /// </summary>
        static public SYTAREXQueue createAndLoadFromStore(string queueName = "main", SYTAREXFlow flow = null, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null)
        {
            SYTAREXQueue dm = CreateFromStore(queueName, flow, action, erroraction);
            ETUtil.EventLogHelper.DebugLogEvent(1, 2002, System.Diagnostics.EventLogEntryType.Information, string.Format("Queue Size = {0}", dm.Size())); 
            dm.Start();
            return dm;
        }

        /// <summary>
        /// Overwrites the store with a snapshot of the current contents. XmlDoc takes precedence
        /// over RawSource, so xml-like items are saved as reparsed XML. One call runs at a time, so
        /// the last snapshot is the one left on disk. Write errors are logged and not rethrown,
        /// which leaves the previous file on disk.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void saveToStore()
        {
            // Each item becomes the flat form that CreateFromStore reads back: format, FilePath
            // and Source only. Device, actions and fileName are not written.
            List<SYTAREXSimpleQueueItem> l = new List<SYTAREXSimpleQueueItem>();

            // ToArray copies the contents at one moment, so enqueues or dequeues on other threads
            // do not disturb this loop.
            SYTAREXQueueItem[] items = this._queue.ToArray();
            for (int i = 0; i < items.Count(); i++)
            {
                SYTAREXSimpleQueueItem sqi = new SYTAREXSimpleQueueItem();
                sqi.format = items[i].format;
                sqi.FilePath = items[i].FilePath;
                if(items[i].XmlDoc != null)
                {
                    sqi.Source = items[i].XmlDoc.OuterXml;
                } else if(items[i].RawSource != null)
                {
                    sqi.Source = items[i].RawSource;
                }
                ETUtil.TxtLog.Debug(string.Format("{0},{1}", "saveToStore:", sqi.Source));
                l.Add(sqi);
            }
            try
            {
                // StreamWriter replaces the whole file, so the store holds the latest snapshot. An
                // item with neither XmlDoc nor RawSource is saved with a null Source.
                StreamWriter sw = new StreamWriter(getQueueFilePath(false));
                sw.Write(Newtonsoft.Json.JsonConvert.SerializeObject(l, Newtonsoft.Json.Formatting.Indented));
                sw.Close();
            }
            catch (Exception ex)
            {
                ETUtil.EventLogHelper.LogEvent(3118, System.Diagnostics.EventLogEntryType.Error, string.Format("Erro ao QUEUE ITEM: {0}\r\n{1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Stops mainQueue's worker. With force it aborts the thread at once; otherwise Stop waits
        /// for the current item's flow to finish.
        /// </summary>
        static public void Unload(bool force = false)
        {
            if (mainQueue != null)
            {
                if (force)
                {
                    mainQueue.Abort();
                }
                else {
                    mainQueue.Stop();
                }
            }
        }

        public bool TryPeek(out SYTAREXQueueItem result)
        {
            return this._queue.TryPeek(out result);
        }
        /// <summary>
        /// Blocks, checking every interval ms, until an item is present, so it never returns false.
        /// </summary>
        public bool Peek(out SYTAREXQueueItem result)
        {
            result = null;
            while (!this._queue.TryPeek(out result))
            {
                Thread.Sleep(this.interval);
            }
            return true;
        }  

        /// <summary>
        /// Clears suspension once the size after the removal is at most the resume length. With
        /// suspend 10 and resume 3, a queue suspended at 10 items resumes when this call leaves 3.
        /// The store is saved only when an item was removed.
        /// </summary>
        public bool TryDequeue(out SYTAREXQueueItem result)
        {
            bool retorno = this._queue.TryDequeue(out result);
            if (this.lengthcondition_suspend > 0)
            {
                if (this.isSuspended)
                {
                    if (this.Size() <= this.lengthcondition_resume)
                    {
                        this.isSuspended = false;
                        ETUtil.EventLogHelper.LogEvent(4504, System.Diagnostics.EventLogEntryType.Information, string.Format("QUEUE RESUMED: {0}", this.queueName));
                    }
                }
            }
            if (retorno)
            {
                this.saveToStore();
            }
            return retorno;
        }
        /// <summary>
        /// Blocks until an item can be taken and applies the same resume rule as TryDequeue, but
        /// does not save; Run saves right after calling it.
        /// </summary>
        public bool Dequeue(out SYTAREXQueueItem result) {

            result = null;
            while (!this._queue.TryDequeue(out result))
            {
                Thread.Sleep(this.interval);
            }
            if (this.lengthcondition_suspend > 0)
            {
                if (this.isSuspended)
                {
                    if (this.Size() <= this.lengthcondition_resume)
                    {
                        this.isSuspended = false;
                        ETUtil.EventLogHelper.LogEvent(4504, System.Diagnostics.EventLogEntryType.Information, string.Format("QUEUE RESUMED: {0}", this.queueName));
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// The length check runs before the item is added, so with suspend 10, the call that finds
        /// 10 items sets suspension and waits. Items go past the limit only through
        /// ignoresuspension, and such a call still sets suspension, so later producers wait.
        /// </summary>
        public void Enqueue(SYTAREXQueueItem item, bool ignoresuspension = false)
        {
            if (this.lengthcondition_suspend > 0)
            {
                if (!this.isSuspended)
                {
                    if (this.Size() >= this.lengthcondition_suspend)
                    {
                        this.isSuspended = true;
                        ETUtil.EventLogHelper.LogEvent(4502, System.Diagnostics.EventLogEntryType.Information, string.Format("QUEUE SUSPENDED: {0}", this.queueName));
                    }
                }
            }            

            // Polls every interval ms; only a dequeue that lowers the size to the resume length
            // releases it.
            while(this.isSuspended && !ignoresuspension)
            {
                Thread.Sleep(this.interval);
            }

            this._queue.Enqueue(item);
            // Each add rewrites the whole store, so after the call the file matches the queue.
            this.saveToStore();
        }
        /// <summary>
        /// This overload always builds an item with format xml.
        /// </summary>
        public void Enqueue(string filepath, XmlDocument xmldoc, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null, bool ignoresuspension = false)
        {
            SYTAREXQueueItem qitem = new SYTAREXQueueItem(filepath, xmldoc, device, action, erroraction);
            this.Enqueue(qitem, ignoresuspension);
        }
        public void Enqueue(string format, string filepath, XmlDocument xmldoc, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null, bool ignoresuspension = false)
        {
            SYTAREXQueueItem qitem = new SYTAREXQueueItem(format, filepath, xmldoc, device, action, erroraction);
            this.Enqueue(qitem, ignoresuspension);
        }
        public void Enqueue(string format, string filepath, string filename, XmlDocument xmldoc, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null, bool ignoresuspension = false)
        {
            SYTAREXQueueItem qitem = new SYTAREXQueueItem(format, filepath, filename, xmldoc, device, action, erroraction);
            this.Enqueue(qitem, ignoresuspension);
        }
        /// <summary>
        /// Builds a text item; the file is read unless RawSource is given.
        /// </summary>
        public void EnqueueStr(string format, string filepath, string RawSource, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null, bool ignoresuspension = false)
        {
            SYTAREXQueueItem qitem = new SYTAREXQueueItem(format, filepath, RawSource, device, action, erroraction);
            this.Enqueue(qitem, ignoresuspension);
        }
        public void EnqueueStr(string format, string filepath, string filename, string RawSource, SYTAREXFlowUIDevice device, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null, bool ignoresuspension = false)
        {
            SYTAREXQueueItem qitem = new SYTAREXQueueItem(format, filepath, filename, RawSource, device, action, erroraction);
            this.Enqueue(qitem, ignoresuspension);
        }

        /// <summary>
        /// Each tick handles at most one item, then sleeps interval ms. The head is only peeked at,
        /// not removed, while the flow runs, so if the process ends mid-flow the item is still in
        /// the store for the next restore.
        /// </summary>
        public void Run()
        {
            this.isSuspended = false;
            while (this.isRunning)
            {
                if (this.isProcessing)
                {
                    SYTAREXQueueItem qitem = null;
                    ETUtil.EventLogHelper.DebugLogEvent(0, 800, System.Diagnostics.EventLogEntryType.Information, "QUEUE TICK: " + DateTime.Now.ToString());
                    if (this.TryPeek(out qitem))
                    {
                        ETUtil.TxtLog.Debug(string.Format("Processing item [{0}]: {1}\nFile content:\n{2}",
                            qitem.format,
                            qitem.FilePath != null? qitem.FilePath : "-",
                            qitem.XmlDoc != null? qitem.XmlDoc.OuterXml : "-",
                            qitem.fileName
                        ));

                        int retstatus = 0;
                        // Without a flow, retstatus stays 0, so the item is removed and its
                        // success action runs with no processing.
                        if (this.flow != null)
                        {
                            this.flow.Start(qitem);
                            // Join blocks this worker until the flow ends, and returns the flow's
                            // status.
                            retstatus = this.flow.Join();
                            ETUtil.EventLogHelper.LogEvent(44444, System.Diagnostics.EventLogEntryType.Information, string.Format("TATATAT {0}", retstatus));
                        }
                        ETUtil.EventLogHelper.LogEvent(5000, System.Diagnostics.EventLogEntryType.Information, "DESENFILOU");
                        // Removes the current head, which is the item peeked above as long as
                        // nothing else has taken items in between.
                        this.Dequeue(out qitem);
                        this.saveToStore();
                        // Status 0 runs the success action and status 1 the error action; any
                        // other status only removes the item.
                        if (retstatus == 0)
                        {
                            if (qitem.action != null)
                            {
                                qitem.ExecuteAction();
                            }
                        }
                        else if (retstatus == 1)
                        {
                            if (qitem.erroraction != null)
                            {
                                ETUtil.EventLogHelper.LogEvent(55555, System.Diagnostics.EventLogEntryType.Information, "EXECUTE ERROR ACTION");
                                qitem.ExecuteErrorAction();
                            }
                        }
                    }
                }
                Thread.Sleep(this.interval);
            }
        }
        public void Start()
        {
            // A new thread is made on each Start, and Run resets isSuspended when it begins.
            this.thread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
            this.isRunning = true;
            this.isProcessing = true;
            this.thread.Start();
        }
        public void Stop()
        {
            // Does nothing before the first Start. Join waits for the current item's flow and up
            // to one interval of sleep.
            if (this.thread != null)
            {
                this.isRunning = false;
                this.thread.Join();
            }
        }
        public void Abort()
        {
            if (this.thread != null)
            {
                this.isRunning = false;
                this.thread.Abort();
            }
        }
        /// <summary>
        /// Only stops the worker from taking items; producers can still enqueue and the store is
        /// still written.
        /// </summary>
        public void Pause()
        {
            this.isProcessing = false;
        }
        public void Resume()
        {
            this.isProcessing = true;
        }
    }

    public class MIBCTerminalServer : GERTECMT720Connector.GERTECMT720Server
    {
        public COMPANYTECDT433Connector.COMPANYTECDT433 companytec { get; protected set; }
        public MarkaBunkerConnector.MarkaBunker bunker { get; set; }
        public SYTAREXQueue queue { get; protected set; }
        public SYTAREXQueue[] terminaliccqueues { get; protected set; }
        public SYTAREXFlow[] terminaliccflows { get; protected set; }
        public string savedsalesdir { get; set; }
        public string savedsalesprefix { get; set; }


        /// <summary>
        /// Both arrays have 255 slots indexed by terminal.ID, so IDs must be 0 to 254. The folder
        /// and prefix are handed to each new ICCGERTECFlow, so a change to them applies only to
        /// terminals that connect afterwards.
        /// </summary>
        public MIBCTerminalServer(string pathToDll, COMPANYTECDT433Connector.COMPANYTECDT433 companytec, SYTAREXQueue queue = null) : base(pathToDll)
        {
            this.companytec = companytec;
            this.queue = queue;
            this.savedsalesdir = @"C:\Windows\Temp";
            this.savedsalesprefix = @"MIBC_";
            this.terminaliccqueues = new SYTAREXQueue[255];
            this.terminaliccflows = new SYTAREXFlow[255];
            for (int i = 0; i < 255; i++)
            {
                this.terminaliccqueues[i] = null;
                this.terminaliccflows[i] = null;
            }
        }
        public override GERTECMT720Flow CreateTerminalFlow(GERTECMT720 terminal)
        {
            this.terminaliccflows[terminal.ID] = new ICCGERTECFlow(this.companytec, this.savedsalesprefix, this.savedsalesdir);
            // bunker is copied when the flow is made, so a later change to this property does not
            // reach flows that already exist.
            this.terminaliccflows[terminal.ID].bunker = this.bunker;
            // The queue is created from the flow stored just above, because SYTAREXQueue captures its
            // flow in the constructor.
            this.terminaliccqueues[terminal.ID] = new SYTAREXQueue(string.Format("mibc.{0}", terminal.ID), this.terminaliccflows[terminal.ID]);
            // The queue's constructor does not read its store file, work.queue.mibc.<ID>.json, so
            // the queue starts empty and its first save overwrites whatever the file held.
            this.terminaliccqueues[terminal.ID].Start();
            // The returned terminal flow gets the per-terminal queue, while that queue's worker
            // runs the ICC flow made above.
            ICCGERTECMIBCFlow flow = new ICCGERTECMIBCFlow(terminal, this.companytec, this.terminaliccqueues[terminal.ID]);
            return flow;
        }
        public override bool DestroyTerminalFlow(GERTECMT720 terminal)
        {
            // Stop waits for the queue's current item to finish. A flow must have been created for
            // this terminal first, or the slot is null here.
            this.terminaliccqueues[terminal.ID].Stop();
            this.terminaliccqueues[terminal.ID] = null;
            this.terminaliccflows[terminal.ID] = null;
            return true;
        }
    }
    
}
