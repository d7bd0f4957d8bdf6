/*
 * Holds the settings for one record query in a struct nested in the form: the entity name, its
 * primary name attribute, the columns to return, filter and order-by entries as string arrays, and
 * an optional state code. One constructor fills every member with empty defaults, and the other
 * takes each value from the caller.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Compression;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Microsoft.Xrm.Sdk.Query;

using Microsoft.Xrm.Tooling.Connector;




using Microsoft.VisualBasic;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// A copy of this struct copies the list references, so both copies share the same list
        /// objects.
        /// </summary>
        public struct BRIDEVIKQueryParams
        {
            public string entityname;
            public string entity_primarynameattr;
            public List<string> cols;
            public List<string[]> filter;
            public List<string[]> orderby;
            public int? statecode;

            //construct BRIDEVIKQueryParams
            //1st param - 0: initialize every member variable
            public BRIDEVIKQueryParams(int mode)
            {
                entityname = "";
                entity_primarynameattr = "";
                // Empty lists rather than null let callers add columns, filters and orderings
                // straight away.
                cols = new List<string>();
                filter = new List<string[]>();
                orderby = new List<string[]>();
                // Starts at 0 rather than null, so the state code has a value from the outset.
                statecode = 0;
            }

            //construct BRIDEVIKQueryParams
            //6 params
            public BRIDEVIKQueryParams(string p_entityname, 
                                  string p_entity_primarynameattr, 
                                  List<string> p_cols, 
                                  List<string[]> p_filter,
                                  List<string[]> p_orderby,
                                  int? p_statecode)
            {
                entityname = p_entityname;
                entity_primarynameattr = p_entity_primarynameattr;
                // Lists are kept by reference, so the caller's later changes show up here.
                cols = p_cols;
                filter = p_filter;
                orderby = p_orderby;
                statecode = p_statecode;
            }

        }
    }
}
