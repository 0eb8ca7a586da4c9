// Stand-in for the HR portal (a server that can't be had here): each service answers its WSDL, Mono's
// WS-Transfer Get of it and SOAP 1.1 calls on http://127.0.0.1:PORT/servlet/NAME. usws_blogin (sign-in,
// a plain stand-in) checks users.csv; usws_flistws lists the data services; each PROCEDURE.SERVICE.csv
// is a data service that returns its rows, filtered by its parameters, as a webRowSet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Portal
{
    public class PortalServer : IDisposable
    {
        private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/wsdl/soap/";
        private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";
        private static readonly XNamespace Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Addressing = "http://www.w3.org/2005/08/addressing";
        private static readonly XNamespace Mex = "http://schemas.xmlsoap.org/ws/2004/09/mex";
        private const string TransferGet = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get";

        private readonly HttpListener listener = new HttpListener();
        private volatile bool stopped;
        private readonly string dataFolder;
        public readonly string Url;

        public PortalServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            Url = "http://127.0.0.1:" + port + "/servlet";
            listener.Prefixes.Add(Url + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Uso: Portal.exe PORTA CARTELLA_DATI");
                return;
            }
            var server = new PortalServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine(server.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (!stopped)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        new Thread(() => Answer(context)) { IsBackground = true }.Start();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            stopped = true;
            listener.Close();
        }

        private class DataService
        {
            public string Procedure, Name, File;
        }

        private IEnumerable<DataService> DataServices()
        {
            foreach (string file in Directory.GetFiles(dataFolder, "*.*.csv").OrderBy(f => f))
            {
                string[] parts = Path.GetFileNameWithoutExtension(file).Split('.');
                yield return new DataService { Procedure = parts[0], Name = parts[1], File = file };
            }
        }

        private DataService Find(string name)
        {
            return DataServices().FirstOrDefault(s => s.Name == name);
        }

        private static string[][] ReadCsv(string file)
        {
            return File.ReadAllLines(file).Where(l => l.Trim() != "").Select(l => l.Split(';')).ToArray();
        }

        /// <summary>The service's own parameters, the header labels that start with '?', with their XML types.</summary>
        private KeyValuePair<string, string>[] Parameters(string name)
        {
            DataService service = Find(name);
            if (service == null)
                return new KeyValuePair<string, string>[0];
            return ReadCsv(service.File)[0].Where(h => h.StartsWith("?")).Select(h => new KeyValuePair<string, string>(h.Substring(1).Split(':')[0], XmlType(TypeOf(h)))).ToArray();
        }

        private static int TypeOf(string header)
        {
            return header.Contains(':') ? int.Parse(header.Split(':')[1]) : 12;
        }

        private static string XmlType(int type)
        {
            return type == 91 ? "xsd:dateTime" : type == 4 ? "xsd:double" : type == 16 ? "xsd:boolean" : "xsd:string";
        }

        private void Answer(HttpListenerContext context)
        {
            string name = context.Request.Url.AbsolutePath.Split('/').Last();
            bool wsdl = (context.Request.Url.Query ?? "").ToUpper().Contains("WSDL");
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            try
            {
                if (name != "usws_blogin" && name != "usws_flistws" && Find(name) == null)
                    Reply(context, 404, "text/plain", "Servizio non trovato: " + name);
                else if (wsdl && context.Request.HttpMethod == "GET")
                    Reply(context, 200, "text/xml; charset=utf-8", new XDocument(WsdlOf(name)).ToString());
                else if (body.Contains(TransferGet))
                    Reply(context, 200, "application/soap+xml; charset=utf-8", MetadataReply(name, body));
                else
                    Reply(context, 200, "text/xml; charset=utf-8", Envelope(new XElement(Ns(name) + (name + "_QueryResponse"),
                        new XElement(Ns(name) + (name + "_QueryResult"), Call(name, body)))));
            }
            catch (Exception ex)
            {
                Reply(context, 500, "text/xml; charset=utf-8", Envelope(new XElement(Soap11 + "Fault",
                    new XElement("faultcode", "soap:Client"), new XElement("faultstring", ex.Message))));
            }
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static XNamespace Ns(string name)
        {
            return "http://" + name + ".ws.localhost/";
        }

        private static string Envelope(XElement content)
        {
            return new XDocument(new XElement(Soap11 + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap11),
                new XElement(Soap11 + "Body", content))).ToString(SaveOptions.DisableFormatting);
        }

        private XElement WsdlOf(string name)
        {
            XNamespace tns = Ns(name);
            string operation = name + "_Query";
            var inputs = new[] { "m_UserName", "m_Password", "m_Company" }.Select(p => new KeyValuePair<string, string>(p, "xsd:string")).Concat(Parameters(name))
                .Select(p => new XElement(Xsd + "element", new XAttribute("name", p.Key), new XAttribute("type", p.Value)));
            Func<string, XElement> wrapper = (element) => new XElement(Xsd + "element", new XAttribute("name", element),
                new XElement(Xsd + "complexType", new XElement(Xsd + "sequence", element == operation ? inputs :
                    new[] { new XElement(Xsd + "element", new XAttribute("name", operation + "Result"), new XAttribute("type", "xsd:string"), new XAttribute("minOccurs", "0")) })));
            Func<string, XElement> message = (element) => new XElement(Wsdl + "message", new XAttribute("name", element),
                new XElement(Wsdl + "part", new XAttribute("name", "parameters"), new XAttribute("element", "tns:" + element)));
            Func<XElement> literal = () => new XElement(Soap + "body", new XAttribute("use", "literal"));
            return new XElement(Wsdl + "definitions",
                new XAttribute("name", name + "WSService"), new XAttribute("targetNamespace", tns.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "wsdl", Wsdl), new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "xsd", Xsd), new XAttribute(XNamespace.Xmlns + "tns", tns),
                new XElement(Wsdl + "types", new XElement(Xsd + "schema", new XAttribute("targetNamespace", tns.NamespaceName),
                    new XAttribute("elementFormDefault", "qualified"), wrapper(operation), wrapper(operation + "Response"))),
                message(operation), message(operation + "Response"),
                new XElement(Wsdl + "portType", new XAttribute("name", name + "WS"),
                    new XElement(Wsdl + "operation", new XAttribute("name", operation),
                        new XElement(Wsdl + "input", new XAttribute("message", "tns:" + operation)),
                        new XElement(Wsdl + "output", new XAttribute("message", "tns:" + operation + "Response")))),
                new XElement(Wsdl + "binding", new XAttribute("name", name + "WSBinding"), new XAttribute("type", "tns:" + name + "WS"),
                    new XElement(Soap + "binding", new XAttribute("style", "document"), new XAttribute("transport", "http://schemas.xmlsoap.org/soap/http")),
                    new XElement(Wsdl + "operation", new XAttribute("name", operation),
                        new XElement(Soap + "operation", new XAttribute("soapAction", "")),
                        new XElement(Wsdl + "input", literal()), new XElement(Wsdl + "output", literal()))),
                new XElement(Wsdl + "service", new XAttribute("name", name + "WSService"),
                    new XElement(Wsdl + "port", new XAttribute("name", name + "WSPort"), new XAttribute("binding", "tns:" + name + "WSBinding"),
                        new XElement(Soap + "address", new XAttribute("location", Url + "/" + name)))));
        }

        /// <summary>The WSDL wrapped as Mono's MetadataExchangeClient asks for it (WS-Transfer Get, SOAP 1.2).</summary>
        private string MetadataReply(string name, string request)
        {
            XElement messageId = XDocument.Parse(request).Descendants().FirstOrDefault(e => e.Name.LocalName == "MessageID");
            return new XDocument(new XElement(Soap12 + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap12), new XAttribute(XNamespace.Xmlns + "a", Addressing),
                new XElement(Soap12 + "Header",
                    new XElement(Addressing + "Action", new XAttribute(Soap12 + "mustUnderstand", "1"), TransferGet + "Response"),
                    new XElement(Addressing + "RelatesTo", messageId == null ? "" : messageId.Value)),
                new XElement(Soap12 + "Body", new XElement(Mex + "Metadata", new XAttribute(XNamespace.Xmlns + "wsx", Mex),
                    new XElement(Mex + "MetadataSection", new XAttribute("Dialect", Wsdl.NamespaceName), new XAttribute("Identifier", Ns(name).NamespaceName),
                        WsdlOf(name)))))).ToString(SaveOptions.DisableFormatting);
        }

        private string Call(string name, string request)
        {
            XElement call = XDocument.Parse(request).Descendants().First(e => e.Name.LocalName == name + "_Query");
            Func<string, string> arg = (p) =>
            {
                XElement e = call.Elements().FirstOrDefault(x => x.Name.LocalName == p);
                return e == null ? "" : e.Value;
            };
            string[] user = File.ReadAllLines(Path.Combine(dataFolder, "users.csv")).Select(l => l.Split(';'))
                .FirstOrDefault(u => u.Length >= 3 && u[0] == arg("m_UserName") && u[1] == arg("m_Password") && u[2] == arg("m_Company"));
            if (user == null)
                throw new UnauthorizedAccessException("Login fallita: utente, password o azienda non validi");
            if (name == "usws_blogin")
                return "USER:" + user[0] + "|COMPANY:" + user[2] + "|LOGIN:OK";
            if (name == "usws_flistws")
                return string.Concat(DataServices().Select(s => new XElement("service", new XElement("name", s.Name), new XElement("idproced", s.Procedure),
                    new XElement("type", "webRowSet"), new XElement("description", s.Name), new XElement("source", "PORTAL"),
                    new XElement("tooltip", s.Procedure + " - " + s.Name)).ToString(SaveOptions.DisableFormatting)));
            return WebRowSet(Find(name).File, arg);
        }

        /// <summary>An empty date comes as 01/01/1800, the client's default, an empty number as 0.</summary>
        private static bool Given(string value, int type)
        {
            return value != "" && !(type == 91 && value.StartsWith("1800-01-01")) && !(type == 4 && double.Parse(value, CultureInfo.InvariantCulture) == 0);
        }

        private static bool Same(string column, string value, int type)
        {
            if (type == 91)
                return column == value.Substring(0, 10);
            if (type == 4)
                return double.Parse(column, CultureInfo.InvariantCulture) == double.Parse(value, CultureInfo.InvariantCulture);
            if (type == 16)
                return bool.Parse(column) == bool.Parse(value);
            return column == value;
        }

        /// <summary>The rows where each non-empty parameter equals its column, as a webRowSet.</summary>
        private static string WebRowSet(string file, Func<string, string> arg)
        {
            string[][] lines = ReadCsv(file);
            string[] labels = lines[0].Select(h => h.Split(':')[0].TrimStart('?')).ToArray();
            int[] types = lines[0].Select(TypeOf).ToArray();
            int[] filtered = Enumerable.Range(0, labels.Length).Where(i => lines[0][i].StartsWith("?") && Given(arg(labels[i]), types[i])).ToArray();
            var metadata = new XElement("metadata", Enumerable.Range(0, labels.Length).Select(i => new XElement("column-definition",
                new XElement("column-index", i + 1), new XElement("column-label", labels[i]), new XElement("column-name", labels[i]),
                new XElement("column-type", types[i]), new XElement("column-type-name", types[i] == 91 ? "DATE" : types[i] == 4 ? "INTEGER" : "VARCHAR"))));
            var data = new XElement("data", lines.Skip(1).Where(row => filtered.All(i => i < row.Length && Same(row[i], arg(labels[i]), types[i])))
                .Select(row => new XElement("currentRow", Enumerable.Range(0, labels.Length).Select(i =>
                {
                    string value = i < row.Length ? row[i] : "";
                    if (types[i] == 91 && value != "")
                        value = ((long)(DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture) - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
                    return new XElement("columnValue", value);
                }))));
            return new XElement("webRowSet", metadata, data).ToString(SaveOptions.DisableFormatting);
        }
    }
}
