// Stand-in for the update server that POSUpdate talks to: answers the SOAP call GetPosVersion of
// ProCode/Rtm/PosService.asmx and serves the files of a folder (so POS/POSUpdate.zip).
// Usage: mono PosServer.exe <URL prefix, e.g. http://127.0.0.1:8070/> <served folder>
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

static class PosServer
{
    const string Tempuri = "http://tempuri.org/";

    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("listening on " + args[0]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(new Uri(args[0]).AbsolutePath.Length));
            Console.WriteLine(context.Request.HttpMethod + " " + path);
            string served = Path.Combine(args[1], path);
            byte[] body = new byte[0];
            // This stub answers every POST to this path as GetPosVersion, without reading the
            // SOAPAction header, unlike an ASP.NET .asmx service, which picks the operation by
            // that header.
            if (context.Request.HttpMethod == "POST" && path == "ProCode/Rtm/PosService.asmx")
            {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                string file = Path.Combine(args[1], "POS", request.GetElementsByTagName("fileName", Tempuri)[0].InnerText);
                string version = File.Exists(file) ? FileVersionInfo.GetVersionInfo(file).Comments : string.Empty;
                body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                    + "<GetPosVersionResponse xmlns=\"" + Tempuri + "\"><GetPosVersionResult>" + SecurityElement.Escape(version)
                    + "</GetPosVersionResult></GetPosVersionResponse></soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
            }
            else if (File.Exists(served))
            {
                body = File.ReadAllBytes(served);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
