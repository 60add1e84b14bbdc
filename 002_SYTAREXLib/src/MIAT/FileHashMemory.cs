using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SYTAREXLib.MIAT
{
    /// <summary>
    /// The files a LinkerMonitor has already queued, by their path under basedir, kept in
    /// &lt;exe dir&gt;\Work\work.hash.&lt;tag&gt;.json so that a restarted monitor does not queue
    /// them again.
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
        /// With create set, the Work folder and an empty list are made when missing.
        /// </summary>
        public string getWorkFilePath(bool create)
        {
            string MAppPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            string dirPath = System.IO.Path.GetDirectoryName(MAppPath);
            string newDir = string.Format("{0}\\{1}", dirPath, "Work");
            if (create && !System.IO.Directory.Exists(newDir))
            {
                System.IO.Directory.CreateDirectory(newDir);
            }
            string filepath = string.Format("{0}\\{1}{2}{3}", newDir, "work.hash", tag != null ? "." + tag : "", ".json");
            if (create && !System.IO.File.Exists(filepath))
            {
                File.WriteAllText(filepath, "[]");
            }
            return filepath;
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
            return fi.FullName.StartsWith(basedir) ? fi.FullName.Substring(basedir.Length) : fi.FullName;
        }
    }
}
