/*
 * Replaces the request and reply formatters of a WebHttpBehavior endpoint, so the service reads
 * and writes JSON itself with Json.NET instead of through WCF's serializer. For operations without
 * [WebGet], the raw request body is decoded as UTF-8 text and handed to the operation's first
 * parameter. Every reply, GET or not, is serialised with JsonConvert and sent as a raw
 * application/json body written by RawBodyWriter.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace Telrevel.AndroidService
{
    /// <summary>
    /// Reads a [WebInvoke] operation's raw JSON body into its one parameter as text, keeps WCF's
    /// query-string binding for [WebGet] operations, and writes every reply with Json.NET.
    /// </summary>
    public class NewtonsoftJsonBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            // GET operations bind their parameters from the query string, which only the base
            // formatter does.
            if (operationDescription.Behaviors.Find<WebGetAttribute>() != null)
                return base.GetRequestDispatchFormatter(operationDescription, endpoint);

            return new NewtonsoftJsonDispatchFormatter(operationDescription);
        }

        protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            return new NewtonsoftJsonDispatchFormatter(operationDescription);
        }
    }

    /// <summary>
    /// Carries raw bodies the way WCF does for WebContentFormat.Raw: a Binary element holding base64.
    /// </summary>
    public class NewtonsoftJsonDispatchFormatter : IDispatchMessageFormatter
    {
        private readonly OperationDescription operation;

        public NewtonsoftJsonDispatchFormatter(OperationDescription operation)
        {
            this.operation = operation;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            // An empty body, such as a POST with no content, gives the parameter an empty string
            // rather than null.
            if (message.IsEmpty)
            {
                parameters[0] = string.Empty;
                return;
            }

            using (var reader = message.GetReaderAtBodyContents())
            {
                // Throws when the body is not a Binary element, that is, when WCF did not take the
                // request as raw.
                reader.ReadStartElement("Binary");
                parameters[0] = Encoding.UTF8.GetString(reader.ReadContentAsBase64());
            }
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            // A null result is written as the text null.
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
            // Messages[1] is the operation's reply message; an operation without one sends a null
            // action.
            var reply = Message.CreateMessage(messageVersion, operation.Messages.Count > 1 ? operation.Messages[1].Action : null, new RawBodyWriter(body));
            // Marks the body as raw, so the bytes go out unchanged instead of being wrapped as
            // XML.
            reply.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Raw));

            var response = new HttpResponseMessageProperty();
            response.Headers[HttpResponseHeader.ContentType] = "application/json";
            reply.Properties.Add(HttpResponseMessageProperty.Name, response);
            return reply;
        }
    }

    /// <summary>
    /// Writes a raw body as WCF carries one: a Binary element holding base64.
    /// </summary>
    public class RawBodyWriter : BodyWriter
    {
        private readonly byte[] body;

        /// <summary>
        /// Passing true marks the body as buffered, so it can be written more than once.
        /// </summary>
        public RawBodyWriter(byte[] body) : base(true)
        {
            this.body = body;
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            writer.WriteStartElement("Binary");
            writer.WriteBase64(body, 0, body.Length);
            writer.WriteEndElement();
        }
    }
}
