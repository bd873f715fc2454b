// Stand-in for Microsoft.Xrm.Client.Services.OrganizationService (Microsoft's CRM client
// extensions, served by no registry here). There is no CRM server: the organization, each type's
// metadata and records, is kept in organization.xml beside the program. Create, Update and Delete
// write that file back, so a change lasts into the next run as it would on a server.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Client.Services
{
    /// <summary>
    /// Serves the calls that XrmTools makes over organization.xml.
    /// </summary>
    public class OrganizationService
    {
        private static readonly string FileName = Path.Combine(AppContext.BaseDirectory, "organization.xml");

        private readonly XDocument organization;

        public OrganizationService(CrmConnection connection)
        {
            organization = XDocument.Load(FileName);
        }

        public Guid Create(Entity entity)
        {
            Guid id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
            XElement record = new XElement("record", new XAttribute("id", id));
            EntityType(entity.LogicalName).Add(record);
            Write(record, entity);
            organization.Save(FileName);
            return id;
        }

        public void Update(Entity entity)
        {
            Write(Record(entity.LogicalName, entity.Id), entity);
            organization.Save(FileName);
        }

        public void Delete(string entityName, Guid id)
        {
            Record(entityName, id).Remove();
            organization.Save(FileName);
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Read(entityName, Record(entityName, id), columnSet);
        }

        /// <summary>
        /// The most records a page holds: 5000, as on a server; a test may set fewer.
        /// </summary>
        public static int PageSize { get; set; } = 5000;

        /// <summary>
        /// Answers a QueryExpression by its entity name, column set and page number (the first page
        /// when none is set).
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = (QueryExpression)query;
            XElement[] records = EntityType(expression.EntityName).Elements("record").ToArray();
            int skipped = (Math.Max(expression.PageInfo.PageNumber, 1) - 1) * PageSize;
            EntityCollection collection = new EntityCollection { EntityName = expression.EntityName, MoreRecords = records.Length > skipped + PageSize };

            foreach (XElement record in records.Skip(skipped).Take(PageSize))
                collection.Entities.Add(Read(expression.EntityName, record, expression.ColumnSet));

            return collection;
        }

        /// <summary>
        /// Answers a RetrieveAllEntitiesRequest with the metadata of every type.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (!(request is RetrieveAllEntitiesRequest))
                throw new NotSupportedException(request.RequestName);

            RetrieveAllEntitiesResponse response = new RetrieveAllEntitiesResponse();
            response.Results["EntityMetadata"] = organization.Root.Elements("entity").Select(Metadata).ToArray();
            return response;
        }

        public EntityMetadata RetrieveEntity(string logicalName, EntityFilters entityFilters, bool retrieveAsIfPublished)
        {
            return Metadata(EntityType(logicalName));
        }

        private XElement EntityType(string logicalName)
        {
            return organization.Root.Elements("entity").FirstOrDefault(e => (string)e.Attribute("LogicalName") == logicalName)
                ?? throw Fault("Could not find an entity with name " + logicalName);
        }

        private XElement Record(string logicalName, Guid id)
        {
            return EntityType(logicalName).Elements("record").FirstOrDefault(r => (Guid)r.Attribute("id") == id)
                ?? throw Fault(logicalName + " With Id = " + id + " Does Not Exist");
        }

        private static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, message);
        }

        /// <summary>
        /// The record's id and logical name with the asked columns that it holds (all of them when
        /// no column set is given, as for the records nested in a collection).
        /// </summary>
        private static Entity Read(string logicalName, XElement record, ColumnSet columnSet)
        {
            Entity entity = new Entity(logicalName) { Id = (Guid)record.Attribute("id") };

            foreach (XElement value in record.Elements())
            {
                string name = (string)value.Attribute("name");
                if (columnSet == null || columnSet.Columns.Contains(name))
                    entity[name] = Value(value);
            }

            return entity;
        }

        private static object Value(XElement value)
        {
            switch (value.Name.LocalName)
            {
                case "guid":
                    return (Guid)value;
                case "reference":
                    return new EntityReference((string)value.Attribute("entity"), (Guid)value);
                case "collection":
                    return new EntityCollection(value.Elements("record").Select(r => Read((string)r.Attribute("entity"), r, null)).ToList());
                default:
                    return value.Value;
            }
        }

        /// <summary>
        /// Sets each attribute of the entity on the record; a null value removes it.
        /// </summary>
        private static void Write(XElement record, Entity entity)
        {
            foreach (var attribute in entity.Attributes)
            {
                record.Elements().Where(v => (string)v.Attribute("name") == attribute.Key).Remove();
                if (attribute.Value != null)
                    record.Add(ToXml(attribute.Value, new XAttribute("name", attribute.Key)));
            }
        }

        private static XElement ToXml(object value, XAttribute name)
        {
            switch (value)
            {
                case string text:
                    return new XElement("string", name, text);
                case Guid id:
                    return new XElement("guid", name, id);
                case EntityReference reference:
                    return new XElement("reference", name, new XAttribute("entity", reference.LogicalName), reference.Id);
                case EntityCollection collection:
                    return new XElement("collection", name, collection.Entities.Select(e =>
                    {
                        XElement record = new XElement("record", new XAttribute("entity", e.LogicalName), new XAttribute("id", e.Id));
                        Write(record, e);
                        return record;
                    }));
                default:
                    throw new NotSupportedException("The organization file holds no " + value.GetType().Name + " values.");
            }
        }

        /// <summary>
        /// Builds a type's metadata from its element; the SDK gives most of these properties no
        /// public setter, so each XML attribute is set on the property of its name by reflection.
        /// </summary>
        private static EntityMetadata Metadata(XElement entityType)
        {
            EntityMetadata metadata = Set(new EntityMetadata(), entityType);
            typeof(EntityMetadata).GetProperty("Attributes").SetValue(metadata, entityType.Elements("attribute").Select(a => Set(new AttributeMetadata(), a)).ToArray());
            return metadata;
        }

        private static T Set<T>(T target, XElement element)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                var property = typeof(T).GetProperty(attribute.Name.LocalName);
                property.SetValue(target, property.PropertyType == typeof(string) ? attribute.Value : (object)bool.Parse(attribute.Value));
            }

            return target;
        }
    }
}
