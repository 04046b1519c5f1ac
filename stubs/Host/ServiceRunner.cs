// Part of the IIS stand-in: runs inside the site's AppDomain and gives each call what ASP.NET would,
// HttpContext.Current with the request's headers, query string and a session, and bridges Mono's raw
// message bodies to the Binary element that WCF on .NET uses.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Xml;

namespace Stubs
{
    public class ServiceRunner : MarshalByRefObject
    {
        private ServiceHost host;

        public void Open(string url, string contentTypeMapperType)
        {
            // Mono's ASP.NET swaps in its own configuration system when it starts, which finds no
            // web.config outside a real ASP.NET host: start it, then put the site's configuration back.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var siteConfiguration = configSystem.GetValue(null);
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            configSystem.SetValue(null, siteConfiguration);

            host = new ServiceHost(typeof(Telrevel.AndroidService.Android), new Uri(url));
            foreach (var endpoint in host.Description.Endpoints)
            {
                if (endpoint.Binding is WebHttpBinding binding && contentTypeMapperType != null)
                    binding.ContentTypeMapper = (WebContentTypeMapper)Activator.CreateInstance(Type.GetType(contentTypeMapperType, true));
                endpoint.Behaviors.Add(new MonoRawBodyBridge());
                foreach (var operation in endpoint.Contract.Operations)
                    operation.Behaviors.Add(new HttpContextBehavior());
            }
            host.Description.Behaviors.Add(new ErrorLogger());
            host.Open();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Writes an operation's unhandled exception to the console and answers 500 with its message, as
    /// IIS would log it; Mono's own fault writer cannot write a fault for this binding.
    /// </summary>
    internal class ErrorLogger : IServiceBehavior, IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            Console.Error.WriteLine(error);
            // The reply body carries the exception's message, which WCF's own fault handling keeps
            // out of replies unless exception detail is turned on.
            fault = Message.CreateMessage(version, null, new Telrevel.AndroidService.RawBodyWriter(System.Text.Encoding.UTF8.GetBytes(error.Message)));
            fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Raw));
            var response = new HttpResponseMessageProperty() { StatusCode = System.Net.HttpStatusCode.InternalServerError };
            response.Headers[System.Net.HttpResponseHeader.ContentType] = "text/plain";
            fault.Properties.Add(HttpResponseMessageProperty.Name, response);
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
    }

    internal class HttpContextBehavior : IOperationBehavior, ICallContextInitializer
    {
        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.CallContextInitializers.Add(this);
        }

        public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            var request = (HttpRequestMessageProperty)message.Properties[HttpRequestMessageProperty.Name];
            var context = new HttpContext(new WcfWorkerRequest(message.Headers.To, request));
            // Each call gets a fresh, empty session under a new id, so nothing put in Session
            // lasts to the next request, unlike ASP.NET, which finds the session again by its
            // cookie.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            return null;
        }

        public void AfterInvoke(object correlationState)
        {
            HttpContext.Current = null;
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }
        public void Validate(OperationDescription operationDescription) { }
    }

    /// <summary>
    /// An ASP.NET request built from the WCF request: its path, query string and headers.
    /// </summary>
    internal class WcfWorkerRequest : SimpleWorkerRequest
    {
        private readonly HttpRequestMessageProperty request;

        /// <summary>
        /// No request body is passed in, so HttpContext.Current.Request reads an empty body here,
        /// unlike ASP.NET; the service's formatter takes the body from the WCF message instead.
        /// </summary>
        public WcfWorkerRequest(Uri uri, HttpRequestMessageProperty request)
            : base("/", AppDomain.CurrentDomain.BaseDirectory, uri.AbsolutePath.TrimStart('/'), uri.Query.TrimStart('?'), TextWriter.Null)
        {
            this.request = request;
        }

        public override string GetHttpVerbName()
        {
            return request.Method;
        }

        public override string GetKnownRequestHeader(int index)
        {
            return request.Headers[GetKnownRequestHeaderName(index)];
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return request.Headers.AllKeys
                .Where(name => GetKnownRequestHeaderIndex(name) < 0)
                .Select(name => new[] { name, request.Headers[name] })
                .ToArray();
        }
    }

    /// <summary>
    /// Mono hands a raw body over as its internal RawMessage and wants one back for a raw reply; WCF
    /// on .NET, which the service's formatter is written for, uses a Binary element holding base64.
    /// </summary>
    internal class MonoRawBodyBridge : IEndpointBehavior, IDispatchMessageInspector
    {
        private static readonly Type RawMessageType = typeof(WebHttpBehavior).Assembly.GetType("System.ServiceModel.Dispatcher.WebMessageFormatter+RawMessage");

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            if (RawMessageType != null && RawMessageType.IsInstanceOfType(request))
            {
                var stream = (Stream)RawMessageType.GetProperty("Stream", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(request);
                var body = new MemoryStream();
                stream.CopyTo(body);
                request = Copy(request, Message.CreateMessage(request.Version, null, new Telrevel.AndroidService.RawBodyWriter(body.ToArray())));
            }
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            if (RawMessageType == null || reply == null || RawMessageType.IsInstanceOfType(reply) || reply.IsEmpty
                || !(reply.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out var format) && ((WebBodyFormatMessageProperty)format).Format == WebContentFormat.Raw))
                return;

            byte[] body;
            using (var reader = reply.GetReaderAtBodyContents())
            {
                reader.ReadStartElement("Binary");
                body = reader.ReadContentAsBase64();
            }
            var raw = (Message)Activator.CreateInstance(RawMessageType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { new MemoryStream(body) }, null);
            reply = Copy(reply, raw);
        }

        private static Message Copy(Message from, Message to)
        {
            to.Headers.CopyHeadersFrom(from);
            to.Properties.CopyProperties(from.Properties);
            return to;
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }
}
