// Stand-in for the host platform (an in-memory item model): the task manager service, which runs
// registered tasks in the background and mirrors their progress to task items under System.Tasks.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;

namespace TELVEVIO.InfoPlatform.Services.TaskManager
{
    public delegate void TaskEventHandler(object sender, MessageEventArgs e);

    /// <summary>Win32 message box answers (IDOK...IDNO); None = no answer yet.</summary>
    public enum MessageButton
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7
    }

    public enum MessageIcon
    {
        None = 0,
        Hand = 0x10,
        Question = 0x20,
        Exclamation = 0x30,
        Asterisk = 0x40
    }

    public enum TaskType
    {
        Asynchronous,
        PersistentBusy
    }

    public enum Status
    {
        Completed,
        Failed,
        Cancelled
    }

    public class MessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        public string Prompt { get; set; }
        public MessageButton[] Buttons { get; set; }
        public MessageIcon Icon { get; set; }
    }

    public interface IAsyncTask : IDisposable
    {
        event TaskEventHandler ResponseRequired;
        event EventHandler Changed;
        event EventHandler Suspended;
        event EventHandler Resumed;
        string ProgressInfo { get; }
        byte Progress { get; }
        string ReferenceKey { get; }
        CancellationTokenSource TokenSource { get; set; }
        TaskType Type { get; }
        Task ExecuteAsyncThread();
        void UserEntry(MessageButton entryCode);
        void Report(Status status);
        void Resume(int maxWaitingSeconds, int maxRetries);
    }

    /// <summary>A finished (or still running) task as WaitAll reports it.</summary>
    public sealed class TaskSummary
    {
        public string Fqn { get; internal set; }

        /// <summary>Completed, Failed, Cancelled, or Running when the wait timed out.</summary>
        public string Status { get; internal set; }

        public byte Progress { get; internal set; }
        public string ProgressInfo { get; internal set; }
    }

    public static class TaskManager
    {
        private const string TasksFqn = "System.Tasks";
        private static readonly List<KeyValuePair<IItem, Task<Status>>> Pending = new List<KeyValuePair<IItem, Task<Status>>>();
        private static int _count;

        /// <summary>
        /// Creates the task item System.Tasks.TaskN (display name = name) and runs the task in the
        /// background: Changed is mirrored to the item's Progress/ProgressInfo, a Suspended task is
        /// resumed at once, a prompt is answered with its first button, and at the end the task
        /// gets Report(Completed|Failed|Cancelled) and Dispose.
        /// </summary>
        public static IItem Register(IAsyncTask task, string name, string description, bool b4, bool b5)
        {
            var number = Interlocked.Increment(ref _count);
            var item = ItemType.Get("Task", WellKnownItemTypes.Package).CreateItem(Property.GetProperty(TasksFqn), "Task" + number, name, description,
                new NamedValueBag { { "Progress", task.Progress }, { "ProgressInfo", task.ProgressInfo }, { "Status", "Running" } });

            if (task.TokenSource == null) task.TokenSource = new CancellationTokenSource();
            task.Changed += (sender, e) => Mirror(task, item);
            task.Suspended += (sender, e) => Task.Run(() => task.Resume(0, 0));
            task.ResponseRequired += (sender, e) =>
                task.UserEntry(e.Buttons != null && e.Buttons.Length > 0 ? e.Buttons[0] : MessageButton.Ok);

            var run = Task.Run(() => Run(task, item));
            lock (Pending) Pending.Add(new KeyValuePair<IItem, Task<Status>>(item, run));
            return item;
        }

        /// <summary>
        /// Waits for the tasks registered since the last call (up to the timeout in total) and
        /// returns each one's final status and progress.
        /// </summary>
        public static List<TaskSummary> WaitAll(int timeoutMilliseconds = Timeout.Infinite)
        {
            List<KeyValuePair<IItem, Task<Status>>> tasks;
            lock (Pending)
            {
                tasks = new List<KeyValuePair<IItem, Task<Status>>>(Pending);
                Pending.Clear();
            }

            var until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            var summaries = new List<TaskSummary>();
            foreach (var pair in tasks)
            {
                var left = timeoutMilliseconds == Timeout.Infinite
                    ? Timeout.Infinite
                    : (int)Math.Max(0, (until - DateTime.UtcNow).TotalMilliseconds);
                var finished = pair.Value.Wait(left);
                summaries.Add(new TaskSummary
                {
                    Fqn = pair.Key.FullyQualifiedName,
                    Status = finished ? pair.Value.Result.ToString() : "Running",
                    Progress = Convert.ToByte(pair.Key["Progress"]),
                    ProgressInfo = pair.Key["ProgressInfo"]?.ToString()
                });
            }

            return summaries;
        }

        internal static void CreateTaskType()
        {
            var type = ItemType.Create("Task", WellKnownItemTypes.Package);
            type.CreatePropertyType<IInt32PropertyType>("Progress", 0);
            type.CreatePropertyType<IStringPropertyType>("ProgressInfo");
            type.CreatePropertyType<IStringPropertyType>("Status");
        }

        internal static void Clear()
        {
            lock (Pending) Pending.Clear();
            _count = 0;
        }

        private static async Task<Status> Run(IAsyncTask task, IItem item)
        {
            Status status;
            try
            {
                await task.ExecuteAsyncThread();
                status = task.TokenSource.IsCancellationRequested ? Status.Cancelled : Status.Completed;
            }
            catch (OperationCanceledException)
            {
                status = Status.Cancelled;
            }
            catch (Exception)
            {
                status = Status.Failed;
            }

            Mirror(task, item);
            item["Status"] = status.ToString();
            task.Report(status);
            task.Dispose();
            return status;
        }

        private static void Mirror(IAsyncTask task, IItem item)
        {
            item["Progress"] = task.Progress;
            item["ProgressInfo"] = task.ProgressInfo;
        }
    }
}
