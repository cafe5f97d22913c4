using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TELVEVIO.InfoPlatform.Core;

namespace TELVEVIO.CFPlus.CommonLibrary
{
    public static class FileHelper
    {
        /// <summary>
        /// Every file time is written in this fixed-length form, so the text sorts in time order and
        /// a "creation + lastwrite" pair can be split by length.
        /// </summary>
        public const string TimeStampFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

        /// <summary>
        /// Imports the package file into the item model, updating items that exist. A missing file
        /// is skipped. rootFqn is not needed: the package names its own items.
        /// </summary>
        public static void LoadIpj(string file, string rootFqn)
        {
            try
            {
                if (File.Exists(file))
                {
                    ContentPackageImportExporter.Import(file, ImportDirective.UpdateExisting);
                }
            }
            catch (Exception e)
            {
                LogHelper.OutputLog($"Fail to load file '{file}'", LogEventLevel.Error, e);
            }
        }

        /// <summary>
        /// Exports the rootFqn subtree to the package file; false (and a log line) on failure.
        /// </summary>
        public static bool SaveIpj(string file, string rootFqn)
        {
            try
            {
                ContentPackageImportExporter.Export(file, new[] { rootFqn }, ImportDirective.OverwriteExisting);
                return true;
            }
            catch (Exception e)
            {
                LogHelper.OutputLog($"Fail to save file '{file}'", LogEventLevel.Error, e);
                return false;
            }
        }

        /// <summary>
        /// Null or empty paths are returned unchanged.
        /// </summary>
        public static string GetFullPath(string path)
        {
            return string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path);
        }

        public static string GetFileCreationTimeUtc(string path)
        {
            return Format(File.GetCreationTimeUtc(path));
        }

        public static string GetFileLastWriteTimeUtc(string path)
        {
            return Format(File.GetLastWriteTimeUtc(path));
        }

        public static string GetFileLastAccessTimeUtc(string path)
        {
            return Format(File.GetLastAccessTimeUtc(path));
        }

        /// <summary>
        /// Opens Explorer on the file's folder with the file selected. Returns the error text, or
        /// an empty string when Explorer was started.
        /// </summary>
        public static string OpenFolderAndSelectFile(string path)
        {
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\explorer.exe";
                    process.StartInfo.Arguments = $"/select, \"{path}\"";
                    process.Start();
                }

                return string.Empty;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private static string Format(DateTime time)
        {
            return time.ToString(TimeStampFormat, CultureInfo.InvariantCulture);
        }
    }
}
