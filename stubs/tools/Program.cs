// STAND-IN: the BRIDEVIK Tools page of the CRM server (/ISV/TorlaRa/BRIDEVIK/Tools/Default.aspx),
// which cannot be had here. A small HTTP server on 127.0.0.1, at the port that the organization's
// bridevik_http_url setting names, serving the organization file of the CRM stand-in:
//   cmd=GetEntitiesList     the importable entities of the organization;
//   cmd=UploadBRIDEVIKDoc   stores the posted file as <folder>/<entity>/<id>/<X_FILENAME>, the
//                           folder from BRIDEVIK_TOOLS_FOLDER, else "uploads" beside the file.
// A request whose ipmtoken is not the organization's bridevik_token is refused.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;

namespace ToolsPage
{
    static class Program
    {
        static void Main()
        {
            string path = CrmServiceClient.OrganizationPath();
            string folder = Environment.GetEnvironmentVariable("BRIDEVIK_TOOLS_FOLDER");
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "uploads");

            XmlDocument settings = new XmlDocument();
            settings.LoadXml((string)Setting(new Organization(path))["bridevik_settings"]);
            Uri url = new Uri(settings.SelectSingleNode("BRIDEVIKSettings/Setting[@Name='bridevik_http_url']/@Value").Value);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + url.Port + "/");
            listener.Start();
            Console.WriteLine("Tools page stand-in listening on http://127.0.0.1:" + url.Port + "/, files in " + folder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer;
                try
                {
                    answer = Answer(new Organization(path), context.Request, folder);
                }
                catch (Exception ex)
                {
                    answer = "<result success=\"0\"><exception>" + Escape(ex.Message) + "</exception></result>";
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + answer);
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static Entity Setting(Organization organization)
        {
            return organization.RetrieveMultiple(new QueryExpression("bridevik_setting") { ColumnSet = new ColumnSet(true) }).Entities.First();
        }

        static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        static string Answer(Organization organization, HttpListenerRequest request, string folder)
        {
            if (request.QueryString["ipmtoken"] != (string)Setting(organization)["bridevik_token"])
            {
                throw new Exception("Access denied: the token is not valid");
            }
            switch (request.QueryString["cmd"])
            {
                case "GetEntitiesList":
                    {
                        StringBuilder sb = new StringBuilder("<result success=\"1\">");
                        var all = (RetrieveAllEntitiesResponse)organization.Execute(new RetrieveAllEntitiesRequest());
                        foreach (var meta in all.EntityMetadata.Where(m => m.IsImportable == true).OrderBy(m => m.LogicalName))
                        {
                            sb.Append("<Entity LogicalName=\"" + Escape(meta.LogicalName)
                                + "\" PrimaryNameAttribute=\"" + Escape(meta.PrimaryNameAttribute)
                                + "\" DisplayCollectionName=\"" + Escape(meta.DisplayCollectionName.UserLocalizedLabel.Label) + "\"/>");
                        }
                        return sb.Append("</result>").ToString();
                    }
                case "UploadBRIDEVIKDoc":
                    {
                        string entity = request.QueryString["entity"];
                        string id = request.QueryString["id"];
                        string filename = request.Headers["X_FILENAME"];
                        if (string.IsNullOrEmpty(entity) || string.IsNullOrEmpty(id)) throw new Exception("The entity or the id is missing");
                        if (string.IsNullOrEmpty(filename)) throw new Exception("The file name is missing");
                        MemoryStream body = new MemoryStream();
                        request.InputStream.CopyTo(body);
                        if (body.Length == 0) throw new Exception("The file is empty");
                        string dir = Path.Combine(folder, Path.GetFileName(entity), new Guid(id).ToString());
                        Directory.CreateDirectory(dir);
                        File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(filename)), body.ToArray());
                        return "<result success=\"1\"/>";
                    }
                default:
                    throw new Exception("Unknown command \"" + request.QueryString["cmd"] + "\"");
            }
        }
    }
}
