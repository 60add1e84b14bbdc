/*
 * Watches a directory tree for new files and hands each one to the shared SYTAREXQueue.mainQueue.
 * Start launches a background thread whose Run builds the seen-file memory for the base directory.
 * Run then loops: it walks the tree, sleeps period ms, and repeats until Stop clears isRunning.
 * The walk skips files another process holds open and files fileHashMemory already knows, picks an
 * enqueue form by searchformat, and marks a file as seen only after its enqueue returns.
 * SYTAREXQueue.Create or CreateFromStore must have set mainQueue first, or every enqueue fails, is
 * logged, and the file is tried again on the next poll.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using SYTAREXLib;
using ETUtil;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SYTAREXLib.MIAT
{
    /// <summary>
    /// Polls a directory tree every period ms and enqueues each new, unlocked matching file into
    /// SYTAREXQueue.mainQueue, in the format given by searchformat. FileHashMemory records which files
    /// have already been seen, so each file is queued only once.
    /// </summary>
    public class LinkerMonitor
    {
        public static string[] splitter = new string[] { Environment.NewLine, "\n" };

        /// <summary>
        /// The worker loop reads this at the top of each pass; Start sets it and Stop clears it, so
        /// the loop ends only after the current walk and sleep have finished.
        /// </summary>
        public bool isRunning { get; protected set; }
        /// <summary>
        /// Created once in the constructor, and a .NET Thread can be started only once, so a
        /// monitor that has been stopped cannot be started again; a new LinkerMonitor is needed
        /// instead.
        /// </summary>
        public Thread thread { get; protected set; }
        public NotifyIcon notifyIcon { get; protected set; }

        // Work file name
        public FileHashMemory fileHashMemory { get; protected set; }
        /// <summary>
        /// Set by Run from fileHashMemory.getWorkFilePath(true), so it stays null until the worker
        /// thread has started.
        /// </summary>
        public string workfilepath { get; protected set; }

        // Formato de arquivo a observar
        public string searchformat { get; protected set; }

        // Diretório base para a busca
        public string searchbasedir { get; protected set; }

        // Mascara de seleção de arquivos
        public string searchwildcard { get; protected set; }

        // Cflag de busca recursiva
        public bool searchrecursive { get; protected set; }

        // Período de observação (polling) do diretório
        public int period { get; protected set; }

        // Tag
        public string tag { get; protected set; }

        // Notification switches
        public Dictionary<string, bool> notifyEvents { get; protected set; }

        // Log Events switches
        public Dictionary<string, bool> eventLogEvents { get; protected set; }

        // Queies
        public SYTAREXQueueAction action { get; protected set; }
        public SYTAREXQueueAction erroraction { get; protected set; }

        /// <summary>
        /// Builds a monitor with fixed defaults: base C:\Linker, pattern *.ret, recursive search, a
        /// 2000 ms poll, and both the balloon and event-log switches on for file-found. Nothing
        /// runs until Start.
        /// </summary>
        public LinkerMonitor(string tag = "main",  NotifyIcon notifyIcon = null, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null)
        {
            isRunning = false;
            this.thread = new Thread(new ThreadStart(Run));

            this.notifyIcon = notifyIcon;
            searchbasedir = @"C:\Linker";
            searchformat = @"/retornos";
            searchwildcard = @"*.ret";
            searchrecursive = true;
            period = 2000;
            notifyEvents = new Dictionary<string, bool>();
            notifyEvents.Add("file-found", true);
            eventLogEvents = new Dictionary<string, bool>();
            eventLogEvents.Add("file-found", true);
            this.action = action;
            this.erroraction = erroraction;
            this.tag = tag;
        }

        /// <summary>
        /// Reads each setting from extendedConfig: parameters.search.format, .dir, .wildcard and
        /// .recursive, parameters.period, and parameters.notifications.events.file-found.balloon
        /// and .eventlog. Each key must be present with the matching JSON type, because a missing
        /// level makes the chained lookup or the cast throw and no monitor is built.
        /// </summary>
        public LinkerMonitor(JObject extendedConfig, string tag = "main", NotifyIcon notifyIcon = null, SYTAREXQueueAction action = null, SYTAREXQueueAction erroraction = null)
        {
            isRunning = false;
            this.thread = new Thread(new ThreadStart(Run));

            this.notifyIcon = notifyIcon;
            searchformat = (string)extendedConfig["parameters"]["search"]["format"];
            searchbasedir = (string)extendedConfig["parameters"]["search"]["dir"];
            searchwildcard = (string)extendedConfig["parameters"]["search"]["wildcard"];
            searchrecursive = (bool)extendedConfig["parameters"]["search"]["recursive"];
            period = (int)extendedConfig["parameters"]["period"];
            notifyEvents = new Dictionary<string, bool>();
            notifyEvents.Add("file-found", (bool)extendedConfig["parameters"]["notifications"]["events"]["file-found"]["balloon"]);
            eventLogEvents = new Dictionary<string, bool>();
            eventLogEvents.Add("file-found", (bool)extendedConfig["parameters"]["notifications"]["events"]["file-found"]["eventlog"]);
            this.action = action;
            this.erroraction = erroraction;
            this.tag = tag;
        }

        /// <summary>
        /// Does nothing without a NotifyIcon. Otherwise it makes the icon visible, because a hidden
        /// tray icon cannot show a balloon, and leaves it visible afterwards; timeout is passed to
        /// ShowBalloonTip in milliseconds.
        /// </summary>
        public void doNotify(string title, string text, int timeout = 1000)
        {
            if (this.notifyIcon != null)
            {
                this.notifyIcon.Visible = true;
                this.notifyIcon.BalloonTipTitle = title;
                this.notifyIcon.BalloonTipText = text;
                this.notifyIcon.ShowBalloonTip(timeout);
            }
        }

        /// <summary>
        /// Opens the file and closes it again. In the low 16 bits of the HRESULT, 32 is
        /// ERROR_SHARING_VIOLATION and 33 is ERROR_LOCK_VIOLATION. Any other IO error, or a file
        /// that cannot be opened for writing, counts as unlocked, so the file is still picked up.
        /// </summary>
        public bool IsFileLocked(string filePath)
        {
            try
            {
                // FileMode.Open with no access or share arguments asks for read-write access and
                // no sharing, so any other open handle on the file, even a read-only one, causes a
                // sharing violation here.
                using (File.Open(filePath, FileMode.Open))
                {
                }
            }
            catch (IOException e)
            {
                // Masks the HRESULT down to its low 16 bits; for example, 0x80070020 becomes 0x20,
                // which is 32.
                var errorCode = Marshal.GetHRForException(e) & ((1 << 16) - 1);
                return errorCode == 32 || errorCode == 33;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Recursively walk an entire directory tree looking for a specific kind of file.  
        /// </summary> 
        /// <param name="root">The directory we are currently in.</param>
        public void WalkDirectoryTree(System.IO.DirectoryInfo root)
        {
            // Each array stays null when its listing throws, and the null checks below use that to
            // skip only that part of the walk while the rest carries on.
            System.IO.FileInfo[] files = null;
            System.IO.DirectoryInfo[] subDirs = null;

            // First, process all the files directly under this folder 
            try
            {
                // GetFiles matches only this directory's own files; subdirectories are reached by
                // the recursion below. On Windows, a three-letter extension pattern such as *.ret
                // also matches longer extensions such as .retx.
                files = root.GetFiles(searchwildcard);
            }
            // This is thrown if even one of the files requires permissions greater 
            // than the application provides. 
            catch (Exception e)
            {
                // This code just writes out the message and continues to recurse. 
                EventLogHelper.DebugLogEvent(200, 151, System.Diagnostics.EventLogEntryType.Error, e.Message);
            }

            if (files != null)
            {
                foreach (System.IO.FileInfo fi in files)
                {

                    // A locked file is skipped without being marked, so it is checked again on the
                    // next poll and queued once the other process lets go of it.
                    if (IsFileLocked(fi.FullName))
                    {
                        continue;
                    }
                    // Only files that fileHashMemory does not yet know go on. This call sits
                    // outside the try and needs the fileHashMemory that Run creates, so calling
                    // the walk before Run has started fails here.
                    if (!fileHashMemory.isHashed(fi))
                    {
                        try
                        {
                            EventLogHelper.DebugLogEvent(1, 300, System.Diagnostics.EventLogEntryType.Information, string.Format("File found: {0}\r\n", fi.FullName));
                            if (notifyIcon != null)
                            {
                                // The balloon needs both an icon and the file-found switch set to
                                // true; the debug event above is written either way.
                                if (this.notifyEvents.ContainsKey("file-found") && this.notifyEvents["file-found"])
                                {
                                    this.doNotify("Novo arquivo encontrado", fi.FullName, 1000);
                                }
                            }

                            // Each case picks an overload by its argument list. Enqueue loads the
                            // file as XML in the item's constructor, so a malformed file throws,
                            // is logged below and is tried again on each poll. EnqueueStr reads
                            // the text and parses XML only for xml- or ret-prefixed formats. Every
                            // call can block while mainQueue is suspended, which stalls this walk
                            // until the queue drains.
                            switch (searchformat)
                            {
                                case "xml/venda":
                                    ETUtil.TxtLog.Debug(string.Format("xml/venda:{0},{1}", "WalkDirectoryTree:", JsonConvert.SerializeObject(fi)));
                                    // Passes null for both the document and the device, so the
                                    // item's constructor loads the XML from fi.FullName.
                                    SYTAREXQueue.mainQueue.Enqueue(
                                    searchformat,
                                    fi.FullName, null, null, this.action, this.erroraction);
                                    break ;
                                case "xml/nfe":
                                    ETUtil.TxtLog.Debug(string.Format("xml/nfe:{0},{1}", "WalkDirectoryTree:", JsonConvert.SerializeObject(fi)));
                                    SYTAREXQueue.mainQueue.Enqueue(
                                        searchformat,
                                        fi.FullName, null, null, this.action, this.erroraction);
                                    break;
                                case "ret/venda":
                                    ETUtil.TxtLog.Debug(string.Format("xmll/venda:{0},{1}", "WalkDirectoryTree:", JsonConvert.SerializeObject(fi)));
                                    // Queued under the format xmll/venda instead of searchformat,
                                    // with the file name kept on the item.
                                    SYTAREXQueue.mainQueue.Enqueue(
                                        "xmll/venda",
                                        fi.FullName, fi.Name, null, null, this.action, this.erroraction);
                                    break;
                                case "ret/cliente":
                                    ETUtil.TxtLog.Debug(string.Format("ret/cliente:{0},{1}", "WalkDirectoryTree:", JsonConvert.SerializeObject(fi)));
                                    SYTAREXQueue.mainQueue.Enqueue(
                                    searchformat,
                                     fi.FullName, null, null, this.action, this.erroraction);
                                    break;
                                case "xml/cliente":
                                    ETUtil.TxtLog.Debug(string.Format("xml/cliente:{0},{1}", "WalkDirectoryTree:", JsonConvert.SerializeObject(fi)));
                                    SYTAREXQueue.mainQueue.Enqueue(
                                    searchformat,
                                    fi.FullName, fi.Name, null, null, this.action, this.erroraction);
                                    break;
                                case "txt/arquivodevenda":
                                    ETUtil.TxtLog.Debug(string.Format("txt/arquivodevenda:{0},{1}", "WalkDirectoryTree:", JsonConvert.SerializeObject(fi)));
                                    // The item name is the file name with .txt removed; for
                                    // example, 12345.txt gives 12345. Replace drops every
                                    // occurrence, so a.txt.txt gives a.
                                    SYTAREXQueue.mainQueue.EnqueueStr(
                                    searchformat,
                                     fi.FullName, fi.Name.Replace(".txt", ""), null, null, this.action, this.erroraction);
                                    break;
                                case "txt/arquivodeclientes":
                                    ETUtil.TxtLog.Debug(string.Format("txt/arquivodeclientes:{0},{1}", "WalkDirectoryTree:", JsonConvert.SerializeObject(fi)));
                                    // Six arguments select the overload without a file name, so
                                    // the item's fileName stays null.
                                    SYTAREXQueue.mainQueue.EnqueueStr(
                                    searchformat,
                                     fi.FullName, null, null, this.action, this.erroraction);
                                    break;
                                case "txt/estornodevenda":
                                    ETUtil.TxtLog.Debug(string.Format("txt/estornodevenda:{0},{1}", "WalkDirectoryTree:", JsonConvert.SerializeObject(fi)));
                                    SYTAREXQueue.mainQueue.EnqueueStr(
                                    searchformat,
                                     fi.FullName, fi.Name.Replace(".txt", ""), null, null, this.action, this.erroraction);
                                    break;
                            }

                            // Marked only after a successful enqueue. If the enqueue throws, the
                            // error is logged and the file is tried again at the next poll.
                            fileHashMemory.addFile(fi);
                        }
                        catch (Exception e)
                        {
                            // Logs the path together with the message and moves on to the next
                            // file, so one failing file does not end the walk.
                            EventLogHelper.DebugLogEvent(200, 152, System.Diagnostics.EventLogEntryType.Error, string.Format("{0}: {1}", fi.FullName, e.Message));
                        }
                    }
                }
            }

            // Now find all the subdirectories under this directory.
            if (searchrecursive)
            {
                // If listing the subdirectories fails, the files above have already been handled
                // and only the deeper levels are skipped for this poll.
                try
                {
                    subDirs = root.GetDirectories();
                }
                // This is thrown if even one of the files requires permissions greater 
                // than the application provides. 
                catch (Exception e)
                {
                    // This code just writes out the message and continues to recurse. 
                    EventLogHelper.DebugLogEvent(200, 151, System.Diagnostics.EventLogEntryType.Error, e.Message);
                }

                if (subDirs != null)
                {
                    // The walk is depth-first: each subdirectory's whole subtree is walked before
                    // its next sibling, and each level of depth adds one call frame.
                    foreach (System.IO.DirectoryInfo dirInfo in subDirs)
                    {
                        // Resursive call for each subdirectory.
                        WalkDirectoryTree(dirInfo);
                    }
                }
            }
        }

        public void Run()
        {
            // Built on the worker thread each time Run starts, from searchbasedir and tag, before
            // the first walk needs it.
            fileHashMemory = new FileHashMemory(searchbasedir, this.tag);
            workfilepath = fileHashMemory.getWorkFilePath(true);
            while (isRunning)
            {
                // A fresh DirectoryInfo is made on each pass. If the base directory is missing,
                // both listings throw, the errors are logged and the loop keeps polling.
                System.IO.DirectoryInfo root = new System.IO.DirectoryInfo(searchbasedir);
                WalkDirectoryTree(root);

                // The wait comes after the walk, so the time between walk starts is period plus
                // however long the walk took.
                System.Threading.Thread.Sleep(period);
            }
        }

        public void Start()
        {
            // A second Start while the monitor is running returns at once.
            if(this.isRunning)
                return;
            this.isRunning = true;
            thread.Start();
        }

        public void Stop()
        {
            // Join waits for the loop to notice the cleared flag. That can take the rest of a walk
            // plus up to period ms of sleep, and longer if a walk is waiting to enqueue into a
            // suspended queue.
            this.isRunning = false;
            thread.Join();
        }
        public void Abort()
        {
            // Ends the thread without waiting for it, and leaves isRunning as it was.
            thread.Abort();
        }
    }
}
