/*
 * Exercises LogWriter through files in a fresh folder under the temp path, which Dispose deletes
 * with everything in it. xUnit makes a new instance for each test, so each test gets its own
 * folder name. The tests check four things. Open creates missing folders, and each Write puts a
 * timestamp line above the message. Rename moves the file, later writes follow it, and a taken
 * name is numbered. When the file cannot be opened, the text is kept in memory and can still be
 * saved elsewhere.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace RennoTra.Tests
{
    public class LogWriterTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps the folders of concurrent or leftover runs apart.
        /// </summary>
        private string folder = Path.Combine(Path.GetTempPath(), "RennoTra.Tests." + Guid.NewGuid());

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OpenCreatesTheFolderAndWritesATimestampAboveEachMessage()
        {
            string path = Path.Combine(folder, "sub", "run.log");
            var logger = new LogWriter();

            Assert.True(logger.Open(path));
            logger.Write("one");
            logger.Write("two");
            logger.Close();

            string[] lines = File.ReadAllLines(path);
            // Two messages give four lines, a timestamp line followed by the message line, for
            // each Write.
            Assert.Equal(4, lines.Length);
            Assert.True(DateTime.TryParse(lines[0], out _));
            Assert.Equal("one", lines[1]);
            Assert.True(DateTime.TryParse(lines[2], out _));
            Assert.Equal("two", lines[3]);
        }

        [Fact]
        public void RenameMovesTheLogAndLaterWritesFollow()
        {
            string oldPath = Path.Combine(folder, "old.log");
            string newPath = Path.Combine(folder, "new.log");
            var logger = new LogWriter();
            logger.Open(oldPath);
            logger.Write("before");

            Assert.True(logger.Rename(newPath));
            logger.Write("after");
            logger.Close();

            Assert.False(File.Exists(oldPath));
            Assert.Equal(newPath, logger.GetLogfile());
            string[] lines = File.ReadAllLines(newPath);
            // Indices 1 and 3 are the message lines; 0 and 2 hold timestamps, as in the first
            // test.
            Assert.Equal(new[] { "before", "after" }, new[] { lines[1], lines[3] });
        }

        [Fact]
        public void RenameNumbersATakenNameAndFailsWhenNothingWasOpened()
        {
            Directory.CreateDirectory(folder);
            string newPath = Path.Combine(folder, "new.log");
            File.WriteAllText(newPath, "taken");
            // With new.log and new_01.log both present, Rename is expected to skip both and land
            // on new_02.log, leaving new.log's content as it was.
            File.WriteAllText(Path.Combine(folder, "new_01.log"), "taken");
            var logger = new LogWriter();
            logger.Open(Path.Combine(folder, "old.log"));
            logger.Write("moved");

            Assert.True(logger.Rename(newPath));
            logger.Close();

            string numbered = Path.Combine(folder, "new_02.log");
            Assert.Equal(numbered, logger.GetLogfile());
            Assert.Contains("moved", File.ReadAllText(numbered));
            Assert.Equal("taken", File.ReadAllText(newPath));
            // A LogWriter that was never opened has no file to move, so Rename reports false.
            Assert.False(new LogWriter().Rename(Path.Combine(folder, "other.log")));
        }

        [Fact]
        public void TextIsKeptInMemoryWhenOpenFails()
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "file");
            // A plain file named "file" blocks creating a folder of the same name, so opening
            // file/run.log must fail.
            File.WriteAllText(file, "");
            var logger = new LogWriter();

            Assert.False(logger.Open(Path.Combine(file, "run.log")));
            // Write also accepts a StringBuilder.
            logger.Write(new StringBuilder("one"));
            logger.Write("two");

            // The in-memory text has each message on its own line with no timestamp lines, unlike
            // the file layout checked above.
            string expected = "one" + Environment.NewLine + "two" + Environment.NewLine;
            Assert.Equal(expected, logger.GetLogText());
            string copy = Path.Combine(folder, "copy.log");
            // SaveAs writes the kept text to a new path although no log file was ever opened.
            Assert.True(logger.SaveAs(copy));
            Assert.Equal(expected, File.ReadAllText(copy));
        }
    }
}
