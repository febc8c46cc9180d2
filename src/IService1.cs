/*
 * Declares one POST operation that reads a bare JSON body and returns a raw Message, leaving the
 * reply's format to the implementation.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace FipService
{
    [ServiceContract]
    public interface IService1
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Message GetData(ReqStruct req);
    }
}
