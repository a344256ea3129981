/*
 * Checks the pipe link between the app side (CommunicatorApp) and the add-on side
 * (CommunicatorNt8): a command, feedback lines, an abort, and the case with no app. Each test
 * starts the sending side before it awaits the receiving side, so both ends must pair up on their
 * own.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalreRo;
using NinjaManagerApp;
using Xunit;

namespace NinjaManager.Tests
{
    public class PipeTests
    {
        /// <summary>
        /// Each entry is built with the list it is being added to, so all entries share one list.
        /// </summary>
        private static List<SelectableEntry> Entries(params string[] names)
        {
            var list = new List<SelectableEntry>();
            foreach (var name in names)
                list.Add(new SelectableEntry(name, list));
            return list;
        }

        [Fact]
        public async Task TheCommandReachesTheAddOnInTickOrder()
        {
            var settings = new Settings { SwitchtoWorkspace = "Stocks", WorkspaceWaitSec = 25, WorkspaceWaitSecCache = 95, CycleCharts = true, AnswerMBs = true };
            settings.Connections = Entries("Kinetick", "Rithmic", "Simulated");
            settings.Workspaces = Entries("Futures", "Stocks");
            // The ticks are Simulated then Kinetick, and Stocks then Futures. The command carries
            // them in that tick order, not in list order.
            settings.Connections[2].IsEnabled = true;
            settings.Connections[0].IsEnabled = true;
            settings.Workspaces[1].IsEnabled = true;
            settings.Workspaces[0].IsEnabled = true;
            var app = new CommunicatorApp();

            // With true, the wait sent is WorkspaceWaitSecCache (95), and AnswerMBs arrives as
            // DeactivateMBs.
            var sent = app.SendCommandAsync(settings.ToCommandMessage(true), CancellationToken.None);
            var command = await new CommunicatorNt8().GetCommandFromApp();

            Assert.True(await sent);
            Assert.Equal(new[] { "Simulated", "Kinetick" }, command.Connections);
            Assert.Equal(new[] { "Stocks", "Futures" }, command.Workspaces);
            Assert.Equal("Stocks", command.SwitchToWorkspace);
            Assert.Equal(95, command.WorkspaceWaitSec);
            Assert.True(command.CycleCharts);
            Assert.True(command.DeactivateMBs);
            Assert.False(command.ShowAllWindows);
            Assert.False(command.LeaveWorkspaces);

            settings.LeaveWorkspaces = true;
            // This message changes both LeaveWorkspaces and the argument. Together they give no
            // workspaces, no workspace to switch to, and the plain WorkspaceWaitSec of 25.
            sent = app.SendCommandAsync(settings.ToCommandMessage(false), CancellationToken.None);
            command = await new CommunicatorNt8().GetCommandFromApp();

            Assert.True(await sent);
            Assert.True(command.LeaveWorkspaces);
            Assert.Empty(command.Workspaces);
            Assert.Null(command.SwitchToWorkspace);
            Assert.Equal(new[] { "Simulated", "Kinetick" }, command.Connections);
            Assert.Equal(25, command.WorkspaceWaitSec);
        }

        [Fact]
        public async Task TheAddOnsFeedbackReachesTheApp()
        {
            var app = new CommunicatorApp();
            var addOn = new CommunicatorNt8();

            // ModifyExisting is passed through as given and arrives as null when it is not set.
            addOn.AddFeedbackToApp(new FeedbackMessage { ModifyExisting = "Waiting", Message = "*Waiting for charts: 1/2 loaded" });
            var line = await app.WaitForFeedbackAsync(CancellationToken.None);
            addOn.AddFeedbackToApp(new FeedbackMessage { Message = "*Done", IsDone = true });
            var done = await app.WaitForFeedbackAsync(CancellationToken.None);

            Assert.Equal("*Waiting for charts: 1/2 loaded", line.Message);
            Assert.Equal("Waiting", line.ModifyExisting);
            Assert.False(line.IsDone);
            Assert.Equal("*Done", done.Message);
            Assert.Null(done.ModifyExisting);
            Assert.True(done.IsDone);
        }

        [Fact]
        public async Task TheAbortReachesTheAddOn()
        {
            var app = new CommunicatorApp();
            // The abort is sent before the add-on side exists. GetAbortFromApp then returns true
            // and also sets IsAborted.
            var sent = app.SendAbortAsync(CancellationToken.None);
            var addOn = new CommunicatorNt8();

            Assert.True(await addOn.GetAbortFromApp());
            Assert.True(addOn.IsAborted);
            Assert.True(await sent);

            addOn.AddFeedbackToApp(new FeedbackMessage { Message = "*Aborted", IsDone = true });
            var last = app.WaitForFeedbackAsync(CancellationToken.None);
            // The test waits at most 5 seconds and then closes the pipe. A lost message then ends
            // as a null result, so the last assertion fails instead of hanging.
            await Task.WhenAny(last, Task.Delay(5000));
            app.CloseFeedbackPipe();
            Assert.Equal("*Aborted", (await last)?.Message);
        }

        [Fact]
        public async Task WithoutTheAppTheAddOnGetsNoCommand()
        {
            // With nothing on the app side, the add-on gets null.
            Assert.Null(await new CommunicatorNt8().GetCommandFromApp());
        }
    }
}
