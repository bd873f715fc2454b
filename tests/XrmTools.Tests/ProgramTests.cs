/*
 * The tests call both CheckReference overloads in this process. The one taking a target and an
 * entity returns whether that entity refers to the target. The one taking a type name and an id
 * prints a line for each type.
 */
using System;
using System.IO;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace XrmTools.Tests
{
    /// <summary>
    /// The rules of the reference check beneath the console.
    /// </summary>
    public class ProgramTests : SampleOrganization
    {
        [Fact]
        public void ReferenceCountsThroughGuidReferenceAndNestedCollection()
        {
            // A fresh Guid matches no sample record.
            Guid target = Guid.NewGuid();
            Entity party = new Entity("activityparty", Guid.NewGuid()) { ["partyid"] = new EntityReference("account", target) };

            Assert.True(Program.CheckReference(target, new Entity("account", Guid.NewGuid()) { ["masterid"] = target }));
            Assert.True(Program.CheckReference(target, new Entity("contact", Guid.NewGuid()) { ["parentcustomerid"] = new EntityReference("account", target) }));
            // The reference sits inside a record nested in a collection, so the check must look
            // into nested records.
            Assert.True(Program.CheckReference(target, new Entity("email", Guid.NewGuid()) { ["to"] = new EntityCollection { Entities = { party } } }));
        }

        [Fact]
        public void TargetItselfAndOtherValueTypesNeverCount()
        {
            Guid target = Guid.NewGuid();

            // The record's own id, even when held in an attribute, does not count.
            Assert.False(Program.CheckReference(target, new Entity("account", target) { ["accountid"] = target }));
            // Text holding the Guid, a number and a different Guid do not count.
            Assert.False(Program.CheckReference(target, new Entity("account", Guid.NewGuid()) { ["name"] = target.ToString(), ["count"] = 1, ["masterid"] = Guid.NewGuid() }));
        }

        [Fact]
        public void CheckPrintsOkForEachTypeThatNothingReferences()
        {
            StringWriter console = new StringWriter();
            Console.SetOut(console);

            Program.CheckReference("account", Fabrikam);

            // Carriage returns are stripped so the expected text holds on any line ending.
            Assert.Equal("account OK\ncontact OK\nemail OK\n\nCheck complete...\n", console.ToString().Replace("\r", ""));
        }
    }
}
