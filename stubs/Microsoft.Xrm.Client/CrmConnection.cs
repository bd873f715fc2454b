// Stand-in for Microsoft.Xrm.Client.CrmConnection (Microsoft's CRM client extensions, served by no
// registry here): it holds what XrmUtils sets; OrganizationService reads the organization from
// organization.xml instead of a server.
using System;
using System.Configuration;
using System.ServiceModel.Description;

namespace Microsoft.Xrm.Client
{
    /// <summary>
    /// A connection named by a connection string of the program's config.
    /// </summary>
    public class CrmConnection
    {
        public CrmConnection(string connectionStringName)
        {
            if (ConfigurationManager.ConnectionStrings[connectionStringName] == null)
                throw new ConfigurationErrorsException("The connection string '" + connectionStringName + "' was not found.");
        }

        public Uri ServiceUri { get; set; }

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();
    }
}
