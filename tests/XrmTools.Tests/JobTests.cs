/*
 * Each test starts from a fresh copy of the sample organization and drives the program in one of
 * two ways. Some run it as a separate process through Run and read its console output. Others call
 * EntityUtility and XrmUtils directly in this process. The two ways share state only through
 * organization.xml, which each OrganizationService loads when it is constructed and saves after
 * each change. PageSize and the file are reset before every test, so a test's edits to either last
 * only for that test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace XrmTools.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, each through the program's own code over the sample.
    /// </summary>
    public class JobTests : SampleOrganization
    {
        [Fact]
        public void ReferenceCheckListsEveryReferencingRecord()
        {
            // A type whose metadata leaves a flag unset cannot be read; the scan goes on past it.
            string file = Path.Combine(AppContext.BaseDirectory, "organization.xml");
            XDocument organization = XDocument.Load(file);
            // The new type goes after the second entity, so it is scanned right after account and
            // contact, the order the first assertion expects. The file is saved before Run so that
            // the program, loading it at start, sees the type.
            organization.Root.Elements("entity").ElementAt(1).AddAfterSelf(new XElement("entity", new XAttribute("LogicalName", "task"), new XAttribute("IsValidForAdvancedFind", true), new XElement("attribute", new XAttribute("LogicalName", "subject"))));
            organization.Save(file);

            // The entity name and id are followed by four answers, all n.
            string output = Run("account\n" + Contoso + "\nnnnn");

            // After task comes neither KO nor OK, and the types after it are still listed.
            Assert.Contains("account *KO*\ncontact *KO*\ntask ", output);
            Assert.Contains("\nemail *KO*\n\nCheck complete...\n\nReferences:\n", output);
            // plugintype sets none of the flags, so it is never scanned.
            Assert.DoesNotContain("plugintype", output);
            // Each referencing record is printed as its type in quotes, then its id in braces.
            Assert.Contains("\"account\" -> {" + Fabrikam + "}", output);
            Assert.Contains("\"contact\" -> {20000000-0000-0000-0000-000000000001}", output);
            Assert.Contains("\"contact\" -> {20000000-0000-0000-0000-000000000002}", output);
            Assert.Contains("\"email\" -> {30000000-0000-0000-0000-000000000001}", output);
            // The target's own record is never listed as referencing itself.
            Assert.DoesNotContain("-> {" + Contoso + "}", output);
        }

        [Fact]
        public void ReferenceDeletedOnlyOnConfirmation()
        {
            // The answers mix n with both an upper-case and a lower-case y.
            Run("account\n" + Contoso + "\nnYyn");

            // The deletions made by the other process reach this one only through the file it
            // saved.
            Assert.Equal(new[] { "Bob", "Cid" }, EntityUtility.ReadEntities("contact", "name").Entities.Select(e => e["name"]));
        }

        [Fact]
        public void ConsoleSkipsEmptyInputAndReportsUnknownId()
        {
            // An empty entity name ends the run before any check.
            string skipped = Run("\n\n");
            // A fresh Guid matches no sample record.
            string unknown = Run("account\n" + Guid.NewGuid() + "\n\n");
            string invalid = Run("account\nnot-a-guid\n\n");

            Assert.Contains("Process complete...", skipped);
            Assert.DoesNotContain("Check complete...", skipped);
            Assert.Contains("Entity not found!\n\nProcess complete...", unknown);
            Assert.DoesNotContain("Check complete...", invalid);
        }

        [Fact]
        public void CreateUpdateAndDeleteLast()
        {
            // The entity has no id, so the id to read it back by is the one Create returns.
            Guid id = XrmUtils.Create(new Entity("account") { ["name"] = "Adatum" });
            Assert.Equal("Adatum", EntityUtility.ReadEntity("account", id)["name"]);

            // masterid is a Guid value and must come back as a Guid for the equality check below
            // to pass.
            XrmUtils.Update(new Entity("account", id) { ["name"] = "Adventure Works", ["masterid"] = Contoso });
            Entity updated = EntityUtility.ReadEntity("account", id);
            Assert.Equal("Adventure Works", updated["name"]);
            Assert.Equal(Contoso, updated["masterid"]);

            XrmUtils.Delete("account", id);
            // ThrowsAny accepts the fault or any exception that wraps it.
            Assert.ThrowsAny<Exception>(() => EntityUtility.ReadEntity("account", id));
        }

        [Fact]
        public void ReadEntityByIdReturnsCreateAndUpdateColumnsOrTheNamedOnes()
        {
            Entity full = EntityUtility.ReadEntity("account", Fabrikam);
            Entity named = EntityUtility.ReadEntity("account", Fabrikam, "name");

            Assert.Equal(Fabrikam, full.Id);
            // Keys are sorted so the check does not depend on the order of the record's elements.
            Assert.Equal(new[] { "masterid", "name" }, full.Attributes.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "name" }, named.Attributes.Keys);
        }

        [Fact]
        public void ReadEntityByNameReturnsTheLastMatchOrNull()
        {
            // The duplicate is appended after the sample Contoso, so it is the last match.
            Guid second = XrmUtils.Create(new Entity("account") { ["name"] = "Contoso" });

            Assert.Equal(second, EntityUtility.ReadEntity("account", "Contoso", "name").Id);
            Assert.Equal(second, EntityUtility.ReadEntity("account", "Contoso").Id);
            Assert.Null(EntityUtility.ReadEntity("account", "Nobody"));
        }

        [Fact]
        public void ReadEntityByNameSkipsRecordsWithoutName()
        {
            // The console is captured to read the message printed about the missing column.
            StringWriter console = new StringWriter();
            Console.SetOut(console);

            Assert.Null(EntityUtility.ReadEntity("account", "Contoso", "masterid"));
            Assert.Contains("name", console.ToString());
        }

        [Fact]
        public void ReadEntitiesReturnsTheNamedOrCreateAndUpdateColumns()
        {
            // Three contacts take two pages.
            OrganizationService.PageSize = 2;
            EntityCollection named = EntityUtility.ReadEntities("contact", "name");
            EntityCollection full = EntityUtility.ReadEntities("contact");

            Assert.Equal(3, named.Entities.Count);
            Assert.All(named.Entities, e => Assert.Equal(new[] { "name" }, e.Attributes.Keys));
            Assert.Equal(3, full.Entities.Count);
            Assert.Equal(new[] { "name", "parentcustomerid" }, full.Entities[0].Attributes.Keys.OrderBy(k => k));
        }

        [Fact]
        public void MetadataKeepsEveryAttribute()
        {
            Assert.Equal("account", EntityUtility.GetEntityMetadata("account").LogicalName);
            // The attributes keep their file order; they are not sorted.
            Assert.Equal(new[] { "accountid", "name", "masterid" }, EntityUtility.GetAllAttributeMetadataByEntity("account").Select(a => a.LogicalName));
        }

        [Fact]
        public void EntityNamesKeepATypeForAnyOneFlag()
        {
            // account is only importable, contact only valid for Advanced Find, email only
            // unmanaged; plugintype is none of these.
            Assert.Equal(new[] { "account", "contact", "email" }, EntityUtility.ReadEntityNames());
        }
    }
}
