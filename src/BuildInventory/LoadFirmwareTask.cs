/*
 * Runs one worker thread that loads firmware files claimed from a FirmwareInventory and turns them
 * into NVSScript lists. Initialize starts the STA thread at once; its loop waits on the
 * inventory's LoadingEvent, claims files through GetUnloadedFile, stores the scripts on each
 * FileStatusInfo and marks it Loaded. A COM wrapper is created lazily on this thread and released
 * on the same thread whenever there is no work. Dispose cancels the loop and blocks until the
 * thread exits. FirmwareInventory also calls CreateScriptFromFile directly for its change check.
 */
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.BuildInventory
{
    public class LoadFirmwareTask:IDisposable
    {
        private Thread _thread;
        /// <summary>
        /// Created on the worker thread the first time a file needs it and reused for every later
        /// file until FreeWrapper releases it; only that thread touches it.
        /// </summary>
        private CCFActiveXWrapper _activeXWrapper;
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private FirmwareInventory _firmwareInventory;
        private bool _isDisposed;

        private void FreeWrapper()
        {
            // When no wrapper is held, this only clears the field.
            _activeXWrapper?.destroyInstance();
            _activeXWrapper = null;
        }
        public void Initialize(FirmwareInventory inventory)
        {
            _firmwareInventory = inventory;
            _thread = new Thread(TaskRun);
            // The apartment state has to be set before Start, because .NET does not allow it to
            // change once the thread runs.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }
        private void TaskRun()
        {
            var token = _tokenSource.Token;
            // Dispose cancels this token; it is checked once per pass, so the thread exits after
            // the current file or a 100 ms wait.
            while (!token.IsCancellationRequested)
            {
                // While no load is running, the wrapper is released at each 100 ms timeout, so no
                // COM instance is held between loads.
                if (!_firmwareInventory.LoadingEvent.Wait(100))
                {
                    FreeWrapper();
                    continue;
                }
                var file = _firmwareInventory.GetUnloadedFile();
                // With no file left to claim, the wrapper is released and the loop polls again,
                // because LoadingEvent stays set until the next load resets it.
                if (file == null)
                {
                    FreeWrapper();
                }
                else
                {
                    if (_activeXWrapper == null)
                    {
                        _activeXWrapper = CFConnector.Instance.GetWrapper();
                    }

                    // LoadFile returns an empty list on errors, so a failing file still ends up
                    // Loaded with no scripts.
                    var scripts = LoadFile(_activeXWrapper, file.FilePath, file.IsInFudsFolder);
                    if (scripts != null)
                    {
                        file.RelatedScripts.AddRange(scripts);
                    }

                    // The status is set to Loaded only after the scripts are added.
                    file.LoadStatus = Status.Loaded;
                }
            }

            FreeWrapper();
        }
        private List<NVSScript> LoadFile(CCFActiveXWrapper wrapper, string filePath, bool isInFudsFolder)
        {
            var scripts = new List<NVSScript>();
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return scripts;
                }

                scripts = CreateScriptFromFile(wrapper, filePath, isInFudsFolder);
            }
            catch (Exception ex)
            {
                LogHelper.OutputLog(ex.Message, LogEventLevel.Information);
            }

            return scripts;
        }

        /// <summary>
        /// Create NVSScript
        /// </summary>
        /// <param name="wrapper"></param>
        /// <param name="file">Full path</param>
        /// <param name="isInFudsFolder"></param>
        /// <returns></returns>
        public static List<NVSScript> CreateScriptFromFile(CCFActiveXWrapper wrapper, string file, bool isInFudsFolder)
        {
            // Null arguments throw; a missing file, or an extension other than .dmk or .nvs,
            // returns an empty list.
            if (wrapper == null)
            {
                throw new ArgumentNullException(nameof(wrapper));
            }
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            var scripts = new List<NVSScript>();

            if (!File.Exists(file))
            {
                return scripts;
            }

            // Lowercased so that A.DMK and a.dmk take the same branch.
            var ext = Path.GetExtension(file).ToLowerInvariant();

            switch (ext)
            {
                case ".dmk":
                    {
                        //The archive file is valid both in 'FUDS' folder and Inbox file.
                        var dmkScripts = wrapper.GetNVSScriptsFromFile(file);
                        // An archive that yields no scripts when read as a file is read again as a
                        // bundle.
                        if (dmkScripts == null || dmkScripts.Count <= 0)
                        {
                            dmkScripts = wrapper.GetNVSScriptsFromBundle(file);
                        }

                        if (dmkScripts != null)
                        {
                            foreach (var dmkScript in dmkScripts)
                            {
                                // FreeUnmanagedScript is called on every script before it is added
                                // to the result.
                                dmkScript.FreeUnmanagedScript();
                                scripts.Add(dmkScript);
                            }
                        }
                    }
                    break;
                case ".nvs":
                    {
                        var nvsScripts = wrapper.GetNVSScriptsFromFile(file);
                        if (nvsScripts == null)
                        {
                            break;
                        }
                        foreach (var nvsScript in nvsScripts)
                        {
                            // Scripts from a FUDS folder are filtered and kept only if
                            // ValidateInstalledScript passes, while scripts from other folders are
                            // all kept; FreeUnmanagedScript runs on each script either way, after
                            // that check.
                            if (isInFudsFolder)
                            {
                                nvsScript.FilterIdentitiesForInstalledFile();
                                if (nvsScript.ValidateInstalledScript())
                                {
                                    scripts.Add(nvsScript);
                                }
                            }
                            else
                            {
                                scripts.Add(nvsScript);
                            }
                            nvsScript.FreeUnmanagedScript();
                        }
                    }
                    break;
            }
            return scripts;
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Cancelling comes first so that the worker loop can exit; Join then blocks until it
            // has left the loop and released its wrapper.
            _tokenSource?.Cancel();
            DisposeHelper();
            _thread?.Join();
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
        }

        ~LoadFirmwareTask()
        {
            Dispose(false);
        }

        private void DisposeHelper()
        {
            if (_tokenSource != null)
            {
                _tokenSource.Dispose();
                _tokenSource = null;
            }
        }

        #endregion
    }
}
