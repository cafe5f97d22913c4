/*
 * Writes a set of items to a content package file and reads such a file back through
 * ContentPackageImportExporter. Both methods report success as a bool and log any exception at
 * Fatal level instead of throwing.
 */
using System;
using System.IO;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.Core.Plugin.Extensibility;
using TELVEVIO.CFPlus.CommonLibrary;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus
{
    internal static class DataHandler
    {
        public static bool Save(string file, string[] fqns)
        {
            // A null array, or one for which Item.GetInstances returns null, fails before any file
            // is touched.
            if (fqns == null || Item.GetInstances(fqns) == null) { return false; }

            try
            {
                var fi = new FileInfo(file); // exception thrown if the file name is illegal eg. '*.ir'.
                // A path with no parent directory gives null here, so creation is skipped;
                // otherwise missing folders are created before the export.
                if (fi.Directory?.Exists == false) { fi.Directory.Create(); }
                ContentPackageImportExporter.Export(file, fqns, ImportDirective.OverwriteExisting);
                // Success is judged by the file being present after the export.
                return File.Exists(file);
            }
            catch (Exception e)
            {
                LogHelper.OutputLog("Fail to Save Data", LogEventLevel.Fatal, e, true);
            }

            return false;
        }

        public static bool Load(string filepath)
        {
            try
            {
                if (!File.Exists(filepath)) { return false;}

                // Import uses UpdateExisting, whereas Save exports with OverwriteExisting.
                ContentPackageImportExporter.Import(filepath, ImportDirective.UpdateExisting);
                return true;
            }
            catch (Exception e)
            {
                string info = $"Fail to load file '{filepath}'";
                LogHelper.OutputLog(info, LogEventLevel.Fatal, e, true);
            }
            
            return false;
        }
    }
}
