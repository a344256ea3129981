/*
 * Exchanges XML messages with the app over named pipes, with this side always acting as the
 * client. Commands and abort flags are read by opening a fresh connection to a per-purpose pipe,
 * waiting up to one second for the app, and deserializing a single message, so no message yields
 * null. Feedback goes the other way through a queue shared by all instances. AddFeedbackToApp
 * enqueues a message and starts at most one FeedbackSender, which connects once per message and
 * keeps polling until a drained batch ends with an IsDone message, or an abort leaves the queue
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Collections.Concurrent;

namespace GalreRo
{
    /// <summary>
    /// The communicator of app with ninja add-on
    /// </summary>
    class CommunicatorNt8
    {
        /// <summary>
        /// Pipe names on the app side; each pipe carries one kind of message.
        /// </summary>
        private const string COMMAND = "NinjaManagerCommand";
        private const string FEEDBACK = "NinjaManagerFeedback";
        private const string ABORT = "NinjaManagerAbort";

        /// <summary>
        /// Named Pipe Stream for sending Feedback to app
        /// </summary>
        private NamedPipeClientStream FeedbackPipe { get; set; }

        /// <summary>
        /// Static, so every instance shares one queue and one running sender.
        /// </summary>
        private static ConcurrentQueue<FeedbackMessage> FeedbackQueue { get; set; }

        /// <summary>
        /// True while a FeedbackSender loop runs; it is set under feedbackLock so that only one
        /// sender starts.
        /// </summary>
        private static bool IsFeedbackWorking { get; set; }

        internal bool IsAborted { get; set; }

        internal CommunicatorNt8()
        {
            // Each new instance replaces the shared queue, discarding whatever it still held.
            FeedbackQueue = new ConcurrentQueue<FeedbackMessage>();
        }

        internal async Task<CommandMessage> GetCommandFromApp()
        {
            return await GetMessageFromApp(COMMAND, typeof(CommandMessage)) as CommandMessage;            
        }

        internal async Task<bool?> GetAbortFromApp()
        {
            // A null result means the app did not connect in time or the read failed. A received
            // value is kept in IsAborted, which also lets the feedback sender stop once its queue
            // is empty.
            var result = await GetMessageFromApp(ABORT, typeof(bool));
            if (result == null)
                return null;
            IsAborted = (bool)result;
            return IsAborted;
        }

        private async Task<object> GetMessageFromApp(string channel, Type messageType)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(channel))
            {
                try
                {
                    return await Task.Run(() =>
                    {
                        // The connect runs on the thread pool with a one-second limit. A timeout
                        // is the normal no-message case and is not traced, while other failures
                        // are traced; both return null.
                        pipe.Connect(1000);
                        var deserial = new XmlSerializer(messageType);
                        using (StreamReader reader = new StreamReader(pipe))
                        {
                            return deserial.Deserialize(reader);
                        }
                    });
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
                finally
                {
                    pipe.Close();
                }
                return null;
            }
        }

        internal void AddFeedbackToApp(FeedbackMessage message)
        {
            // The message is queued before the flag is checked, so an already running sender picks
            // it up. FeedbackSender is not awaited, so the caller returns at the sender's first
            // await.
            FeedbackQueue.Enqueue(message);
            lock (feedbackLock)
            {
                if (IsFeedbackWorking)
                    return;
                IsFeedbackWorking = true;
            }
            FeedbackSender();
        }

        private static object feedbackLock = new object();

        internal async Task FeedbackSender()
        {
            try
            {
                bool isEnded = false;
                // After an abort the sender still drains what is queued, such as the Aborted
                // message, before it stops.
                while ((!IsAborted || !FeedbackQueue.IsEmpty) && !isEnded)
                {
                    while (FeedbackQueue.Count > 0)
                    {
                        // A new pipe is created per message because the finally block disposes it
                        // after one write, so the app must be listening on FEEDBACK for each
                        // message.
                        FeedbackPipe = new NamedPipeClientStream(FEEDBACK);
                        var dequeue = FeedbackQueue.TryDequeue(out FeedbackMessage message);
                        if (!dequeue)
                        {
                            FeedbackPipe = null;
                            IsFeedbackWorking = false;
                            return;
                        }
                        // This is overwritten by each message, so only the last message of a
                        // drained batch decides: a queue of [IsDone, plain] leaves isEnded false
                        // and the loop goes on.
                        isEnded = message.IsDone;

                        await Task.Run(() =>
                        {
                            try
                            {
                                // On a connect timeout the message is lost, since it was already
                                // dequeued and is not put back.
                                FeedbackPipe.Connect(1000);

                                var serial = new XmlSerializer(message.GetType());
                                using (StreamWriter writer = new StreamWriter(FeedbackPipe))
                                {
                                    writer.AutoFlush = true;
                                    serial.Serialize(writer, message);
                                }
                            }
                            catch (TimeoutException)
                            {
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex.ToString());
                            }
                            finally
                            {
                                FeedbackPipe.Dispose();
                                FeedbackPipe = null;
                            }
                        });


                    }
                    if (isEnded)
                        return;
                    // Polls every half second while the queue is empty and nothing has ended the
                    // loop.
                    await Task.Delay(500);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
            finally
            {
                // Clearing the flag lets the next AddFeedbackToApp start a fresh sender. A message
                // queued while this sender was ending saw the flag still set, so it starts one here.
                bool restart;
                lock (feedbackLock)
                    IsFeedbackWorking = restart = !FeedbackQueue.IsEmpty;
                if (restart)
                    FeedbackSender();
            }
        }
    }

    /// <summary>
    /// XmlSerializer calls each ShouldSerializeX method and omits X when it returns false, so null
    /// lists, false flags and blank strings are left out and read back as defaults.
    /// WorkspaceWaitSec has no such method and is always written.
    /// </summary>
    public class CommandMessage
    {
        public List<string> Connections { get; set; }

        public bool ShouldSerializeConnections()
        {
            return Connections != null;
        }

        public List<string> Workspaces { get; set; }

        public bool ShouldSerializeWorkspaces()
        {
            return Workspaces != null;
        }

        public bool LeaveWorkspaces { get; set; }

        public bool ShouldSerializeLeaveWorkspaces()
        {
            return LeaveWorkspaces;
        }


        public bool CycleCharts { get; set; }
        public bool ShouldSerializeCycleCharts()
        {
            return CycleCharts;
        }

        public string SwitchToWorkspace { get; set; }

        public bool ShouldSerializeSwitchToWorkspace()
        {
            return !string.IsNullOrWhiteSpace(SwitchToWorkspace);
        }

        public bool ShowAllWindows { get; set; }
        public bool ShouldSerializeShowAllWindows()
        {
            return ShowAllWindows;
        }

        public int WorkspaceWaitSec { get; set; }

        public bool DeactivateMBs { get; set; }

        public bool ShouldSerializeDeactivateMBs()
        {
            return DeactivateMBs;
        }
    }

    public class FeedbackMessage
    {
        public string Message { get; set; }

        public string ModifyExisting { get; set; }

        public bool ShouldSerializeModifyExisting()
        {
            return !string.IsNullOrWhiteSpace(ModifyExisting);
        }

        /// <summary>
        /// Written only when true; a message with IsDone true that is last in its batch ends
        /// FeedbackSender.
        /// </summary>
        public bool IsDone { get; set; }

        public bool ShouldSerializeIsDone()
        {
            return IsDone;
        }
    }
}
