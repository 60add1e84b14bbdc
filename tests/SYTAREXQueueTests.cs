/*
 * Exercises the queue library. A folder monitor feeds found files into the static main queue, and
 * queued items are restored from the on-disk store after a restart. A status returned by a UI
 * device chooses between the normal and error actions. The tests also check how suspend and resume
 * length limits are normalised, and that producers block while a queue sits at its limit.
 * RecordingAction collects the items each action receives, and the tests that load the main queue
 * unload it before returning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;
using SYTAREXLib;
using SYTAREXLib.MIAT;
using Xunit;

namespace Tests
{
    public class SYTAREXQueueTests
    {
        /// <summary>A UI device that answers the flow with a fixed status.</summary>
        private class StatusDevice : SYTAREXFlowUIDevice
        {
            /// <summary>
            /// The value joinFlow returns: 0 routes an item to its action and 1 to its error
            /// action, as the status test shows.
            /// </summary>
            public int status;
            public int calls;
            public SYTAREXQueue queue { get; set; }
            public object Attachment1 { get; set; }
            public object Attachment2 { get; set; }
            public object Attachment3 { get; set; }
            public object Attachment4 { get; set; }
            public object Attachment5 { get; set; }

            /// <summary>
            /// Only counts calls, so the test can prove the flow reached the device once per item.
            /// </summary>
            public void callFlow(SYTAREXQueueItem queueitem)
            {
                calls++;
            }

            public int joinFlow()
            {
                return status;
            }
        }

        /// <summary>
        /// Newtonsoft accepts the single-quoted JSON. The wildcard plus recursive search is what
        /// lets the file in the sub folder be found. The directory is set afterwards because it
        /// changes per run.
        /// </summary>
        private static LinkerMonitor NewMonitor(string dir, RecordingAction action)
        {
            JObject config = JObject.Parse(@"{ 'parameters': { 'search': { 'format': 'ret/venda', 'wildcard': '*.ret', 'recursive': true },
                'period': 200, 'notifications': { 'events': { 'file-found': { 'balloon': true, 'eventlog': true } } } } }");
            config["parameters"]["search"]["dir"] = dir;
            return new LinkerMonitor(config, "tests", null, action, null);
        }

        [Fact]
        public void DroppedFileIsQueuedOnceProcessedAndNotQueuedAgainAfterRestart()
        {
            string dir = Path.Combine(Path.GetTempPath(), "linker-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            RecordingAction action = new RecordingAction();
            // The main queue and the monitor share the same action, so every processed file lands
            // in action.items.
            SYTAREXQueue.createAndLoadFromStore("main", new SYTAREXFlow(), action);
            // The memory keeps paths under the watched folder, so each run drops new names.
            string name = string.Format("venda-{0}.ret", Guid.NewGuid());
            // A file that is not XML is skipped, and one that cannot be written to is still read.
            File.WriteAllText(Path.Combine(dir, "not-xml.ret"), "not xml");
            string readOnly = Path.Combine(dir, "read-only-" + name);
            File.WriteAllText(readOnly, "<venda><numlanc>6</numlanc></venda>");
            // The immutable attribute keeps the file from being changed or removed. It is cleared
            // once both monitors have stopped, so the temp folder can be cleaned.
            Process.Start("chattr", "+i " + readOnly).WaitForExit();
            LinkerMonitor monitor = NewMonitor(dir, action);
            monitor.Start();
            // Written after Start, so only polling can find it, and placed in a subfolder to
            // exercise recursion.
            File.WriteAllText(Path.Combine(dir, "sub", name), "<venda><numlanc>7</numlanc></venda>");

            // Two items are expected, the immutable file and the subfolder file; the non-XML file
            // never counts.
            Assert.True(Helpers.WaitFor(() => action.items.Count == 2));
            // The pause lets further polls run, so a file queued twice would show up as a third
            // item.
            Thread.Sleep(1500);
            monitor.Stop();
            // A second monitor on the same folder stands in for a restart; the kept memory must
            // stop both files being queued again.
            monitor = NewMonitor(dir, action);
            monitor.Start();
            Thread.Sleep(1500);
            monitor.Stop();
            SYTAREXQueue.Unload();
            Process.Start("chattr", "-i " + readOnly).WaitForExit();

            // The immutable file comes first because it already existed when the monitor started.
            Assert.Equal(new[] { "read-only-" + name, name }, action.items.Select(i => i.fileName));
            SYTAREXQueueItem item = action.items.Last();
            Assert.Equal("xmll/venda", item.format);
            Assert.Equal("7", item.XmlDoc.SelectSingleNode("/venda/numlanc").InnerText);
        }

        [Fact]
        public void ItemsLeftInTheStoreAreRestoredAndProcessedAfterARestart()
        {
            // saveToStore does not make the Work folder; the static path call does.
            File.WriteAllText(SYTAREXQueue.getQueueFilePath("restore"), "[{");
            // A store that cannot be read still gives a queue at the program's first start.
            typeof(SYTAREXQueue).GetProperty("mainQueue").SetValue(null, null);
            // mainQueue is cleared through reflection, so this counts as a first start; the
            // truncated JSON store still gives a queue with the requested name.
            Assert.Equal("restore", SYTAREXQueue.createAndLoadFromStore("restore").queueName);
            SYTAREXQueue.Unload();

            // A queue from Create is not started, so the four items enqueued below stay in the
            // store for the later load.
            SYTAREXQueue stopped = SYTAREXQueue.Create("restore");
            // A file that is not XML, or a text file that cannot be read, is not queued.
            string notXml = Path.GetTempFileName();
            File.WriteAllText(notXml, "not xml");
            // Enqueue parses the file as XML, so text content fails with XmlException before
            // anything is queued.
            Assert.ThrowsAny<XmlException>(() => stopped.Enqueue("xml/venda", notXml, null, null));
            // EnqueueStr reads the path for this text format, so a missing file fails with
            // IOException.
            Assert.ThrowsAny<IOException>(() => stopped.EnqueueStr("txt/cliente", notXml + ".missing", null, null));
            // An item without a source is dropped on restore, and the items after it are kept.
            stopped.Enqueue("xml/venda", null, new XmlDocument(), null);
            stopped.EnqueueStr("xml/venda", null, "<venda><numlanc>8</numlanc></venda>", null);
            stopped.EnqueueStr("txt/cliente", null, "123.456.789-00;Maria", null);
            stopped.EnqueueStr("txt/arquivodeclientes", null, "dropped on restart", null);

            RecordingAction action = new RecordingAction();
            SYTAREXQueue.createAndLoadFromStore("restore", new SYTAREXFlow(), action);
            // Of the four stored items, only the two with usable sources survive the restore.
            Assert.True(Helpers.WaitFor(() => action.items.Count == 2));
            SYTAREXQueue.Unload();

            Assert.Equal(new[] { "xml/venda", "txt/cliente" }, action.items.Select(i => i.format));
            Assert.Equal("8", action.items.First().XmlDoc.SelectSingleNode("/venda/numlanc").InnerText);
            Assert.Equal("123.456.789-00;Maria", action.items.Last().RawSource);
            // Once both items are processed, the store file is rewritten as an empty JSON array.
            Assert.Equal("[]", File.ReadAllText(SYTAREXQueue.getQueueFilePath("restore", false)));
        }

        [Fact]
        public void DeviceStatusDecidesWhichActionRuns()
        {
            RecordingAction action = new RecordingAction();
            RecordingAction erroraction = new RecordingAction();
            SYTAREXQueue queue = new SYTAREXQueue("status", new SYTAREXFlow());
            queue.interval = 50;
            StatusDevice ok = new StatusDevice { status = 0 };
            StatusDevice failed = new StatusDevice { status = 1 };
            // Each item carries its own device and both actions, so routing is decided per item.
            queue.EnqueueStr("txt/cliente", null, "ok", ok, action, erroraction);
            queue.EnqueueStr("txt/cliente", null, "failed", failed, action, erroraction);
            queue.Start();
            // Size reaching 0 means both items were taken off and handed to their devices.
            Assert.True(Helpers.WaitFor(() => queue.Size() == 0));
            queue.Stop();

            Assert.Equal(new[] { "ok" }, action.items.Select(i => i.RawSource));
            Assert.Equal(new[] { "failed" }, erroraction.items.Select(i => i.RawSource));
            Assert.Equal(1, ok.calls);
            Assert.Equal(1, failed.calls);
        }

        [Fact]
        public void ConstructorNormalisesLengthLimits()
        {
            // A suspend limit of 0 means no limit, so both values become -1.
            SYTAREXQueue unlimited = new SYTAREXQueue("limits", null, 0, 5);
            Assert.Equal(new[] { -1, -1 }, new[] { unlimited.lengthcondition_suspend, unlimited.lengthcondition_resume });
            // A resume value of 15 is not below the suspend limit of 10, so it drops to 0.
            SYTAREXQueue resumeAbove = new SYTAREXQueue("limits", null, 10, 15);
            Assert.Equal(new[] { 10, 0 }, new[] { resumeAbove.lengthcondition_suspend, resumeAbove.lengthcondition_resume });
            // A negative resume value is raised to 0.
            SYTAREXQueue resumeNegative = new SYTAREXQueue("limits", null, 10, -3);
            Assert.Equal(new[] { 10, 0 }, new[] { resumeNegative.lengthcondition_suspend, resumeNegative.lengthcondition_resume });
            // A resume value of 3 lies in the range 0 to 9, so it is kept.
            SYTAREXQueue kept = new SYTAREXQueue("limits", null, 10, 3);
            Assert.Equal(new[] { 10, 3 }, new[] { kept.lengthcondition_suspend, kept.lengthcondition_resume });
        }

        [Fact]
        public void EnqueueSuspendsAtTheLimitAndDequeueResumes()
        {
            // The queue suspends when it holds 2 items and resumes only once it is back down to 0.
            SYTAREXQueue queue = new SYTAREXQueue("suspend", null, 2, 0);
            queue.interval = 50;
            queue.EnqueueStr("txt/cliente", null, "1", null);
            queue.EnqueueStr("txt/cliente", null, "2", null);
            // The third enqueue must block, so it runs on its own thread.
            Thread producer = new Thread(() => queue.EnqueueStr("txt/cliente", null, "3", null));
            producer.Start();

            Assert.True(Helpers.WaitFor(() => queue.isSuspended));
            // Still blocked after 300, because the queue stays full.
            Assert.False(producer.Join(300));
            SYTAREXQueueItem item;
            queue.TryDequeue(out item);
            // One item is still left, which is above the resume value of 0, so the queue remains
            // suspended.
            Assert.True(queue.isSuspended);
            queue.TryDequeue(out item);
            // With 0 items left the queue resumes, so the blocked producer adds "3" and the size
            // ends at 1.
            Assert.True(producer.Join(2000));
            Assert.False(queue.isSuspended);
            Assert.Equal(1, queue.Size());
        }
    }
}
