/*
 * Checks Logger's file output in a single test. It pre-fills the log with 5 MiB plus one byte,
 * logs every level with verbose off, logs again with verbose on, and then reads back both files.
 */
using System;
using System.IO;
using System.Reflection;
using ETWTraceProcessor;
using Xunit;

namespace Tests
{
    public class LoggerTests
    {
        // Logger builds its path once per process, so its cases stay in one test
        [Fact]
        public void LogsEachLevelVerboseOnlyWhenOnAndMovesALargeFileAside()
        {
            // Reads the private static folder by reflection, so the test writes where Logger does;
            // renaming the field breaks this test.
            var folder = (string)typeof(Logger).GetField("_logFolderPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var path = Path.Combine(folder, "AOTListenerService.log");
            Directory.CreateDirectory(folder);
            // One byte over 5 MiB, so Init moves the file aside; the .old length assertion checks
            // that it moved intact.
            File.WriteAllBytes(path, new byte[5 * 1024 * 1024 + 1]);
            // A fresh id ties each assertion to this run's lines rather than to older content.
            var id = Guid.NewGuid();

            Logger.Init(false);
            Logger.LogInfo($"info {id}");
            Logger.LogError($"error {id}");
            Logger.LogWarning($"warning {id}");
            Logger.LogVerbose($"hidden {id}");
            Logger.Dispose();
            Logger.Init(true);
            Logger.LogVerbose($"verbose {id}");
            Logger.Dispose();

            Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(path + ".old").Length);
            var log = File.ReadAllText(path);
            // Entries are expected to carry the calling method's name.
            Assert.Contains($"INFO {nameof(LogsEachLevelVerboseOnlyWhenOnAndMovesALargeFileAside)}: info {id}", log);
            Assert.Contains($"ERROR {nameof(LogsEachLevelVerboseOnlyWhenOnAndMovesALargeFileAside)}: error {id}", log);
            Assert.Contains($"WARNING {nameof(LogsEachLevelVerboseOnlyWhenOnAndMovesALargeFileAside)}: warning {id}", log);
            Assert.Contains($"VERBOSE {nameof(LogsEachLevelVerboseOnlyWhenOnAndMovesALargeFileAside)}: verbose {id}", log);
            Assert.DoesNotContain($"hidden {id}", log);
        }
    }
}
