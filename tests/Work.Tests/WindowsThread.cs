using System.Reflection;
using System.Windows.Forms;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("Work.Tests.WindowsThread", "Work.Tests")]
// The window tests share Application, Dialogs.Headless and the message loop: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Work.Tests;

/// <summary>Runs every test on one long-lived thread with a Windows Forms message loop. Under Mono a window's messages
/// go to the thread that made it, and WindowsFormsSynchronizationContext (which each new Control installs) posts to the
/// thread that first used it; on xunit's changing pool threads a later test's awaits went to a thread no one pumped.</summary>
public sealed class WindowsThread(IMessageSink sink) : XunitTestFramework(sink)
{
    protected override ITestFrameworkExecutor CreateExecutor(AssemblyName assemblyName) => new Executor(assemblyName, SourceInformationProvider, DiagnosticMessageSink);

    private sealed class Executor(AssemblyName name, ISourceInformationProvider source, IMessageSink sink) : XunitTestFrameworkExecutor(name, source, sink)
    {
        protected override void RunTestCases(IEnumerable<IXunitTestCase> testCases, IMessageSink messages, ITestFrameworkExecutionOptions options)
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var runner = new XunitTestAssemblyRunner(TestAssembly, testCases, DiagnosticMessageSink, messages, options);
                runner.RunAsync().ContinueWith(_ => { runner.Dispose(); Application.ExitThread(); }, TaskScheduler.FromCurrentSynchronizationContext());
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }
}
