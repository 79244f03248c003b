/*
 * Builds one of two listeners and prints each decoded event as a single line. With --realtime,
 * every later argument becomes an enabled provider; otherwise every argument is taken as a trace
 * file path. Ctrl+C cancels the shared token instead of ending the process, so the listener
 * unwinds and the log is still disposed. The exit code is 0 on completion or Ctrl+C and 1 on any
 * other exception.
 */
using System;
using System.Linq;
using System.Threading;
using ETWTraceProcessor;
using ETWTraceProcessor.Models;

// Decodes the events of .etl files, or with --realtime <providerGuid>[:level] ... those of a real-time session.
Logger.Init(true);
using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (sender, e) =>
{
    // Keeping the process alive lets the awaited listener see the token and run through the
    // finally block.
    e.Cancel = true;
    cancellation.Cancel();
};

EventHandler<EtwEventArgs> print = (sender, e) =>
{
    var d = e.Event;
    Console.WriteLine($"{d.Time} pid {d.ProcessID} ({d.ProcessName}) tid {d.ThreadID} cpu {d.CPU} {d.ModName} {d.TraceClass} " +
                      $"level {d.TraceLevel} {d.FunctionName} {d.SourceFile}({d.LineNumber}): {d.Message} {d.Comment}");
};

ETWListener listener;
if (args.FirstOrDefault() == "--realtime")
{
    var configuration = new EtwConfiguration();
    // An argument such as "guid:4" gives level 4; without a colon the level is 255.
    foreach (var provider in args.Skip(1).Select(arg => arg.Split(':')))
    {
        configuration.Providers.Add(new EtwProvider
        {
            Name = provider[0],
            Guid = Utility.ParseGuid(provider[0]),
            Level = provider.Length > 1 ? uint.Parse(provider[1]) : 255,
            Enabled = true
        });
    }
    listener = new RealTimeEtwListener(print, configuration);
}
else
{
    var fileListener = new FileBasedETWListener(print, args.ToList());
    fileListener.ProgressUpdated += (sender, e) => Console.WriteLine($"Progress: {e.Percent}% ({e.EventsProcessed} events)");
    listener = fileListener;
}

try
{
    using (listener)
    {
        await listener.StartListeningAsync(cancellation.Token);
    }
    return 0;
}
catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
{
    Console.WriteLine("Stopped.");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Error: {ex.Message}");
    return 1;
}
finally
{
    Logger.Dispose();
}
