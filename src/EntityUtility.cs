/*
 * Reads Dynamics CRM metadata and records, each call over a new OrganizationService built from
 * XrmUtils.GetCrmConnection. GetEntityMetadata drives the column choice: several readers keep only
 * attributes that are readable, creatable and updatable, then pass them to ReadEntities, which
 * follows paging until the server reports no more records. The name-based ReadEntity overloads
 * load the whole type that way and pick a record by its "name" attribute in memory.
 * ReadEntityNames lists entity types by metadata flags for callers that scan every type.
 */
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace XrmTools
{
    public class EntityUtility
    {
        /// <summary>
        /// Asks the server for the entity's metadata with its attribute definitions; false means
        /// the published definition is read.
        /// </summary>
        public static EntityMetadata GetEntityMetadata(string entityLogicalName)
        {
            OrganizationService service = new OrganizationService(XrmUtils.GetCrmConnection());
            return service.RetrieveEntity(entityLogicalName, EntityFilters.Attributes, false);
        }

        /// <summary>
        /// Copies the metadata's Attributes array into a new list, so callers can change the list
        /// without touching the metadata object.
        /// </summary>
        public static List<AttributeMetadata> GetAllAttributeMetadataByEntity(string entityLogicalName)
        {
            OrganizationService service = new OrganizationService(XrmUtils.GetCrmConnection());
            EntityMetadata entityMetadata = EntityUtility.GetEntityMetadata(entityLogicalName);
            List<AttributeMetadata> attributeList = new List<AttributeMetadata>();

            foreach (var row in entityMetadata.Attributes)
            {
                attributeList.Add(row);
            }

            return attributeList;
        }

        /// <summary>
        /// Retrieves one record by id with each attribute that is readable, updatable and creatable
        /// at once; an attribute lacking any of the three is left out of the column set.
        /// </summary>
        public static Entity ReadEntity(string entityName, Guid entityId)
        {
            OrganizationService service = new OrganizationService(XrmUtils.GetCrmConnection());
            EntityMetadata entityMetadata = EntityUtility.GetEntityMetadata(entityName);
            List<string> listAttributeNames = new List<string>();

            foreach (AttributeMetadata attributeData in entityMetadata.Attributes)
            {
                if (attributeData.IsValidForRead.Value && attributeData.IsValidForUpdate.Value && attributeData.IsValidForCreate.Value)
                    listAttributeNames.Add(attributeData.LogicalName);
            }

            ColumnSet columnSet = new ColumnSet(listAttributeNames.ToArray());

            return service.Retrieve(entityName, entityId, columnSet);
        }

        /// <summary>
        /// Retrieves one record by id, limited to the given column names.
        /// </summary>
        public static Entity ReadEntity(string entityName, Guid entityId, params string[] attributes)
        {
            OrganizationService service = new OrganizationService(XrmUtils.GetCrmConnection());
            ColumnSet columnSet = new ColumnSet(attributes);

            RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest
            {
                EntityFilters = EntityFilters.Entity,
                RequestName = "RetrieveAllEntities"
            };

            EntityMetadata[] entityMetadata = (EntityMetadata[])service.Execute(request).Results.Values.ElementAt(0);
            List<string> listEntityNames = new List<string>();

            foreach (EntityMetadata entity in entityMetadata)
            {
                listEntityNames.Add(entity.LogicalName);
            }

            listEntityNames.Sort();

            return service.Retrieve(entityName, entityId, columnSet);
        }

        /// <summary>
        /// Finds a record by its "name" attribute after loading every record of the type with the
        /// given columns, so the columns must include "name" for any match. The loop does not stop
        /// at a match, so with duplicate names the last one read wins; null means none matched.
        /// </summary>
        public static Entity ReadEntity(string entityName, string name, params string[] attributes)
        {
            OrganizationService service = new OrganizationService(XrmUtils.GetCrmConnection());
            EntityCollection entityCollection = EntityUtility.ReadEntities(entityName, attributes);
            Entity result = null;

            for (int i = 0; i < entityCollection.Entities.Count; i++)
            {
                try
                {
                    // A record without a "name" entry throws from the indexer; the catch prints
                    // the message and the scan moves on. Equals compares the stored object with
                    // the string, so a non-string value never matches.
                    if (entityCollection.Entities[i].Attributes["name"].Equals(name))
                        result = entityCollection.Entities[i];
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Same name lookup as above, but the columns are every readable, updatable and creatable
        /// attribute from metadata, so "name" is loaded whenever the type has such an attribute.
        /// </summary>
        public static Entity ReadEntity(string entityName, string name)
        {
            OrganizationService service = new OrganizationService(XrmUtils.GetCrmConnection());
            EntityMetadata entityMetadata = EntityUtility.GetEntityMetadata(entityName);
            List<string> attributes = new List<string>();

            foreach (AttributeMetadata attributeData in entityMetadata.Attributes)
            {
                if (attributeData.IsValidForRead.Value && attributeData.IsValidForUpdate.Value && attributeData.IsValidForCreate.Value)
                    attributes.Add(attributeData.LogicalName);
            }

            EntityCollection entityCollection = EntityUtility.ReadEntities(entityName, attributes.ToArray());
            Entity result = null;

            for (int i = 0; i < entityCollection.Entities.Count; i++)
            {
                try
                {
                    if (entityCollection.Entities[i].Attributes["name"].Equals(name))
                        result = entityCollection.Entities[i];
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads every page the server returns, each after the one before.
        /// </summary>
        public static EntityCollection ReadEntities(string entityName, params string[] attributes)
        {
            OrganizationService service = new OrganizationService(XrmUtils.GetCrmConnection());
            QueryExpression query = new QueryExpression(entityName);
            query.ColumnSet.AddColumns(attributes);
            // Paging starts at page 1; PageNumber and PagingCookie together tell the server where
            // each next page begins.
            query.PageInfo.PageNumber = 1;

            EntityCollection result = service.RetrieveMultiple(query);
            EntityCollection page = result;

            // Example: three pages make the loop run twice, sending PageNumber 2 then 3, each with
            // the cookie of the page just read.
            while (page.MoreRecords)
            {
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = page.PagingCookie;
                page = service.RetrieveMultiple(query);
                // Later pages are appended to the first page's collection, which is what is
                // returned; its MoreRecords and PagingCookie still describe the first page.
                result.Entities.AddRange(page.Entities);
            }

            return result;
        }

        /// <summary>
        /// Loads every record of the type with each readable, updatable and creatable attribute
        /// chosen from metadata.
        /// </summary>
        public static EntityCollection ReadEntities(string entityName)
        {
            EntityMetadata entityMetadata = EntityUtility.GetEntityMetadata(entityName);
            List<string> listAttributeNames = new List<string>();

            foreach (AttributeMetadata attributeData in entityMetadata.Attributes)
            {
                if (attributeData.IsValidForRead.Value && attributeData.IsValidForUpdate.Value && attributeData.IsValidForCreate.Value)
                    listAttributeNames.Add(attributeData.LogicalName);
            }

            return EntityUtility.ReadEntities(entityName, listAttributeNames.ToArray());
        }

        /// <summary>
        /// Lists entity type logical names from metadata read as if published. A type is kept if
        /// any one flag holds: usable in Advanced Find, unmanaged, or importable; a flag with no
        /// value counts as false.
        /// </summary>
        public static string[] ReadEntityNames()
        {
            List<string> result = new List<string>();

            OrganizationService service = new OrganizationService(XrmUtils.GetCrmConnection());

            RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest
            {
                EntityFilters = EntityFilters.Entity,
                RetrieveAsIfPublished = true
            };

            RetrieveAllEntitiesResponse response = (RetrieveAllEntitiesResponse)service.Execute(request);

            foreach (EntityMetadata entity in response.EntityMetadata)
            {
                if ((entity.IsValidForAdvancedFind.HasValue && entity.IsValidForAdvancedFind.Value) || (entity.IsManaged.HasValue && !entity.IsManaged.Value) || (entity.IsImportable.HasValue && entity.IsImportable.Value))
                    result.Add(entity.LogicalName);
            }

            return result.ToArray();
        }
    }
}
