/*
 * Wraps an operation outcome as an operation result whose return value is JSON text holding a
 * success flag and a message. The constructor builds the payload struct, serializes it, keeps the
 * invoking operation, leaves out-parameters null and writes the message to the debug log.
 */
using Newtonsoft.Json;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    class JsonOperationResult : IOperationResult
    {
        internal struct ResponseJson
        {
            /// <summary>
            /// True for fw installed successfully
            /// </summary>
            [JsonProperty(PropertyName = "result")]
            public bool Result;

            /// <summary>
            /// message
            /// </summary>
            [JsonProperty(PropertyName = "detail")]
            public string Detail;

            public ResponseJson(bool isSuccessful, string detail)
            {
                this.Result = isSuccessful;
                this.Detail = detail;
            }
        }

        public JsonOperationResult(bool successful, string message, IOperation operation)
        {
            ResponseJson responseJson = new ResponseJson(successful, message);

            // The JsonProperty names become the keys, so successful true with message "Done" gives
            // {"result":true,"detail":"Done"}.
            ReturnValue = JsonConvert.SerializeObject(responseJson);

            OutParameterValues = null;

            Operation = operation;

            LogHelper.OutputLog(message, LogEventLevel.Debug);
        }

        public IOperation Operation { get; }

        public object ReturnValue { get; }

        public NamedValueBag OutParameterValues { get; }
    }
}
