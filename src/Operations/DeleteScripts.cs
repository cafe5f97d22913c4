/*
 * Finds and deletes firmware script files, which are recorded as NVS items under the FirmWares
 * item, together with related archive source files and their backup copies. Each public entry
 * point takes the shared firmware lock in FetchRevisions: a read lock for the constructor and
 * CheckDeleteByFqnList, and a write lock for the two deletion methods. Deletion first selects NVS
 * items by file path. FilterAllRelatedSourceFiles then gathers the source files tied to their
 * identities, and each item is passed with that list to the three-argument DeleteScript overload,
 * whose non-null result is treated as a failure message. DeleteScriptsByFqnList also runs
 * DeleteBackUpFiles on a worker task that removes backup copies of the paths placed on its queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    /// <summary>
    /// Delete script related.
    /// </summary>
    internal partial class DeleteScripts
    {
        /// <summary>The file name.</summary>
        public string Filename;

        /// <summary>The firmwares.</summary>
        public List<string> Firmwares;

        /// <summary>
        /// Finds the scripts.
        /// </summary>
        /// <param name="filepath">The filepath.</param>
        public DeleteScripts(string filepath)
        {
            // A read lock is enough because the constructor only enumerates the firmware tree; it
            // waits while a deletion holds the write lock.
            FetchRevisions.FirmwaresReaderWriterLock.EnterReadLock();

            try
            {
                Persistence.ExecuteInTransaction(
                    () =>
                    {
                        Filename = Path.GetFileName(filepath);
                        Firmwares = new List<string>();
                        var fwImg = Item.GetInstance("FirmWares");
                        var identities = fwImg.EnumerateItems();

                        foreach (var iden in identities)
                        {
                            // Only NVS items are considered, and the cast expects each item type
                            // to implement IPhysicalFqn.
                            if (((IPhysicalFqn)iden.ItemType).PhysicalFqn != PackageContent.NvsTypeFqn)
                            {
                                continue;
                            }

                            var fp = iden.Properties["FilePath"]?.Value?.ToString();

                            // This is an exact, case-sensitive comparison, unlike the
                            // case-insensitive match in DeleteScript(string).
                            if (fp != filepath)
                            {
                                continue;
                            }

                            var version = iden.Properties["Version"]?.Value?.ToString();
                            // Only child identity nodes carry catalog numbers; the version comes
                            // from the parent NVS item, so every catalog of one file shares it.
                            foreach (var catalogNode in iden.EnumerateItems().Where(
                                item => ((IPhysicalFqn)item.ItemType).PhysicalFqn == PackageContent.NvsIdentityTypeFqn))
                            {
                                var catalog = catalogNode.Properties["Catalog"]?.Value?.ToString();
                                if (string.IsNullOrEmpty(catalog))
                                {
                                    continue;
                                }

                                // For example, catalog "X-100" with version "2.001" gives "X-100
                                // 2.001"; the Contains check keeps one entry when two items share
                                // catalog and version.
                                var display = $"{catalog} {version}";
                                if (!Firmwares.Contains(display))
                                {
                                    Firmwares.Add(display);
                                }
                            }
                        }
                    });
            }
            finally
            {
                // Released in finally so that an exception inside the transaction cannot leave the
                // lock held.
                FetchRevisions.FirmwaresReaderWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Converts to json.
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            // Newtonsoft serializes the public fields, so the JSON holds Filename and Firmwares.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Delete script.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>True if delete succeeds, otherwise false.</returns>
        public static bool DeleteScript(string filePath)
        {
            // A null or empty path deletes nothing and reports failure.
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            // The write lock covers the whole search-and-delete sequence, so code that takes the
            // read lock does not see a half-deleted script.
            FetchRevisions.FirmwaresReaderWriterLock.EnterWriteLock();

            try
            {
                var nvsToDelete = new List<IItem>();

                var fwImg = Item.GetInstance("FirmWares");
                if (fwImg == null)
                {
                    // The finally block still releases the lock on this early return.
                    return false;
                }

                foreach (var file in fwImg.EnumerateItems())
                {
                    if (((IPhysicalFqn) file.ItemType).PhysicalFqn != PackageContent.NvsTypeFqn)
                    {
                        continue;
                    }

                    var itemFilePath = file.Properties["FilePath"]?.Value?.ToString();
                    // The match ignores case, so paths that differ only in letter case select the
                    // same items.
                    if (string.Compare(itemFilePath, filePath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        nvsToDelete.Add(file);
                    }
                }

                // Related source files are collected once for all matched items, before any of
                // them is deleted, and the same list is passed to each deletion.
                var filesShouldBeDeleted = FilterAllRelatedSourceFiles(nvsToDelete);

                foreach (var nvs in nvsToDelete)
                {
                    // No queue is passed, unlike in DeleteScriptsByFqnList, so this path schedules
                    // no backup removal.
                    var deleteResult = DeleteScript(nvs, filesShouldBeDeleted, null);
                    if (deleteResult != null)
                    {
                        // The first failure stops the loop, so later items are left in place and
                        // the method returns false.
                        return false;
                    }
                }

                return true;
            }
            finally
            {
                FetchRevisions.FirmwaresReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Deletes the scripts by fqn list.
        /// </summary>
        /// <param name="strFqns">The str FQNS.</param>
        /// <returns>json text, can be deserialized to Dictionary of Fqn and error message, if delete failed</returns>
        public static string DeleteScriptsByFqnList(string strFqns)
        {
            // Blank input is returned unchanged rather than as a JSON error map.
            if (string.IsNullOrWhiteSpace(strFqns))
            {
                return strFqns;
            }

            // Read first, so text that is not a JSON list fails before the backup deleter starts.
            var fqns = JsonConvert.DeserializeObject<List<string>>(strFqns);
            // This queue is handed to each deletion as its queue argument and is drained at the
            // same time by DeleteBackUpFiles.
            ConcurrentQueue<string> deletedSourceFiles = new ConcurrentQueue<string>();
            bool bTaskEnd = false;
            // The lambda captures bTaskEnd, so passing it by ref lets the worker see the true
            // written in finally. The task is not awaited, so backup removal may still run after
            // this method returns.
            Task.Run(() => { DeleteBackUpFiles(deletedSourceFiles, ref bTaskEnd); });
            // The worker starts before the lock is taken; DeleteBackUpFiles takes no lock itself.
            FetchRevisions.FirmwaresReaderWriterLock.EnterWriteLock();

            var deleteResults = new Dictionary<string, string>();

            try
            {
                var fwImg = Item.GetInstance("FirmWares");
                if (fwImg == null)
                {
                    // Callers get the original FQN list back here, not an error map; finally still
                    // releases the lock and stops the worker.
                    return strFqns;
                }

                var identities = fwImg.EnumerateItems();

                var scriptFiles = new List<string>();
                // Requested FQNs are mapped to their script file paths; any FQN that resolves to
                // no item or no path is dropped.
                fqns.ForEach(
                    fqn =>
                    {
                        var fwItem = Item.GetInstance(fqn);
                        var itemFilePath = fwItem?.Properties["FilePath"]?.Value?.ToString();
                        if (!string.IsNullOrWhiteSpace(itemFilePath))
                        {
                            scriptFiles.Add(itemFilePath);
                        }
                    });

                var nvs = new List<IItem>();

                foreach (var file in identities)
                {
                    if (((IPhysicalFqn) file.ItemType).PhysicalFqn != PackageContent.NvsTypeFqn)
                    {
                        continue;
                    }

                    var itemFilePath = file.Properties["FilePath"]?.Value?.ToString();
                    // Every NVS item that shares a requested file is deleted, including items
                    // whose own FQN was not requested.
                    if (!scriptFiles.Contains(itemFilePath))
                    {
                        continue;
                    }

                    nvs.Add(file);
                }

                var filesShouldBeDeleted = FilterAllRelatedSourceFiles(nvs);

                foreach (var file in nvs)
                {
                    var deleteResult = DeleteScript(file, filesShouldBeDeleted, deletedSourceFiles);
                    // Failures are reported only for FQNs the caller asked for, keyed by FQN with
                    // the message as the value.
                    if (deleteResult != null && fqns.Contains(file.PhysicalFqn))
                    {
                        deleteResults.Add(file.PhysicalFqn, deleteResult);
                    }
                }
            }
            finally
            {
                FetchRevisions.FirmwaresReaderWriterLock.ExitWriteLock();
                // Set after the lock is released; on its next pass the worker reads the flag,
                // drains what remains and exits.
                bTaskEnd = true;
            }

            // An empty map "{}" means that no requested FQN reported a failure.
            return JsonConvert.SerializeObject(deleteResults);
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        private static string DeleteFile(string filePath)
        {
            // Returns null when the file was deleted or was already missing, and a message
            // otherwise; a missing file or directory is logged as a warning and counts as success.
            const string strScriptFileHasBeenDeletedOutside = "Script file '{0}' does not exist";
            const string strScriptFileHasBeenDeletedSucceed = "Script file '{0}' deleted successfully";
            const string strScriptFileDeleteFailed = "Deleting script file '{0}' failed with unknown reasons";
            const string strScriptFileInUse =
                "The action can't be completed because the file is open in another process (ControlFLASH, Logix Designer, CCW, etc). Close the file and try again.";
            const string strDeletingFailed = "Deleting script file '{0}' Failed";
            try
            {
                // Currently the filePath is just a physical file
                string itemDir = Path.GetDirectoryName(filePath);
                // A path without a directory part skips the directory check and goes straight to
                // the file check.
                if (!string.IsNullOrWhiteSpace(itemDir))
                {
                    var dirInfo = new DirectoryInfo(itemDir);
                    // A missing directory means the file is already gone, which counts as success.
                    if (!dirInfo.Exists)
                    {
                        var strOutputLog = string.Format(
                            strScriptFileHasBeenDeletedOutside,
                            filePath);
                        LogHelper.OutputLog(
                            strOutputLog,
                            LogEventLevel.Warning,
                            null,
                            true);
                        return null;
                    }

                    dirInfo.GetFiles();
                }

                if (!File.Exists(filePath))
                {
                    var strOutputLog = string.Format(
                        strScriptFileHasBeenDeletedOutside,
                        filePath);
                    LogHelper.OutputLog(
                        strOutputLog,
                        LogEventLevel.Warning,
                        null,
                        true);
                    return null;
                }

                // Clearing the attributes first lets File.Delete remove a read-only file, which it
                // otherwise refuses with an exception.
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);

                // A file that still exists after Delete returns is reported as a failure with a
                // generic message.
                if (File.Exists(filePath))
                {
                    LogHelper.OutputLog(
                        string.Format(
                            strScriptFileDeleteFailed,
                            filePath),
                        LogEventLevel.Error,
                        null,
                        true);
                    return string.Format(
                        strScriptFileDeleteFailed,
                        filePath);
                }


                {
                    var strOutputLog = string.Format(
                        strScriptFileHasBeenDeletedSucceed,
                        filePath);
                    LogHelper.OutputLog(
                        strOutputLog,
                        LogEventLevel.Information,
                        null,
                        true);
                }

                return null;
            }
            catch (IOException e)
            {
                LogHelper.OutputLog(
                    string.Format(
                        strDeletingFailed,
                        filePath),
                    LogEventLevel.Warning,
                    e,
                    true);
                // Every IOException, including a sharing violation, is reported with the fixed
                // file-in-use message instead of the exception text.
                return strScriptFileInUse;
            }
            catch (Exception e)
            {
                LogHelper.OutputLog(
                    string.Format(
                        strDeletingFailed,
                        filePath),
                    LogEventLevel.Warning,
                    e,
                    true);
                // Other exceptions, such as access denied, return their own message.
                return e.Message;
            }
        }

        /// <summary>
        /// Checks the delete by fqn list.
        /// </summary>
        /// <param name="strFqns">The str FQNS.</param>
        /// <returns>
        /// json text, can be deserialized to list of string descriptions
        /// </returns>
        public static string CheckDeleteByFqnList(string strFqns)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(strFqns))
            {
                return strFqns;
            }

            var fqns = JsonConvert.DeserializeObject<List<string>>(strFqns);
            FetchRevisions.FirmwaresReaderWriterLock.EnterReadLock();
            var firmwaresInfo = new List<string>();
            var firmwaresPathList = new List<string>();

            // IdentityComparer orders the keys, so the result lists catalogs in ordinal name order
            // with the newest revision of each name first.
            var itemCatalogDic = new SortedDictionary<IdentityNote, string>(new IdentityComparer());
            try
            {
                fqns.ForEach(
                    fqn =>
                    {
                        var fwItem = Item.GetInstance(fqn);
                        var itemFilePath = fwItem?.Properties["FilePath"]?.Value?.ToString();
                        // Paths are deduplicated, so FQNs that share a script file count once.
                        if (!string.IsNullOrEmpty(itemFilePath) && !firmwaresPathList.Contains(itemFilePath))
                        {
                            firmwaresPathList.Add(itemFilePath);
                        }
                    });

                var fwImg = Item.GetInstance("FirmWares");
                var identities = fwImg.EnumerateItems();
                foreach (var file in identities)
                {
                    if (((IPhysicalFqn) file.ItemType).PhysicalFqn != PackageContent.NvsTypeFqn)
                    {
                        continue;
                    }

                    var itemFilePath = file.Properties["FilePath"]?.Value?.ToString();
                    if (!firmwaresPathList.Contains(itemFilePath))
                    {
                        continue;
                    }

                    var version = file.Properties["Version"]?.Value?.ToString();
                    // A revision number that is missing or not an integer becomes 0 through
                    // ObjectToInt.
                    var major = Device.ObjectToInt(file.Properties["MajorRevision"]?.Value);
                    var minor = Device.ObjectToInt(file.Properties["MinorRevision"]?.Value);
                    foreach (var catalogNode in file.EnumerateItems().Where(
                        item => ((IPhysicalFqn) item.ItemType).PhysicalFqn == PackageContent.NvsIdentityTypeFqn))
                    {
                        var catalog = catalogNode.Properties["Catalog"].Value?.ToString();
                        var display = $"{catalog} {version}";
                        // A display string that is already present is skipped, so one catalog and
                        // version from two files appears once. For example, "A 2.1" (2,1), "B 1.0"
                        // (1,0) and "A 3.0" (3,0) come out as A 3.0, A 2.1, B 1.0.
                        if (!itemCatalogDic.Values.Contains(display))
                        {
                            itemCatalogDic.Add(new IdentityNote(catalog, major, minor), display);
                        }
                    }
                }

                // The values are already distinct because of the check above; this pass keeps the
                // sorted order.
                itemCatalogDic.Values.ToList()
                    .ForEach(
                        displayInfo =>
                        {
                            if (!firmwaresInfo.Contains(displayInfo))
                            {
                                firmwaresInfo.Add(displayInfo);
                            }
                        });
            }
            finally
            {
                FetchRevisions.FirmwaresReaderWriterLock.ExitReadLock();
            }

            return JsonConvert.SerializeObject(firmwaresInfo);
        }

        /// <summary>
        /// Polls on a worker task until bTaskEnd turns true. The flag is read before the queue is
        /// drained, so paths queued before it was set are still handled in the final pass. Each
        /// source path is mapped to its backup path and deleted; paths with no backup path are
        /// skipped, and DeleteFile's result is ignored. The 1 ms sleep keeps the loop from
        /// spinning.
        /// </summary>
        private static void DeleteBackUpFiles(ConcurrentQueue<string> files, ref bool bTaskEnd)
        {
            bool bStop = false;
            while (!bStop)
            {
                bStop = bTaskEnd;
                while (files.TryDequeue(out var sourceFile))
                {
                    var backupFile = ConvertSourceFilePathToBackupFilePath(sourceFile);
                    if (!string.IsNullOrWhiteSpace(backupFile))
                    {
                        DeleteFile(backupFile);
                    }
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Returns the directory of file with its last three folder names cut off, or empty when
        /// the directory has three parts or fewer. Example: "C:\A\B\C\D\E\f.nvs" has directory
        /// "C:\A\B\C\D\E" (12 chars, 6 parts); the last three names plus three separators make 6
        /// chars, which leaves "C:\A\B".
        /// </summary>
        public static string GetFudsFolder(string file)
        {
            string filedir = Path.GetDirectoryName(file);
            if (filedir == null)
            {
                return string.Empty;
            }

            // Both separator kinds are split on, so paths with mixed slashes count their parts the
            // same way.
            var folders = filedir.Split('\\', '/');
            if (folders.Length <= 3)
            {
                return string.Empty;
            }

            int trailingFoldersLength = folders[folders.Length - 1].Length + folders[folders.Length - 2].Length +
                              folders[folders.Length - 3].Length + 3;

            return filedir.Substring(
                0,
                filedir.Length - trailingFoldersLength);
        }

        /// <summary>
        /// Maps a source file to the same relative path under a fixed backup folder in the common
        /// program files directory. Continuing the example, "C:\A\B\C\D\E\f.nvs" yields
        /// "C\D\E\f.nvs" under that folder; an empty result means no backup path could be derived.
        /// </summary>
        public static string ConvertSourceFilePathToBackupFilePath(string srcPath)
        {
            string fudsFolder = GetFudsFolder(srcPath);
            if (string.IsNullOrWhiteSpace(fudsFolder))
            {
                return string.Empty;
            }

            var cfFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            string backupFolder = Path.Combine(cfFolder, @"Fenlevio\CFOldKits");

            // TrimStart removes the separator left after the cut, so Path.Combine does not treat
            // the remainder as rooted and drop the backup folder.
            var relativeFile = srcPath.Substring(fudsFolder.Length).TrimStart('\\');

            return Path.Combine(backupFolder, relativeFile);
        }

        /// <summary>
        /// Filters all related source files.
        /// </summary>
        /// <param name="firmware">The firmware.</param>
        /// <returns></returns>
        private static List<string> FilterAllRelatedSourceFiles(List<IItem> firmware)
        {
            // The HashSet keeps each source path once, even when several firmware items point to
            // it.
            var relatedDeletableSourceFiles = new HashSet<string>();
            // Holds the identity values already processed and is shared across all firmware items,
            // so each value is searched once.
            var firmwareFqns = new HashSet<string>();
            Persistence.ExecuteInTransaction(
                () =>
                {
                    Action<IItem> filterSourceFiles =
                        identity =>
                        {
                            // The item is fetched again by its FQN inside the transaction instead
                            // of being used as passed.
                            var checkedIdentity = Item.GetInstance(identity.PhysicalFqn);
                            var filepath = checkedIdentity.Properties["FilePath"]?.Value?.ToString();

                            var identities = checkedIdentity.EnumerateItems().Where(
                                iden => ((IPhysicalFqn) iden.ItemType).PhysicalFqn
                                        == PackageContent.NvsIdentityTypeFqn);

                            // Only identity children with a non-empty value are used; that value
                            // is the key into FetchRevisions.RevisionsPath and is inserted into
                            // the query.
                            foreach (var file in identities.Where(file => !string.IsNullOrEmpty(file["Value"].ToString())))
                            {
                                var key = file["value"].ToString();
                                if (!firmwareFqns.Add(key))
                                {
                                    continue;
                                }

                                var sql =
                                    $"DATA_SOURCE.PATH is not null && DATA_SOURCE.PATH is not REFERENCED BY [{key}] && DATA_SOURCE.PATH.[FwvArchive] is not null";
                                // The lookup goes by script file path and then by identity value;
                                // a miss at either step skips the identity and adds no files.
                                if (!FetchRevisions.RevisionsPath.TryGetValue(filepath, out var sources)
                                    || !sources.TryGetValue(key, out var source))
                                {
                                    continue;
                                }

                                // The first two entries of the stored source are joined with a dot
                                // to form the namespace FQN to search.
                                var ns = Item.GetInstance($"{source[0]}.{source[1]}");

                                // Both the items the namespace yields when enumerated and the
                                // search results contribute their path property.
                                var items = ns.Concat(ns.SearchForAll(sql));
                                foreach (var item in items)
                                {
                                    relatedDeletableSourceFiles.Add(item["path"].ToString());
                                }
                            }
                        };

                    firmware.ForEach(filterSourceFiles);
                });

            return relatedDeletableSourceFiles.ToList();
        }
    }
}
