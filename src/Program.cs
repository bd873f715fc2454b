/*
 * Finds the records in the organization that point to one target record and offers to delete them.
 * Main reads a logical name and id from the console and, when both are usable, runs the scan: the
 * target is read, every listed entity type is loaded in full, and each record's attributes are
 * tested for the target's id. Matching records gather in the static references dictionary, which
 * is then walked to ask, one record at a time, whether to delete it.
 */
using System;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System.Collections.Generic;

namespace XrmTools
{
    class Program
    {
        /// <summary>
        /// Maps each matching record's id to its logical name; a record matched twice is stored
        /// once, and the map lasts for the whole process.
        /// </summary>
        static Dictionary<Guid, string> references = new Dictionary<Guid, string>();

        /// <summary>
        /// Returns true when any attribute holds the id as a Guid, as an EntityReference, or inside
        /// a nested EntityCollection checked recursively. The target is never counted as referring
        /// to itself. Example: a contact whose parentcustomerid EntityReference carries the
        /// target's id returns true.
        /// </summary>
        public static bool CheckReference(Guid referenceId, Entity entity)
        {
            if (entity.Id != referenceId)
            {
                foreach (KeyValuePair<string, object> attribute in entity.Attributes)
                {
                    // Dispatch is by the runtime type's short name, so only these three types are
                    // examined; values of other types, such as strings or option sets, are passed
                    // over.
                    switch (attribute.Value.GetType().Name)
                    {
                        case "Guid":
                            if ((Guid)attribute.Value == referenceId)
                            {
                                return true;
                            }
                            break;
                        case "EntityReference":
                            if (((EntityReference)attribute.Value).Id == referenceId)
                            {
                                return true;
                            }
                            break;
                        case "EntityCollection":
                            foreach (Entity e in ((EntityCollection)attribute.Value).Entities)
                            {
                                if (CheckReference(referenceId, e))
                                {
                                    return true;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Records every matching record of the collection and returns whether any matched.
        /// </summary>
        public static bool CheckReference(Guid referenceId, EntityCollection collection)
        {
            bool result = false;

            foreach (Entity entity in collection.Entities)
            {
                if (CheckReference(referenceId, entity))
                {
                    references[entity.Id] = entity.LogicalName;
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the target with all readable, creatable, updatable columns, then scans each listed
        /// type in full and prints OK or *KO* per type, or why the type could not be read.
        /// </summary>
        public static void CheckReference(string logicalName, Guid guid)
        {
            try
            {
                Entity entity = EntityUtility.ReadEntity(logicalName, guid);
                string[] entitiesName = EntityUtility.ReadEntityNames();

                foreach (string name in entitiesName)
                {
                    Console.Write(name + " ");
                    // A type that cannot be read prints why, and the scan goes on.
                    try
                    {
                        EntityCollection collection = EntityUtility.ReadEntities(name);

                        // *KO* marks a type holding at least one record that refers to the target;
                        // OK means none did.
                        Console.WriteLine(CheckReference(entity.Id, collection) ? "*KO*" : "OK");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch
            {
                // Any failure reading the target or the type list lands here, prints this message
                // and returns before the summary and the delete prompts.
                Console.WriteLine("Entity not found!");
                return;
            }

            Console.WriteLine(Environment.NewLine + "Check complete...");

            if (references.Count > 0)
            {
                Console.WriteLine(Environment.NewLine + "References:");
                foreach (KeyValuePair<Guid, string> pair in references)
                {
                    Console.WriteLine(string.Format("\"{0}\" -> {{{1}}}. Do you want to delete it? (Y/N)", pair.Value, pair.Key));
                    // Only an uppercase Y deletes; any other key, lowercase y included, keeps the
                    // record.
                    if (Console.ReadKey().KeyChar == 'Y')
                    {
                        XrmUtils.Delete(pair.Value, pair.Key);
                    }
                }
            }
        }

        static void Main(string[] args)
        {
            Console.Write(@"Insert entity logical name:");

            string entityName = Console.ReadLine();

            // Tripled braces print literal braces around the value, so the prompt shows the empty
            // GUID in braces as a format hint.
            string promptEntityId = @"Insert entity Id {{{0}}}:";

            Console.Write(string.Format(promptEntityId, Guid.Empty.ToString()));

            string entityId = Console.ReadLine();

            // Empty input or a non-GUID id skips the check.
            Guid guid;
            if (!string.IsNullOrEmpty(entityName) && !string.IsNullOrEmpty(entityId) && Guid.TryParse(entityId, out guid))
            {
                CheckReference(entityName, guid);
            }

            Console.WriteLine(Environment.NewLine + "Process complete...");

            Console.ReadKey();
        }
    }
}
