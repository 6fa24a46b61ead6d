/*
 * A SOAP client proxy whose GetPosVersion sends a file name to the service's GetPosVersion
 * operation in the tempuri.org namespace and returns the single string the response carries.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

namespace POSUpdate.WebServicePosInfo
{
    /// <summary>
    /// 服务器 ProCode/Rtm/PosService.asmx 的代理
    /// </summary>
    [WebServiceBinding(Name = "PosServiceSoap", Namespace = "http://tempuri.org/")]
    public class PosService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/GetPosVersion", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public string GetPosVersion(string fileName)
        {
            // Invoke posts the request to the proxy's Url and returns the response's values; the
            // first is the result.
            object[] results = this.Invoke("GetPosVersion", new object[] { fileName });
            return (string)results[0];
        }
    }
}
