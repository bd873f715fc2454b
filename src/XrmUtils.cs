/*
 * Builds a connection from application settings and wraps single create, update and delete calls,
 * each on its own OrganizationService over a new connection.
 */
using System;
using System.Configuration;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System.ServiceModel;

namespace XrmTools
{
    public class XrmUtils
    {
        /// <summary>
        /// Reads the service URL, user name and password from appSettings keys on every call; a
        /// missing URL setting makes the Uri constructor throw.
        /// </summary>
        public static CrmConnection GetCrmConnection()
        {
            CrmConnection connection = new CrmConnection("CRM");
            connection.ServiceUri = new Uri(ConfigurationManager.AppSettings["msa.CRMServerUrl"]);
            connection.ClientCredentials.UserName.UserName = ConfigurationManager.AppSettings["msa.CRMWebServicesUser"];
            connection.ClientCredentials.UserName.Password = ConfigurationManager.AppSettings["msa.CRMWebServicesPassword"];
            return connection;
        }

        public static Guid Create(Entity entity)
        {
            OrganizationService service = new OrganizationService(GetCrmConnection());
            return service.Create(entity);
        }

        public static void Update(Entity entity)
        {
            OrganizationService service = new OrganizationService(GetCrmConnection());
            service.Update(entity);
        }

        /// <summary>
        /// Deletes one record by logical name and id; Program calls it for each confirmed
        /// reference.
        /// </summary>
        public static void Delete(string entityName, Guid entityId)
        {
            OrganizationService service = new OrganizationService(GetCrmConnection());
            service.Delete(entityName, entityId);
        }
    }
}
