// Stands in for the vendor's licence web service: the SOAP 1.1 service (MELRADEXLicenseService.asmx)
// that NorriVik's MELRADEXLicenseServiceSoapClient calls. It always refuses: ServiceVersion is
// answered (1), GetProductVersions is answered with an empty list, and every other action (the
// service's public key, LicenseRequest, ...) gets a SOAP fault, so no licence is ever issued.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseService
{
   /// <summary>
   /// The licence service stand-in on http://127.0.0.1:Port/, answering the SOAP actions the
   /// client sends. Started by Main, or in-process by tests (dispose to stop).
   /// </summary>
   public class LicenseServiceStandIn : IDisposable
   {
      public const string RefusalMessage = "The licence service stand-in refuses every licence request.";
      private const string ServiceNs = "http://LicServ.vendor.example/";
      private const string DataNs = "http://SPILicServ.BravaDor.com/";
      private readonly HttpListener m_Listener = new HttpListener();

      public LicenseServiceStandIn(int Port)
      {
         m_Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
         m_Listener.Start();
         new Thread(Serve) { IsBackground = true, Name = "LicenseServiceStandIn" }.Start();
      }

      private void Serve()
      {
         while (m_Listener.IsListening)
         {
            HttpListenerContext Context;
            try
            {
               Context = m_Listener.GetContext();
            }
            catch (Exception)
            {
               return; // stopped
            }
            using (var Reader = new StreamReader(Context.Request.InputStream))
            {
               Reader.ReadToEnd();
            }
            string Action = (Context.Request.Headers["SOAPAction"] ?? "").Trim('"');
            Action = Action.Substring(Action.LastIndexOf('/') + 1);
            string Body;
            switch (Action)
            {
               case "ServiceVersion":
                  Body = "<ServiceVersionResponse xmlns=\"" + ServiceNs + "\"><ServiceVersionResult>1</ServiceVersionResult></ServiceVersionResponse>";
                  break;
               case "GetProductVersions":
                  Body = "<GetProductVersionsResponse xmlns=\"" + DataNs + "\"><GetProductVersionsResult /></GetProductVersionsResponse>";
                  break;
               default:
                  Context.Response.StatusCode = 500;
                  Body = "<s:Fault><faultcode>s:Client</faultcode><faultstring xml:lang=\"en-US\">" + RefusalMessage + "</faultstring></s:Fault>";
                  break;
            }
            Console.WriteLine("{0:u} {1} -> {2}", DateTime.UtcNow, Action, Context.Response.StatusCode);
            byte[] Reply = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + Body + "</s:Body></s:Envelope>");
            Context.Response.ContentType = "text/xml; charset=utf-8";
            Context.Response.ContentLength64 = Reply.Length;
            Context.Response.OutputStream.Write(Reply, 0, Reply.Length);
            Context.Response.Close();
         }
      }

      public void Dispose()
      {
         m_Listener.Close();
      }

      public static void Main(string[] args)
      {
         int Port = args.Length > 0 ? int.Parse(args[0]) : 8731;
         new LicenseServiceStandIn(Port);
         Console.WriteLine("Licence service stand-in on http://127.0.0.1:{0}/MELRADEXLicenseService.asmx (refuses every licence request)", Port);
         Thread.Sleep(Timeout.Infinite);
      }
   }
}
