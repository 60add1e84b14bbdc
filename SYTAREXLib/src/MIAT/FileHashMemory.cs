using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SYTAREXLib.MIAT
{
    /// <summary>
    /// The files a LinkerMonitor has already queued, by their path under basedir, kept in
    /// &lt;exe dir&gt;\Work\work.queue.hash.&lt;tag&gt;.json so that a restarted monitor does not
    /// queue them again.
    /// </summary>
    public class FileHashMemory
    {
        private string basedir;
        private string tag;
        private HashSet<string> files;

        public FileHashMemory(string basedir, string tag)
        {
            this.basedir = new DirectoryInfo(basedir).FullName;
            this.tag = tag;
            this.files = JsonConvert.DeserializeObject<HashSet<string>>(File.ReadAllText(getWorkFilePath(true)));
        }

        /// <summary>
        /// The queue's store path under the name hash.&lt;tag&gt;; with create set, the Work folder
        /// and an empty list are made when missing.
        /// </summary>
        public string getWorkFilePath(bool create)
        {
            return SYTAREXQueue.getQueueFilePath("hash." + tag, create);
        }

        public bool isHashed(FileInfo fi)
        {
            return files.Contains(getKey(fi));
        }

        public void addFile(FileInfo fi)
        {
            files.Add(getKey(fi));
            File.WriteAllText(getWorkFilePath(true), JsonConvert.SerializeObject(files, Formatting.Indented));
        }

        private string getKey(FileInfo fi)
        {
            return fi.FullName.Substring(basedir.Length);
        }
    }
}
