/*
 * Handles two operations on NVS script items. CheckDelete returns the JSON that DeleteScripts
 * builds for the item's FilePath, and DeleteOnDisk returns what DeleteScripts.DeleteScript gives
 * for that path. Any other item type or operation name gets null.
 */
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Plugin.Extensibility;
using System;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    public class NvsOpHandler : IOperationRequestHandler
    {
        public Guid InstanceId { get; set; }

        public IOperationResult Invoke(IItem requestHandlingItem, IItem targetItem, IOperation operation, NamedValueBag parameterValues)
        {
            if (!targetItem.ItemType.Equals(PackageCreator.NvsItemType))
                return null;

            switch (operation.Name)
            {
                case "CheckDelete":
                    {
                        var filePath = targetItem.Properties["FilePath"]?.Value?.ToString();
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            return new OperationResult(operation, new DeleteScripts(filePath).ToJson());
                        }
                        break;
                    }
                case "DeleteOnDisk":
                    {
                        var filePath = targetItem.Properties["FilePath"]?.Value?.ToString();
                        // Unlike CheckDelete, which returns null for an empty path, this passes
                        // the path on even when it is null or empty.
                        return new OperationResult(operation, DeleteScripts.DeleteScript(filePath));

                    }
            }

            return null;
        }
    }
}
