/*
 * Turns a MessageRequest into one compact JSON reply. The reply carries the request id and receive
 * time, a success flag, a payload and a few control fields. Each constructor fills the field set
 * for one kind of reply and leaves the others at their defaults.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talnoNor
{
    public class MessageResponse
    {
        public int Code = 0;
        public int Chunk = 0;
        public bool UseDefault = false;
        public readonly MessageRequest Request;
        public bool Success = true;
        public string Data = "";
        public string Message = "";

        public static string DocOpened = "DOC_OPENED";
        public static string DocClosed = "DOC_CLOSED";
        public static string DocSaved = "DOC_SAVED";

        /// <summary>
        /// Success reply: Success is true and the payload and message go out as given.
        /// </summary>
        public MessageResponse(MessageRequest request, string data, string message)
        {
            this.Request = request;
            this.Success = true;
            this.Data = data;
            this.Message = message;
        }

        /// <summary>
        /// Failure reply: Success is false and the code says what failed. Message stays "", so the
        /// reply still carries an empty message.
        /// </summary>
        public MessageResponse(MessageRequest request, int code, string data)
        {
            this.Request = request;
            this.Success = false;
            this.Data = data;
            this.Code = code;
        }

        /// <summary>
        /// Chunk reply: Success stays true and Data stays "". Only the chunk index is set.
        /// </summary>
        public MessageResponse(MessageRequest request, int chunk)
        {
            this.Request = request;
            this.Chunk = chunk;
        }

        public MessageResponse(MessageRequest request, bool useDefault)
        {
            this.Request = request;
            this.UseDefault = useDefault;
        }

        /// <summary>
        /// Request must be non-null, because its id and time are read here. "processed" is stamped
        /// when the reply is serialized, so comparing it with "received" shows how long handling
        /// took.
        /// </summary>
        public override string ToString()
        {
            JObject msgResponse = new JObject
            {
                ["id"] = this.Request.Id,
                ["success"] = this.Success,
                ["data"] = this.Data,
                ["code"] = this.Code,
                ["chunk"] = this.Chunk,
                ["useDefault"] = this.UseDefault,
                ["received"] = this.Request.Time,
                ["processed"] = DateTime.Now.ToString("o")
            };
            // Message starts as "", so this key is dropped only when the first constructor was
            // given a null message.
            if (this.Message != null)
            {
                msgResponse["message"] = this.Message;
            }
            return msgResponse.ToString(Formatting.None);
        }
    }
}
