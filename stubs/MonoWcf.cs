// Stand-ins for what Mono's WCF lacks at run time and GetData uses (see README): CreateTextResponse,
// WebFaultException<T>, and ASP.NET compatibility mode (HttpContext.Current inside the operation).
using System;
using System.IO;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Web;

namespace System.ServiceModel.Web
{
    public static class WebOperationContextExtensions
    {
        //// A raw body: Mono's encoder writes one only from its own RawMessage type, and takes the
        //// Content-Type and status from the reply's own HttpResponseMessageProperty.
        public static Message CreateTextResponse(this WebOperationContext context, string text, string contentType, Encoding encoding)
        {
            Type rawMessage = typeof(WebOperationContext).Assembly.GetType("System.ServiceModel.Dispatcher.WebMessageFormatter+RawMessage");
            Message message = (Message)Activator.CreateInstance(rawMessage, new MemoryStream(encoding.GetBytes(text)));
            message.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Raw);
            HttpResponseMessageProperty response = new HttpResponseMessageProperty();
            response.Headers[HttpResponseHeader.ContentType] = contentType;
            // The status is copied once, when this message is built, and
            // OutgoingResponse.ContentType is left unset. In .NET Framework, CreateTextResponse
            // sets the content type on OutgoingResponse instead.
            response.StatusCode = context.OutgoingResponse.StatusCode;
            message.Properties[HttpResponseMessageProperty.Name] = response;
            return message;
        }
    }

    public class WebFaultException<T> : FaultException<T>
    {
        public WebFaultException(T detail, HttpStatusCode statusCode) : base(detail, new FaultReason(detail.ToString()))
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }

    //// Registered in Web.config as the endpoint behavior "aspNetCompatibility".
    public class AspNetCompatibility : BehaviorExtensionElement, IEndpointBehavior, ICallContextInitializer
    {
        public override Type BehaviorType
        {
            get { return typeof(AspNetCompatibility); }
        }

        protected override object CreateBehavior()
        {
            return new AspNetCompatibility();
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
                operation.CallContextInitializers.Add(this);
        }

        public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            object context = OperationContext.Current.RequestContext;
            context = context.GetType().GetProperty("Context").GetValue(context);
            HttpContext.Current = (HttpContext)context.GetType().GetProperty("Source").GetValue(context);
            return null;
        }

        public void AfterInvoke(object correlationState)
        {
            HttpContext.Current = null;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
