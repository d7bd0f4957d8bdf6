/*
 * Builds a per-request context for a CRM plugin by reading the organization, the initiating user
 * and the offline flag from the plugin execution context. It also loads the user's domainname, an
 * admin-role check and a settings record, and builds a SQL Server connection string. ConnectToSQL
 * opens a connection through BRIDEVIKCommonTools and reuses an open one only when its
 * impersonation mode matches the request. DisconnectFromSQL and the finalizer close that
 * connection.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Microsoft.Crm.Sdk.Messages;
using System.ServiceModel.Description;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    public class BRIDEVIKContext
	{
		public IOrganizationService _service;
        public SqlConnection _sqlConnection = null;
        public SqlCommand _sqlCommand = null;
        /// <summary>
        /// Holds the impersonation mode of the currently open connection, which ConnectToSQL(bool)
        /// compares against each new request.
        /// </summary>
        public bool _impersonated = true;
        public bool _isOffline = false;
        public string _organizationName = "";
        public string _crmVersion = "";
        public string _crmVersionFull = "";
        public string _Domainname = "";
        public string _userId = "";
        public string _userName = "";
        public string _organizationId = "";
        public string _crmSQLServer = "";
        public string _crmSQLDatabase = "";
        public string _crmSQLConnectionString = "";

        public bool _isUserAdmin = false;

        public Entity _bridevikSettings = null;
        public Entity _systemuser = null;

        public BRIDEVIKContext(IOrganizationService service, IPluginExecutionContext pluginContext)
        {
            _service = service;

            ColumnSet columns = new ColumnSet();
            // Only domainname is fetched for the user record.
            columns.AddColumns("domainname");

            _isOffline = pluginContext.IsExecutingOffline;
            _organizationName = pluginContext.OrganizationName;
            // Offline, this value is replaced with "localhost" further down.
            _crmSQLServer = BRIDEVIKCommonTools.GetCRMSQLServerName("localhost", _isOffline);
            _organizationId = pluginContext.OrganizationId.ToString();
            _userId = pluginContext.InitiatingUserId.ToString();

            // systemuser is our system's "user" - we need to refer to attributes by systemuser["YourValue"]
            _systemuser = _service.Retrieve("systemuser", new Guid(_userId), columns);
            // A user with no domainname value, such as an application user, gets "".
            _Domainname = _systemuser.Contains("domainname") ? _systemuser["domainname"].ToString() : "";

            _isUserAdmin = BRIDEVIKCommonTools.UserHasRole(_service, "System Administrator");
            _bridevikSettings = BRIDEVIKCommonTools.GetEntityById(_service, "bridevik_setting");

            if (_isOffline == false)
            {
                // Dashes become underscores, so an organization named "org-a" maps to database
                // "org_a_MSCRM".
                _crmSQLDatabase = _organizationName.Replace("-", "_") + "_MSCRM";
            }
            else
            {
                _crmSQLServer = "localhost";
                _crmSQLDatabase = "MSCRM_MSDE";
            }
            // Uses Windows integrated authentication and disables pooling, so each close really
            // ends the connection.
            _crmSQLConnectionString = "Data Source=" + _crmSQLServer + ";Initial Catalog=" + _crmSQLDatabase + ";Integrated Security=SSPI;Pooling=false";
        }

        ~BRIDEVIKContext()
        {
            // Closes the connection here if the caller never called DisconnectFromSQL.
            DisconnectFromSQL();
        }

        public void ConnectToSQL()
        {
            // The parameterless overload always requests impersonation.
            ConnectToSQL(true);
        }
        public void DisconnectFromSQL()
        {
            if (_sqlConnection != null)
            {
                BRIDEVIKCommonTools.CloseSQLConnection(ref _sqlConnection, ref _sqlCommand);
            }
        }
        public void ConnectToSQL(bool impersonate)
        {
            if (_sqlConnection == null)
            {
                // With no connection, any leftover command is dropped so it is not reused.
                _sqlCommand = null;
            }

            if (_sqlConnection != null)
            {
                // Offline the effective mode is always false; online with impersonate false while
                // _impersonated is true, false != true forces a reconnect below.
                if ((!_isOffline && impersonate) != _impersonated)
                {
                    DisconnectFromSQL();
                }
                else
                {
                    // On reuse, a command is created only if none exists.
                    if (_sqlCommand == null)
                    {
                        _sqlCommand = _sqlConnection.CreateCommand();
                        _sqlCommand.CommandType = CommandType.Text;
                    }
                }
            }

            if (_sqlConnection == null)
            {
                if (_crmSQLConnectionString != "")
                {
                    // Records the effective mode so later calls can detect a change.
                    _impersonated = !_isOffline && impersonate;
                    BRIDEVIKCommonTools.OpenSQLConnection(ref _sqlConnection, ref _sqlCommand, _crmSQLConnectionString, _userId, _impersonated);
                }
            }
        }
    }
}
