using GalreRo;

using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace NinjaManagerApp
{
    /// <summary>
    /// Communication handler which communicates with the Ninja Manager App.
    /// </summary>
    public class CommunicatorApp
    {
        #region Constants

        private const string CONST_PIPE_COMMAND = "NinjaManagerCommand";
        private const string CONST_PIPE_FEEDBACK = "NinjaManagerFeedback";
        private const string CONST_PIPE_ABORT = "NinjaManagerAbort";

        #endregion

        #region Properties

        internal Core Core { get; set; }

        private NamedPipeServerStream PipeFeedback { get; set; }

        private NamedPipeServerStream PipeMessage { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new <see cref="CommunicatorApp"/>.
        /// </summary>
        public CommunicatorApp() { }

        /// <summary>
        /// Creates a new <see cref="CommunicatorApp"/> bound to a <see cref="Core"/>.
        /// </summary>
        internal CommunicatorApp(Core core)
        {
            Core = core;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Communicates with the NTA to execute a command                  <para/>
        /// The return value indicates whether the message was sent
        /// </summary>
        internal async Task<bool> SendCommandAsync(CommandMessage message, CancellationToken token)
            => await PerformActionAsync(CONST_PIPE_COMMAND, message, token);



        /// <summary>
        /// Sends a message to abort the running mission
        /// </summary>
        internal async Task<bool> SendAbortAsync(CancellationToken token)
            => await PerformActionAsync(CONST_PIPE_ABORT, true, token);


        private async Task<bool> PerformActionAsync(string pipeName, object arguments, CancellationToken token)
        {
            try
            {
                // The token only stops the task from starting. Once it is running, the wait and
                // Serialize are not cancelled; CloseMessagePipe releases a server that waits.
                return await Task.Run(() =>
                {
                    // The app serves the pipe and waits until the add-on connects to read.
                    using (PipeMessage = new NamedPipeServerStream(pipeName, PipeDirection.InOut))
                    {
                        PipeMessage.WaitForConnection();

                        // Disposing the writer flushes the XML and closes the pipe before true is
                        // returned.
                        using (var writer = new StreamWriter(PipeMessage))
                        {
                            var serializer = new XmlSerializer(arguments.GetType());
                            serializer.Serialize(writer, arguments);
                        }
                    }

                    return true;
                }, token);
            }
            catch (Exception)
            {
                // A busy or closed pipe, serialization errors and cancellation all end as false
                // instead of throwing.
                return false;
            }
        }

        internal void CloseFeedbackPipe()
        {
            if (PipeFeedback != null)
            {
                try
                {
                    // Connecting as a client to our own feedback pipe name releases a
                    // WaitForConnection blocked in FeedbackRead, so the server can be disposed.
                    using (var pipe = new NamedPipeClientStream(CONST_PIPE_FEEDBACK))
                    {
                        pipe.Connect(100);

                        PipeFeedback.Dispose();
                    }
                }
                catch { }
                finally
                {
                    // Errors are ignored, but the reference is always cleared so the next read
                    // creates a fresh server.
                    PipeFeedback = null;
                }
            }
        }

        internal void CloseMessagePipe()
        {
            if (PipeMessage != null)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(CONST_PIPE_COMMAND))
                    {
                        pipe.Connect(100);

                        PipeMessage.Dispose();
                    }
                }
                catch { }
                finally
                {
                    PipeMessage = null;
                }
            }
        }

        #region Feedback Methods

        /// <summary>
        /// Awaits the answer message of the NTA, which is always sent when a request was made
        /// </summary>
        internal async void ProcessFeedbackAsync(CancellationToken token)
        {
            // Cancellation is seen only after a read returns. A read blocked in WaitForConnection
            // keeps the loop alive until a client connects or the pipe is closed.
            while (true)
            {
                var response = await WaitForFeedbackAsync(token);

                // Checked after the await, so feedback that arrives after cancellation is dropped.
                if (token.IsCancellationRequested)
                    return;

                if (response != null && !String.IsNullOrWhiteSpace(response.Message))
                {
                    // A non-empty ModifyExisting updates that existing notice instead of adding a
                    // new message.
                    if (!String.IsNullOrWhiteSpace(response.ModifyExisting))
                        Core.ShowNotice(response.ModifyExisting, response.Message);
                    else
                        Core.ShowMessage(response.Message, ResTable.STR_DEBUG_CREATING);
                }

                // IsDone ends the run even when Message is empty. Only the quit text maps to
                // Cancelled; anything else counts as Finished.
                if (response != null && response.IsDone && Core != null)
                    Core.FinishRun(response.Message == ResTable.STR_QUIT ? Core.StopReason.Cancelled : Core.StopReason.Finished);
            }
        }

        /// <summary>
        /// Waits for NTA to send its answer
        /// </summary>
        private FeedbackMessage FeedbackRead()
        {
            try
            {
                // First we must test whether a client was already created
                CloseFeedbackPipe();

                // A new server is created for each message. Disposing the reader below closes it
                // again.
                PipeFeedback = new NamedPipeServerStream(CONST_PIPE_FEEDBACK, PipeDirection.InOut);
                PipeFeedback.WaitForConnection();

                var serializer = new XmlSerializer(typeof(FeedbackMessage));
                using (var reader = new StreamReader(PipeFeedback))
                {
                    return (FeedbackMessage)serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                // Null means no message; the loop just waits again.
                return null;
            }
        }

        internal async Task<FeedbackMessage> WaitForFeedbackAsync(CancellationToken token)
        {
            try
            {
                return await Task.Run(() => FeedbackRead(), token);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #endregion
    }
}
