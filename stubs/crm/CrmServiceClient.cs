// STAND-IN: replaces CrmServiceClient of the Microsoft.Xrm.Tooling.Connector package, which cannot
// be restored here. It does not talk to a CRM server: it serves the organization kept in an XML
// file (see Organization.cs), when the connection string's Url and credentials are that
// organization's. The file's path comes from the BRIDEVIK_ORGANIZATION environment variable, else
// stubs/crm/organization.xml, looked up from the program's folder upward.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Discovery;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient : IDisposable
    {
        Organization _organization;

        public bool IsReady { get; private set; }
        public string LastCrmError { get; private set; }
        public Exception LastCrmException { get; private set; }
        public OrganizationDetail OrganizationDetail { get; private set; }

        public IOrganizationService OrganizationWebProxyClient { get { return _organization; } }
        /// <summary>
        /// This is always null in this stub; the public CrmServiceClient gives the
        /// OrganizationServiceProxy its connection uses, where it uses one.
        /// </summary>
        public IOrganizationService OrganizationServiceProxy { get { return null; } }

        public CrmServiceClient(string connectionString)
        {
            LastCrmError = "";
            try
            {
                Dictionary<string, string> parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string part in connectionString.Split(';'))
                {
                    int pos = part.IndexOf('=');
                    if (pos > 0) parts[part.Substring(0, pos).Trim()] = part.Substring(pos + 1).Trim();
                }
                string authType = Part(parts, "AuthType");
                bool clientSecret = string.Compare(authType, "ClientSecret", true) == 0;
                string user = Part(parts, clientSecret ? "ClientId" : "UserName");
                string password = Part(parts, clientSecret ? "ClientSecret" : "Password");
                string domain = Part(parts, "Domain");
                if (domain != "" && user.IndexOf('@') < 0 && user.IndexOf('\\') < 0) user = domain + "\\" + user;

                Organization organization = new Organization(OrganizationPath());
                Uri url = new Uri(Part(parts, "Url"));
                if (string.Compare(url.Host, new Uri(organization.Url).Host, true) != 0)
                {
                    throw new Exception("Organization \"" + url.Host + "\" was not found");
                }
                Guid userId = organization.SignIn(authType, user, password);
                if (userId == Guid.Empty)
                {
                    throw new Exception("Authentication failed for \"" + user + "\" (" + authType + ")");
                }
                _organization = organization;
                OrganizationDetail = organization.Detail();
                IsReady = true;
            }
            catch (Exception ex)
            {
                IsReady = false;
                LastCrmError = "Unable to login to Dynamics CRM: " + ex.Message;
                LastCrmException = ex;
            }
        }

        static string Part(Dictionary<string, string> parts, string name)
        {
            string value;
            return parts.TryGetValue(name, out value) ? value : "";
        }

        public static string OrganizationPath()
        {
            string path = Environment.GetEnvironmentVariable("BRIDEVIK_ORGANIZATION");
            if (!string.IsNullOrEmpty(path)) return path;
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "crm", "organization.xml");
                if (File.Exists(candidate)) return candidate;
                dir = dir.Parent;
            }
            throw new FileNotFoundException("organization.xml was not found; set BRIDEVIK_ORGANIZATION");
        }

        public Guid GetMyCrmUserId()
        {
            return _organization == null ? Guid.Empty : _organization.UserId;
        }

        public void Dispose()
        {
            _organization = null;
            IsReady = false;
        }
    }
}
