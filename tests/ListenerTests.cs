/*
 * Runs both listeners end to end. The file listener reads generated trace files, and the test
 * checks decoding, progress reports and its failure paths. The real-time listener reads events
 * from the file named by the ETW_STANDIN_EVENTS environment variable. That test checks level and
 * enabled filtering, and a restart after cancellation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ETWTraceProcessor;
using ETWTraceProcessor.Models;
using Xunit;

namespace Tests
{
    public class ListenerTests
    {
        /// <summary>
        /// One random provider GUID shared by the event lines in this class.
        /// </summary>
        private static readonly Guid Provider = Guid.NewGuid();

        // The stand-in reads the native environment, which Environment.SetEnvironmentVariable does not change
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public async Task FileListenerDecodesEveryEventAndReportsProgress()
        {
            // A header followed by two events.
            var file = CdfData.TraceFile(CdfData.Header,
                CdfData.EventLine(Provider, 4, "Saved", "\u2739Method=Store::Save \u2739File=\"c:\\src\\my store.cpp\" \u2739Line=42 Items=3"),
                CdfData.EventLine(Provider, 4, "Done"));
            var events = new List<DecodedEvent>();
            var progress = new List<int>();
            using var listener = new FileBasedETWListener((sender, e) => events.Add(e.Event), new List<string> { file });
            listener.ProgressUpdated += (sender, e) => progress.Add(e.Percent);

            await listener.StartListeningAsync();

            // Two events give two reports: 1 of 2 is 50 and 2 of 2 is 100.
            Assert.Equal(new[] { 50, 100 }, progress);
            Assert.Equal(new[] { "Saved", "Done" }, events.ConvertAll(e => e.Message));
            var saved = events[0];
            // The pid, thread 7 and CPU 2 come from the event line's header fields. Session 1,
            // store.dll, class 2 shown as INFO, and level 4 come from the payload.
            Assert.Equal((Environment.ProcessId, 7, 2, "12/13/2026 12:00:00.000", 1, "store.dll", "INFO", 4),
                (saved.ProcessID, saved.ThreadID, saved.CPU, saved.Time, saved.SessionID, saved.ModName, saved.TraceClass, saved.TraceLevel));
            // Method, File and Line are taken out of the metadata, leaving only Items=3 as the
            // comment. The quoted file path keeps its space.
            Assert.Equal(("Store::Save", "c:\\src\\my store.cpp", 42, "Items=3"),
                (saved.FunctionName, saved.SourceFile, saved.LineNumber, saved.Comment));
        }

        [Fact]
        public async Task FileListenerFailsOnEmptyListMissingFileUnreadableFileAndCancellation()
        {
            // Builds a fresh listener with no handler for each case.
            static Task Listen(string file, CancellationToken token = default) =>
                new FileBasedETWListener(null, new List<string> { file }).StartListeningAsync(token);

            await Assert.ThrowsAsync<ArgumentException>(() => new FileBasedETWListener(null, new List<string>()).StartListeningAsync());
            await Assert.ThrowsAsync<FileNotFoundException>(() => Listen(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".etl")));
            // A file whose first line is an event rather than a header is rejected with
            // Win32Exception.
            await Assert.ThrowsAsync<Win32Exception>(() => Listen(CdfData.TraceFile(CdfData.EventLine(Provider, 4, "no header"))));
            // A token cancelled before the start still ends in OperationCanceledException, not in
            // normal completion.
            await Assert.ThrowsAsync<OperationCanceledException>(() =>
                Listen(CdfData.TraceFile(CdfData.Header, CdfData.EventLine(Provider, 4, "never")), new CancellationToken(true)));
        }

        [Fact]
        public async Task RealTimeListenerHandsOnlyEnabledEventsAndStartsAgainAfterCancel()
        {
            var listed = Guid.NewGuid();
            // Overwrite flag 1 replaces any earlier value. Of the three events only the third
            // passes: the first provider is listed but not enabled, and the second event is above
            // level 4.
            setenv("ETW_STANDIN_EVENTS", CdfData.TraceFile(
                CdfData.EventLine(listed, 4, "listed, not enabled"),
                CdfData.EventLine(Provider, 5, "above the level"),
                CdfData.EventLine(Provider, 4, "wanted")), 1);
            var configuration = new EtwConfiguration();
            configuration.Providers.Add(new EtwProvider { Name = "enabled", Guid = Provider, Level = 4, Enabled = true });
            configuration.Providers.Add(new EtwProvider { Name = "listed", Guid = listed, Level = 4 });

            // Two runs with the same configuration check that a session can start again after the
            // previous one was cancelled and disposed.
            for (int run = 0; run < 2; run++)
            {
                var messages = new List<string>();
                // The 30-second timeout ends the run if no event arrives, so a broken filter fails
                // the test instead of hanging it.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var listener = new RealTimeEtwListener((sender, e) =>
                {
                    messages.Add(e.Event.Message);
                    // Cancelling inside the handler stops the session after the first delivered
                    // event, so the list must hold only "wanted".
                    cancellation.Cancel();
                }, configuration);

                await Assert.ThrowsAsync<OperationCanceledException>(() => listener.StartListeningAsync(cancellation.Token));
                Assert.Equal(new[] { "wanted" }, messages);
            }

            // Without a configuration the session starts with the defaults and no providers
            using var quiet = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
            await Assert.ThrowsAsync<OperationCanceledException>(() => new RealTimeEtwListener(null).StartListeningAsync(quiet.Token));
        }
    }
}
