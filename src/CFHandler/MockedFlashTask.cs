/*
 * Implements a task that pretends to flash a device: it only steps a progress value and raises
 * Changed, without touching the device or the revision. ExecuteAsyncThread sets a start message,
 * awaits Flash and, on an exception, logs it and sets Progress to 100 with a failure message. The
 * suspend, resume, response, report and user-entry members are empty, so callers can subscribe to
 * and call them without effect.
 */
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Services.TaskManager;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    /// <summary>
    /// Task Class for demonstration of the Flashing Progress
    /// </summary>
    public sealed class MockedFlashTask : IAsyncTask, IDisposable
    {
        [SuppressMessage("Potential Code Quality Issues", "RECS0165:Asynchronous methods should return a Task instead of void", Justification = "Required to Implement TaskType")]
        public event TaskEventHandler ResponseRequired
        {
            // Empty accessors discard subscribers, so this event is never raised.
            add { }
            remove { }
        }

        public event EventHandler Changed;

        readonly IItem _device;

        readonly IItem _revision;

        readonly string _devicePath;

        public MockedFlashTask(IItem revision, IItem device, string devicePath)
        {
            _revision = revision;
            _device = device;
            _devicePath = devicePath;
            Progress = 0;
            ProgressInfo = "Pending for process";
        }

        #region ITaskRunner Members

        public string ProgressInfo { get; private set; }

        public byte Progress { get; private set; }

        /// <summary>
        /// Falls back to the devicePath passed in when there is no device or it has no PhysicalFqn.
        /// </summary>
        public string ReferenceKey { get { return _device?.PhysicalFqn ?? _devicePath; } }

        #endregion

        /// <summary>
        /// Flash never reads this source, so cancelling it does not stop the loop.
        /// </summary>
        public CancellationTokenSource TokenSource { get; set; }

        /// <summary>
        /// Flashing Asynchronous
        /// </summary>
        /// <returns>Asynchronous Task</returns>
        public async Task ExecuteAsyncThread()
        {
            ProgressInfo = $"Flashing device '{_device?.Name}' with revision '{_revision?.Name}'.";
            LogHelper.OutputLog(ProgressInfo, LogEventLevel.Information);

            try
            {
                await Flash();
            }
            catch (Exception ex)
            {
                var text = "Internal Error during Flashing device '" + _device?.PhysicalFqn + "' with revision '" +
                              _revision?.PhysicalFqn + "'. /n Exception: '" + ex.Message + "'";
                LogHelper.OutputLog(text, LogEventLevel.Information);
                // Progress is forced to 100 on failure, whatever step Flash had reached.
                Progress = 100;
                ProgressInfo =
                    $"Flashing attempt Failed! For device '{_device?.Name}' with revision '{_revision?.Name}'./n Exception: {ex.Message}";
            }
        }

        /// <summary>
        /// Demonstration of the Flashing Method
        /// </summary>
        /// <returns></returns>
        private async Task Flash()
        {
            byte value = 0;

            // The byte runs from 0 to 100 inclusive, which is 101 steps of 200 ms, about 20
            // seconds; value ends at 101, the figure in the final log, and never wraps.
            while (value <= 100)
            {
                await Task.Delay(200);
                ProgressInfo = "Flashing MockUp :) ";
                Progress = value;
                // Raised after each update, so listeners read the new Progress and ProgressInfo.
                Changed?.Invoke(this, new EventArgs());
                value++;
            }

            var text = $"Flash Task (demo) finished. '{value}'";
            LogHelper.OutputLog(text, LogEventLevel.Information);
        }

        #region Implementation of ISuspendableTask

        [SuppressMessage("Potential Code Quality Issues", "RECS0167:Property has the same value as its declared type default value")]
        public void UserEntry(MessageButton entryCode)
        {
        }

        #endregion Implementation of ISuspendableTask

        #region Implementation of ISuspendableTask

        /// <summary>
        /// Every instance reports PersistentBusy.
        /// </summary>
        public TaskType Type => TaskType.PersistentBusy;

        public event EventHandler Suspended
        {
            add { }
            remove { }
        }

        public event EventHandler Resumed
        {
            add { }
            remove { }
        }

        public void Resume(int maxWaitingSeconds = 0, int maxRetries = 0)
        {
        }

        public void Report(Status status)
        {
        }

        public void Dispose()
        {
            //Do nothing
        }
        #endregion Implementation of ISuspendableTask
    }
}
