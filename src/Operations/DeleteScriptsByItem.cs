using System.Collections.Concurrent;
using System.Collections.Generic;
using TELVEVIO.InfoPlatform.Core;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    internal partial class DeleteScripts
    {
        /// <summary>
        /// Deletes the kit's file and the related source files, queues each deleted source path
        /// for the backup cleanup when a queue is given, then evicts the kit from the caches and
        /// deletes its item. Returns null on success, else the error text.
        /// </summary>
        private static string DeleteScript(IItem nvs, List<string> filesShouldBeDeleted, ConcurrentQueue<string> deletedSourceFiles)
        {
            var files = new List<string> { nvs.Properties["FilePath"]?.Value?.ToString() };
            files.AddRange(filesShouldBeDeleted);
            foreach (var file in files)
            {
                var error = DeleteFile(file);
                if (error != null)
                {
                    return error;
                }

                deletedSourceFiles?.Enqueue(file);
            }

            Persistence.ExecuteInTransaction(() =>
            {
                FlashTo.RemoveFromCache(nvs.FullyQualifiedName);
                Search.RemoveFromCache(nvs.PhysicalFqn);
                nvs.Delete();
            });
            return null;
        }
    }
}
