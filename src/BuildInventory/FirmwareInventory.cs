/*
 * Compares the firmware files found under the monitored folders with a caller's map of processed
 * files, and loads scripts from the new and modified ones. GetChangedFile sorts the files on disk
 * into removed, added and modified sets by path and last-write time. A load fills _filesInfo, sets
 * LoadingEvent to release a pool of LoadFirmwareTask workers, and waits on _loadDoneEvent, which
 * GetUnloadedFile sets once no unclaimed entry is left; the workers store each file's scripts on
 * its FileStatusInfo. IsChangedAsync instead runs a one-off check on its own STA thread.
 * Initialize must supply the folder map before either call.
 */
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.BuildInventory
{
    public class FirmwareInventory:IDisposable
    {
        /// <summary>
        /// Maps each monitored folder path to its FUDS flag; the flag decides whether .nvs files
        /// there are listed and whether their scripts are validated.
        /// </summary>
        private ConcurrentDictionary<string, bool> _monitoredFolders;
        private bool _isDisposed;
        /// <summary>
        /// Holds one entry per file of the current load; it is cleared at the start of each load
        /// and read by every worker through GetUnloadedFile.
        /// </summary>
        private readonly List<FileStatusInfo> _filesInfo = new List<FileStatusInfo>();
        /// <summary>
        /// Workers wait on this event. Each load resets it and sets it once its file list is full;
        /// workers then keep polling for files until they are disposed.
        /// </summary>
        public ManualResetEventSlim LoadingEvent = new ManualResetEventSlim();
        /// <summary>
        /// Set by GetUnloadedFile when a worker finds no file left to claim; TaskRun waits on it to
        /// end a load.
        /// </summary>
        private ManualResetEventSlim _loadDoneEvent = new ManualResetEventSlim();
        /// <summary>
        /// Uses half the logical processors, at least one: 8 processors give 4 workers, and 1
        /// processor gives 0, raised to 1.
        /// </summary>
        private readonly int _maxThread = Math.Max(Environment.ProcessorCount / 2, 1);
        /// <summary>
        /// Stores a reference to the caller's dictionary, so changes the caller makes to it are
        /// seen by the next scan.
        /// </summary>
        public void Initialize(ConcurrentDictionary<string, bool> folders)
        {
            _monitoredFolders = folders;
        }
        /// <summary>
        /// Get the changed files and find out the NVSScripts on all the files.
        /// </summary>
        /// <param name="processedFiles"></param>
        /// <param name="modifiedFiles"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public virtual async Task<List<NVSScript>> LoadChangedFirmwareAsync(Dictionary<string, string> processedFiles, List<string> modifiedFiles, CancellationToken token)
        {
            _filesInfo.Clear();
            var deleteFiles = new List<string>();
            var addFiles = new List<string>();
            // GetChangedFile appends to the caller's modifiedFiles list, so any entries already in
            // it are kept and loaded as well.
            GetChangedFile(processedFiles, deleteFiles, modifiedFiles, addFiles);

            var message = $"Removed firmware file count is {deleteFiles.Count}, new file count is {addFiles.Count}, modified file count is {modifiedFiles.Count}";
            LogHelper.OutputLog(message, LogEventLevel.Debug, needZip: true);

            //merge the new files and updated files
            addFiles.AddRange(modifiedFiles);
            // Deleted paths go into the caller's modifiedFiles only after the load set has been
            // built, so the caller sees them but they are not loaded.
            modifiedFiles.AddRange(deleteFiles);
            // When the token ends the wait early, files that were not loaded yet contribute no
            // scripts.
            await TaskRun(token, addFiles);

            var scripts = new List<NVSScript>();

            // Scripts are gathered in _filesInfo order, which is the order of addFiles, not the
            // order in which workers finished.
            _filesInfo.ForEach(x => { scripts.AddRange(x.RelatedScripts); });

            return scripts;
        }
        /// <summary>
        /// Checks if the number of files on the disk and in the firmware inventory differ.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsChangedAsync(Dictionary<string, string> processedFiles, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                var deleteFiles = new List<string>();
                var addFiles = new List<string>();
                var modifiedFiles = new List<string>();
                GetChangedFile(processedFiles, deleteFiles, modifiedFiles, addFiles);

                // Any modified or removed file counts as a change without loading anything.
                if (modifiedFiles.Count > 0 || deleteFiles.Count > 0)
                {
                    return true;
                }

                //Check if Archive files changed
                var addDmk = addFiles.FindAll(x => x.EndsWith(".DMK", StringComparison.OrdinalIgnoreCase));
                var addNvs = addFiles.FindAll(x =>
                    !x.EndsWith(".DMK", StringComparison.OrdinalIgnoreCase));

                return ContainValidFirmwareFile(addDmk) || ContainValidFirmwareFile(addNvs);

            }, token);
        }

        /// <summary>
        /// Find out the removed, updated and new files.
        /// </summary>
        /// <param name="processedFiles"></param>
        /// <param name="deleteFiles"></param>
        /// <param name="modifiedFiles"></param>
        /// <param name="addFiles"></param>
        private void GetChangedFile(Dictionary<string, string> processedFiles, List<string> deleteFiles, List<string> modifiedFiles, List<string> addFiles)
        {
            // Keys are full paths as enumerated, matched against processedFiles with the default
            // case-sensitive key comparison.
            var filesOnDisk = GetAllFirmwareFiles();
            //Find out the removed files
            deleteFiles?.AddRange(processedFiles.Keys.ToList().FindAll(x => !filesOnDisk.ContainsKey(x)));
            //Find out the inserted/new files and modified files.
            filesOnDisk.Keys.ToList().ForEach(x =>
            {
                if (!processedFiles.ContainsKey(x))
                {
                    // The null-conditional calls let a caller pass null for any result list it
                    // does not need.
                    addFiles?.Add(x);
                }
                else
                {
                    try
                    {
                        // A stored value that differs from the file's current last-write time
                        // marks the file modified, and so does an exception while reading that
                        // time, so the file is reloaded.
                        if (!processedFiles[x].Equals(FileHelper.GetFileLastWriteTimeUtc(x)))
                        {
                            modifiedFiles?.Add(x);
                        }
                    }
                    catch (Exception)
                    {
                        modifiedFiles?.Add(x);
                    }
                }
            });
        }

        private Task TaskRun(CancellationToken token, List<string> files)
        {
            return Task.Run(() =>
            {
                // An empty list returns before the events are touched, so no workers are started.
                if (files.Count == 0)
                {
                    return;
                }
                // A load after an earlier one starts with both events unset again, so its workers
                // wait for the full list and its wait lasts until its own files are done.
                LoadingEvent.Reset();
                _loadDoneEvent.Reset();
                // Each worker starts its own STA thread in Initialize and blocks on LoadingEvent
                // until the list below is complete.
                var taskList = new List<LoadFirmwareTask>();
                for (int i = 0; i < _maxThread; i++)
                {
                    var task = new LoadFirmwareTask();
                    task.Initialize(this);
                    taskList.Add(task);
                }

                try
                {
                    foreach (var file in files)
                    {
                        // The FUDS flag is resolved once here, so workers never read
                        // _monitoredFolders.
                        _filesInfo.Add(new FileStatusInfo()
                        {
                            FilePath = file,
                            IsInFudsFolder = IsInFudsFolder(file)
                        });
                    }

                    // Releases the workers; as a manual-reset event, LoadingEvent stays set for
                    // the rest of this load.
                    LoadingEvent.Set();
                    while (!token.IsCancellationRequested)
                    {
                        // Waiting in one-second slices lets cancellation end the wait within about
                        // a second, even if the done event is never set.
                        if (_loadDoneEvent.Wait(1000))
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.OutputLog(ex.Message, LogEventLevel.Information);
                }

                // Disposing each worker cancels its loop and joins its thread, so this task ends
                // only after every worker has stopped and released its wrapper.
                taskList.ForEach(task => { task.Dispose(); });
            }, token);
        }

        private Dictionary<string, bool> GetAllFirmwareFiles()
        {
            // Maps each firmware file path under the existing monitored folders, searched with all
            // subfolders, to the FUDS flag of the folder where it was found.
            var files = new Dictionary<string, bool>();
            var folders = _monitoredFolders.Keys;
            foreach (var folder in folders)
            {
                try
                {
                    if (!Directory.Exists(folder))
                    {
                        continue;
                    }

                    var isFudsFolder = _monitoredFolders[folder];
                    var folderFiles = from path in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                        select path;

                    // Because && binds tighter than ||, .nvs files are kept only in FUDS folders
                    // while .dmk files are kept in any folder: in a non-FUDS folder a.nvs is
                    // dropped and b.DMK is listed.
                    folderFiles = from path in folderFiles
                        let fileInfo = new FileInfo(path)
                        let ext = fileInfo.Extension.Trim('.')
                        where isFudsFolder && ext.Equals("nvs", StringComparison.OrdinalIgnoreCase) || ext.Equals("dmk", StringComparison.OrdinalIgnoreCase)
                        select path;

                    foreach (var file in folderFiles)
                    {
                        // A path already found under another monitored folder, for example when
                        // monitored folders overlap, keeps its first entry.
                        if (file != null && !files.ContainsKey(file))
                        {
                            files.Add(file, isFudsFolder);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A folder that fails to enumerate is logged and skipped, and the remaining
                    // folders are still scanned.
                    LogHelper.OutputLog(ex.Message, LogEventLevel.Information);
                }
            }

            return files;
        }

        internal FileStatusInfo GetUnloadedFile()
        {
            try
            {
                // FirstOrDefault stops at the first entry whose IsUnProcessed returns true, so
                // each call claims at most one file and moves it to Loading.
                var file = _filesInfo.FirstOrDefault(status => status.IsUnProcessed());
                if (string.IsNullOrWhiteSpace(file?.FilePath))
                {
                    // Reaching here means no claimable entry was returned, so the done event that
                    // TaskRun waits on is set.
                    lock (_loadDoneEvent)
                    {
                        _loadDoneEvent.Set();
                    }
                    return null;
                }
                return file;
            }
            catch (Exception ex)
            {
                LogHelper.OutputLog(ex.Message, LogEventLevel.Information);
                return null;
            }

        }

        /// <summary>
        /// Verify if contains valid firmware files.
        /// Returns true if at least one of the files yields an NVSScript.
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        private bool ContainValidFirmwareFile(List<string> files)
        {
            bool found = false;
            if (files.Count == 0)
            {
                return false;
            }

            // Runs on a dedicated STA thread and joins it, so the caller blocks until the check
            // ends; found is written by that thread and read after Join.
            var t = new System.Threading.Thread(() =>
            {

                var wrapper = CFConnector.Instance.GetWrapper();
                // Find stops at the first file that yields at least one script, so the files after
                // it are not opened.
                string unloadedFile = files.Find(x => LoadFirmwareTask.CreateScriptFromFile(wrapper, x, IsInFudsFolder(x)).Count > 0);

                if (!string.IsNullOrWhiteSpace(unloadedFile))
                {
                    var msg = $"There is unloaded script file '{unloadedFile}'";
                    LogHelper.OutputLog(msg, LogEventLevel.Warning, needZip: true);
                    found = true;
                }
                // The wrapper is destroyed on the same thread that created it.
                wrapper.destroyInstance();
            });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            t.Join();

            return found;
        }

        private bool IsInFudsFolder(string filePath)
        {
            // Returns the flag of the first monitored folder, in dictionary enumeration order,
            // whose path is a prefix of filePath; a path under no monitored folder gets false.
            foreach (var monitoredFolderPath in _monitoredFolders)
            {
                if (filePath.StartsWith(monitoredFolderPath.Key))
                {
                    return monitoredFolderPath.Value;
                }
            }
            return false;
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // DisposeHelper runs on every call, including from the finalizer, and its null checks
            // make repeated calls do nothing more.
            DisposeHelper();
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
        }

        ~FirmwareInventory()
        {
            Dispose(false);
        }

        private void DisposeHelper()
        {
            if (LoadingEvent != null)
            {
                LoadingEvent.Dispose();
                LoadingEvent = null;
            }
            if (_loadDoneEvent != null)
            {
                _loadDoneEvent.Dispose();
                _loadDoneEvent = null;
            }
        }

        #endregion
    }
}
