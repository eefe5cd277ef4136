// Stand-in for the payment servers the library calls: one HTTPS Kestrel app serving the card
// gateway (Portico SOAP), US Connect (REST), VeCash (REST), ePort Connect (SOAP) and the USAT card
// management service (SOAP with MTOM), each on its own path. It uses the test-only self-signed
// certificate localhost.pem; processes trust it through SSL_CERT_FILE.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Stubs
{
    public class StandInServer : IAsyncDisposable
    {
        private WebApplication app;

        /// <summary>
        /// The bound address, e.g. https://127.0.0.1:5001 (no trailing slash).
        /// </summary>
        public string Address { get; private set; }
        public PorticoGateway Portico { get; } = new PorticoGateway();
        public UsConnectServer UsConnect { get; } = new UsConnectServer();
        public VeCashServer VeCash { get; } = new VeCashServer();
        public EPortConnectServer EPortConnect { get; } = new EPortConnectServer();
        public CardManagementServer CardManagement { get; } = new CardManagementServer();

        /// <summary>
        /// Starts the server on the URL's loopback port; port 0 takes a free one.
        /// </summary>
        public static StandInServer Start(string url = "https://127.0.0.1:0")
        {
            var server = new StandInServer();
            var uri = new Uri(url);
            var pem = Path.Combine(AppContext.BaseDirectory, "localhost.pem");
            var certificate = X509Certificate2.CreateFromPemFile(pem, Path.ChangeExtension(pem, ".key"));

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, uri.Port, l => l.UseHttps(certificate)));
            server.app = builder.Build();
            server.app.Run(server.Handle);
            server.app.StartAsync().Wait();
            server.Address = server.app.Urls.First().TrimEnd('/');
            return server;
        }

        private Task Handle(HttpContext context)
        {
            var path = Regex.Replace(context.Request.Path.Value ?? "", "/{2,}", "/");
            if (path.StartsWith("/portico"))
                return Portico.Handle(context);
            if (path.StartsWith("/usconnect/"))
                return UsConnect.Handle(context, path.Substring("/usconnect/".Length));
            if (path.StartsWith("/vecash/"))
                return VeCash.Handle(context, path.Substring("/vecash/".Length));
            if (path.StartsWith("/eport"))
                return EPortConnect.Handle(context);
            if (path.StartsWith("/cardmanagement"))
                return CardManagement.Handle(context);

            context.Response.StatusCode = 404;
            return Task.CompletedTask;
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    public static class Json
    {
        public static async Task<T> Read<T>(HttpRequest request)
        {
            return JsonConvert.DeserializeObject<T>(await new StreamReader(request.Body).ReadToEndAsync());
        }

        public static Task Reply(HttpResponse response, int status, object body)
        {
            response.StatusCode = status;
            response.ContentType = "application/json";
            return response.WriteAsync(JsonConvert.SerializeObject(body), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Reading and writing the SOAP 1.2 envelopes of the hand-written WCF contracts.
    /// </summary>
    public static class Soap
    {
        static readonly XNamespace Envelope = "http://www.w3.org/2003/05/soap-envelope";

        /// <summary>
        /// The operation element of the request body; for MTOM, of its envelope part.
        /// </summary>
        public static async Task<XElement> ReadOperation(HttpRequest request)
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            var envelope = XElement.Parse(Regex.Match(body, @"<(\w+:)?Envelope\b[\s\S]*</(\w+:)?Envelope>").Value);
            return envelope.Element(Envelope + "Body").Elements().First();
        }

        public static T Read<T>(XElement element)
        {
            var serializer = new XmlSerializer(typeof(T), null, Type.EmptyTypes, new XmlRootAttribute(element.Name.LocalName) { Namespace = element.Name.NamespaceName }, element.Name.NamespaceName);
            return (T)serializer.Deserialize(element.CreateReader());
        }

        public static string Text(XElement operation, string name)
        {
            return operation.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
        }

        /// <summary>
        /// Answers {operation}Response holding {operation}Result.
        /// </summary>
        public static Task Reply<T>(HttpResponse response, XElement operation, T result)
        {
            XNamespace ns = operation.Name.Namespace;
            string name = operation.Name.LocalName;
            var serializer = new XmlSerializer(typeof(T), null, Type.EmptyTypes, new XmlRootAttribute(name + "Result") { Namespace = ns.NamespaceName }, ns.NamespaceName);
            var resultElement = new XDocument();
            using (var writer = resultElement.CreateWriter())
                serializer.Serialize(writer, result);

            var envelope = new XElement(Envelope + "Envelope", new XElement(Envelope + "Body", new XElement(ns + (name + "Response"), resultElement.Root)));
            response.ContentType = "application/soap+xml; charset=utf-8";
            return response.WriteAsync(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8);
        }
    }
}
