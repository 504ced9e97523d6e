/*
 * Tests how cancellation reaches running commands. A cancelled RequestAborted token stops a
 * pg_sleep command and refuses any further command while the WorkContextAborter watcher runs, and
 * an abort action that throws does not stop the watcher. OperationLockTimeout is also checked: it
 * tells a snapshot taken before a lock from a time after the lock has expired.
 */
using System.Diagnostics;
using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Request cancellation and time limits.
/// </summary>
public class CancellationTests
{
    /// <summary>
    /// A command that sleeps on the server for the given number of seconds, long enough to be
    /// cancelled while it runs.
    /// </summary>
    const string Commands = """
        <commands>
          <command id="i7_cancel_sleep" type="text">select pg_sleep(@seconds)<arg name="seconds" type="dec"/></command>
        </commands>
        """;

    [Fact]
    public void CancellingRequestAborted_StopsLongCommand()
    {
        CmdDescManager.LoadFragmentXml("i7 CancellationTests", Commands);
        // The watcher is started before the request and stopped in finally, so none outlives the
        // test.
        WorkContextAborter.Start();
        try
        {
            using (TestHost.Session())
            using (var cts = new CancellationTokenSource())
            {
                WorkContext.Current.RequestAborted = cts.Token;
                cts.CancelAfter(300);
                var sw = Stopwatch.StartNew();
                Assert.ThrowsAny<Exception>(() => TestHost.Head.FetchScalar("i7_cancel_sleep", 30));
                // Ten seconds is far below the 30-second sleep, so passing shows the command was
                // cut short rather than run to the end.
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10), sw.Elapsed.ToString());
                // The aborted request starts no further command.
                Assert.Throws<OperationCanceledException>(() => TestHost.Head.FetchScalar("i7_cancel_sleep", 0));
            }
        }
        finally
        {
            WorkContextAborter.Stop();
        }
    }

    [Fact]
    public void AbortActionThatThrows_LeavesWatcherRunning()
    {
        WorkContextAborter.Start();
        try
        {
            bool failed = false, aborted = false;
            // This check reports cancelled at once, and its abort action throws, so the watcher
            // must survive a failing action.
            WorkContextAborter.Register(new CheckCancelled(() => true), () => { failed = true; throw new InvalidOperationException("cancel failed"); });
            Assert.True(SpinWait.SpinUntil(() => failed, 5000));
            // The request cancelled after that failure is still aborted by the watcher.
            WorkContextAborter.Register(new CheckCancelled(() => true), () => aborted = true);
            Assert.True(SpinWait.SpinUntil(() => aborted, 5000));
        }
        finally
        {
            WorkContextAborter.Stop();
        }
    }

    [Fact]
    public void OperationLockTimeout_TellsSnapshotBeforeChangeFromOneAfter()
    {
        var changes = new OperationLockTimeout<string>();
        var before = DateTime.Now;
        changes.Lock("k");

        Assert.True(changes.Locked("k", before));
        // A time more than ExpirationSeconds after the lock counts as unlocked, while the snapshot
        // taken before the lock still sees it as locked.
        Assert.False(changes.Locked("k", DateTime.Now.AddSeconds(changes.ExpirationSeconds + 1)));
    }
}
