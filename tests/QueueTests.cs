/*
 * Tests MailExporter's queue without any server: filtering and deduplication in AddPaths, the
 * trial cap, and RemoveFiles and ClearFiles. xUnit creates a new instance for each test, so every
 * test gets its own exporter, event lists and temp folder, which Dispose deletes recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DirectoryTools;
using Xunit;

namespace MailImporter.Tests
{
    public class QueueTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly MailExporter exporter = new MailExporter();
        private readonly List<string> added = new List<string>();
        private readonly List<string> removed = new List<string>();
        private int directoriesFound;

        public QueueTests()
        {
            Directory.CreateDirectory(dir);
            exporter.FileAdded += (sender, e) => added.Add(e.FileName);
            exporter.FileRemoved += (sender, e) => removed.Add(e.FileName);
            exporter.DirectoryFound += (sender, e) => directoriesFound++;
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        [Fact]
        public void AddPathsQueuesMessageFilesAndFoldersOnly()
        {
            var folder = PathOf("folder");
            Directory.CreateDirectory(folder);
            var first = PathOf("a" + ResourceStrings.Get(1246));
            // The extension is upper-cased, so the test expects the extension match to ignore
            // case.
            var second = PathOf("B" + ResourceStrings.Get(6530).ToUpper());
            var other = PathOf("c" + ResourceStrings.Get(1246) + ".skip");

            // None of these files are created, so queuing can depend only on the names. The first
            // path appears twice to check deduplication.
            exporter.AddPaths(new[] { first, other, folder, second, first });

            // Insertion order is kept, the ".skip" path is left out and the repeated first path is
            // ignored.
            Assert.Equal(new[] { first, folder, second }, added);
            Assert.Equal(3, exporter.QueuedCount);
            Assert.Equal(1, directoriesFound);
            // The exporter queues even when no handlers are attached.
            var unwatched = new MailExporter();
            unwatched.AddPaths(new[] { folder });
            Assert.Equal(1, unwatched.QueuedCount);
        }

        [Fact]
        public void TrialQueuesAtMostTenFiles()
        {
            exporter.LimitResults = true;
            var paths = new List<string>();
            for (var index = 0; index < 12; index++)
            {
                paths.Add(PathOf(index + ResourceStrings.Get(1246)));
            }

            exporter.AddPaths(paths.GetRange(0, 6).ToArray());
            exporter.AddPaths(paths.GetRange(6, 6).ToArray());

            // The cap holds across calls: 6 plus 6 paths queue only the first 10.
            Assert.Equal(10, exporter.QueuedCount);
            Assert.Equal(paths.GetRange(0, 10), added);
        }

        [Fact]
        public void RemoveRaisesOnlyForQueuedPathsAndClearEmptiesTheQueue()
        {
            var first = PathOf("a" + ResourceStrings.Get(1246));
            var second = PathOf("b" + ResourceStrings.Get(1246));
            exporter.AddPaths(new[] { first, second });

            // One path was never queued and one is given twice, so only a single FileRemoved is
            // expected.
            exporter.RemoveFiles(new[] { PathOf("never" + ResourceStrings.Get(1246)), first, first });

            Assert.Equal(new[] { first }, removed);
            Assert.Equal(1, exporter.QueuedCount);
            exporter.ClearFiles();
            Assert.Equal(0, exporter.QueuedCount);
        }
    }
}
