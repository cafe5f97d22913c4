/*
 * Validates a flash request, looks up the device and firmware items by FQN, and registers a flash
 * task with the task manager. When simulate is set, a mocked task is registered instead. The
 * result carries the registered task's FQN on success, or a short error text. The Simulate
 * property reads the configuration flag that decides whether flash operations are simulated.
 */
using Newtonsoft.Json;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations;
using TELVEVIO.InfoPlatform.Services.TaskManager;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{

   internal static class Flash
   {
      /// <summary>
      /// Missing parameters produce an early failure result. Lookup and registration exceptions are
      /// logged rather than thrown, so the caller always receives an IOperationResult.
      /// </summary>
      public static IOperationResult FlashMethods(IOperation operation, NamedValueBag parameterValues,
         bool simulate = false)
      {
         string errStr;
         if (!parameterValues.ContainsKey("DeviceFQN"))
         {
            errStr = "Missing Device FQN for creating flash task";
            LogHelper.OutputLog(errStr, LogEventLevel.Error, null, replayEnabled: true);
            return new JsonOperationResult(false, "Missing Device", operation);
         }

         if (!parameterValues.ContainsKey("FWRevisionFQN"))
         {
            errStr = "Missing Firmware FQN for creating flash task";
            LogHelper.OutputLog(errStr, LogEventLevel.Error, null, replayEnabled: true);
            return new JsonOperationResult(false, "Missing Revision", operation);
         }

         var deviceFqn = parameterValues["DeviceFQN"].ToString();
         var fwRevisionFqn = parameterValues["FWRevisionFQN"].ToString();
         IItem deviceItem;
         // A failed lookup is only logged as a warning and leaves the item null. Registration
         // still goes ahead, and the ?. accesses then render empty names in the task texts.
         try { deviceItem = Item.GetInstance(deviceFqn); }
         catch (System.Exception e)
         {
            errStr = $"Unexpected exception thrown from IP core when calling GetInstance with FQN: '{deviceFqn}'";
            LogHelper.OutputLog(errStr, LogEventLevel.Warning, e, replayEnabled: true);
            deviceItem = null;
         }

         IItem firmwareItem;
         try { firmwareItem = Item.GetInstance(fwRevisionFqn); }
         catch (System.Exception e)
         {
            errStr = $"Unexpected exception thrown from IP core when calling GetInstance with FQN: '{fwRevisionFqn}'";
            LogHelper.OutputLog(errStr, LogEventLevel.Warning, e, replayEnabled: true);
            firmwareItem = null;
         }

         // PostponeReset is optional. If it is absent or unparsable (for example "yes"), the value
         // is false. bool.TryParse ignores case, so "True" gives true.
         var postponeResetString = parameterValues.ContainsKey("PostponeReset")
            ? parameterValues["PostponeReset"].ToString()
            : "false";
         if (!bool.TryParse(postponeResetString, out var postponeReset)) { postponeReset = false; }

         IItem ftTask = null;
         try
         {
            // Both branches register the task with the same name and description. Only the real
            // FlashTask receives postponeReset.
            ftTask = simulate
               ? TaskManager.Register(
                  new MockedFlashTask(firmwareItem, deviceItem, deviceFqn), $"Flash device:[{deviceItem?.DisplayName}]",
                  $"Flashing device [{deviceItem?.DisplayName}] with firmware revision [{firmwareItem?.Name}]", false,
                  false)
               : TaskManager.Register(new FlashTask(firmwareItem, deviceItem, deviceFqn, postponeReset),
                  $"Flash device:[{deviceItem?.DisplayName}]",
                  $"Flashing device [{deviceItem?.DisplayName}] with firmware revision [{firmwareItem?.Name}]", false,
                  false);
         }
         catch (System.Exception e)
         {
            errStr = $"Error occurs when invoking Flash operation for device '{deviceItem?.PhysicalFqn}' " +
                     $"with firmware '{firmwareItem?.PhysicalFqn}'";
            LogHelper.OutputLog(errStr, LogEventLevel.Error, e, replayEnabled: true);
         }

         // ftTask stays null when Register threw, and that case falls through to the failure
         // result below.
         if (ftTask != null)
         {
            return new JsonOperationResult(true, ftTask.PhysicalFqn,
               operation);
         }

         return new JsonOperationResult(false, "Unable to Register Flash operation",
            operation);
      }

      /// <summary>
      /// True only when the configured value's text equals "true", ignoring case. Values such as
      /// "1" or "yes" give false.
      /// </summary>
      public static bool Simulate =>
         Property.GetPropertyValue(FQN.AppendNameParts(PlugIn.ConfigFolderFqn, new[] { "SimulateFlashOperations", "Value" }))
            .ToString().Equals("true", System.StringComparison.InvariantCultureIgnoreCase);
   }
}
