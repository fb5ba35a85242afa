/*
 * Checks Module1's package-editing helpers on packages built by Native.Family, with the results
 * read back as packet XML. Health status packets are created or updated, and success or failure
 * goes to the tool's log or audit writer. Template packets give their file format to the matching
 * templates in the new-family XML, and family strings are merged into it. Node-driven updates
 * replace or add packets by id, family deltas are rebuilt against a source package, and parameters
 * with unlisted data types are pruned.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;
using Xunit;

public unsafe class PackageContentTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test captures messages in fresh writers.
    /// </summary>
    private readonly StringWriter log = new StringWriter();
    private readonly StringWriter audit = new StringWriter();

    [Fact]
    public void HealthStatusIsWrittenAsHex()
    {
        var tool = Native.NewTool(log, audit);
        var fresh = Native.Family(Guid.NewGuid(), "FamilyParams", "1", "<P/>");
        var existing = Native.Family(Guid.NewGuid(), "HealthStatus", null, "<HealthStatus Value=\"1\" Note=\"x\"/>");

        // 10 is written as "a". -1 becomes "ffffffff" as 32-bit two's complement, which replaces
        // the existing Value without adding a packet and keeps Note. An empty package produces an
        // audit line, not an exception.
        Module1.SetHealthStatus(tool, fresh, Native.Str("Bolt"), 10, null);
        Module1.SetHealthStatus(tool, existing, Native.Str("Nut"), -1, null);
        Module1.SetHealthStatus(tool, new Package(), Native.Str("Pin"), 1, null);

        Assert.Equal("<?xml version='1.0' encoding='utf-16'?><HealthStatus Value=\"a\" />", Native.Xml(fresh, "HealthStatus"));
        Assert.Equal("<HealthStatus Value=\"ffffffff\" Note=\"x\" />", Native.Xml(existing, "HealthStatus"));
        Assert.Single(existing.Objects[0].ObjectTypes[0].PacketsRef);
        Assert.Equal("Health status set for Bolt.\nHealth status set for Nut.\n".Replace("\n", Environment.NewLine), log.ToString());
        Assert.Equal("Health status could not be set for Pin." + Environment.NewLine, audit.ToString());
    }

    [Fact]
    public void TemplatesGetTheirFormatAndStringsAreMerged()
    {
        var package = Native.Family(Guid.NewGuid(),
            "NewFamilyXML", "0", "<Family><FamilyTemplates><FamilyTemplate Name=\"Bolt.M6\"/><FamilyTemplate Name=\"nut\"/>"
                + "<FamilyTemplate Name=\"O'Ring\"/></FamilyTemplates></Family>",
            "Template", "BOLT.M6.ipt", "<T/>",
            "Template", "Nut", "<T/>",
            "Template", "O'Ring.iam", "<T/>",
            "FamilyStrings", "en", "<FamilyStrings><S/></FamilyStrings>",
            "familystrings", "de", "<Other/>");
        ((PackagePacket)package.Objects[0].ObjectTypes[0].PacketsRef[2]).Data.Format = "iam";
        XmlDocument newFamily = null;

        // Names match regardless of case. "Bolt.M6" takes ".ipt" from "BOLT.M6.ipt", "nut" takes
        // ".iam" from the Data.Format set on the "Nut" packet, and "O'Ring" takes ".iam" from its
        // name. The "en" FamilyStrings root is appended, and the "de" packet under "familystrings"
        // does not appear.
        Assert.True(Module1.TryImportFamilyTemplates(Native.NewTool(), package, ref newFamily));
        Assert.Equal("<Family><FamilyTemplates><FamilyTemplate Name=\"Bolt.M6\" Format=\".ipt\" /><FamilyTemplate Name=\"nut\" Format=\".iam\" />"
            + "<FamilyTemplate Name=\"O'Ring\" Format=\".iam\" /></FamilyTemplates><FamilyStrings><S /></FamilyStrings></Family>", newFamily.OuterXml);
        // The call fails without a NewFamilyXML packet, even though the package has a template.
        Assert.False(Module1.TryImportFamilyTemplates(Native.NewTool(), Native.Family(Guid.NewGuid(), "Template", "A.ipt", "<T/>"), ref newFamily));
    }

    [Fact]
    public void NodesReplaceOrAddPacketsByTheirId()
    {
        var package = Native.Family(Guid.NewGuid(), "Param", "p1", "<Param id=\"p1\" v=\"1\"/>");
        var document = new XmlDocument();
        document.LoadXml("<Params><Param id=\"p1\" v=\"2\"/><Param id=\"p2\" v=\"3\"/></Params>");

        foreach (XmlNode node in document.DocumentElement.ChildNodes)
        {
            // p1 replaces the packet whose index is p1, and p2 adds a new packet indexed p2, so
            // the index list reads p1 then p2.
            Module1.UpdatePacketFromNode(Native.NewTool(), package, "Param", "id", node);
        }

        package.Objects[0].ObjectTypes[0].GetObjectDataIndexes("Param", null, out ArrayList indexes);
        Assert.Equal(new[] { "p1", "p2" }, indexes.ToArray());
        Assert.Equal("<Param id=\"p1\" v=\"2\" />", Native.Xml(package, "Param"));
    }

    [Fact]
    public void DeltasAreRegeneratedFromTheSource()
    {
        var id = Guid.NewGuid();
        // The resources are equal but the parameters differ, 1 in the source and 2 in the user
        // copy. Both packages share one GUID.
        var source = Native.Family(id, "FamilyParams", "1", "<P v=\"1\"/>", "FamilyResources", "1", "<R/>");
        var user = Native.Family(id, "FamilyParams", "1", "<P v=\"2\"/>", "FamilyResources", "1", "<R/>",
            "FamilyDelta", "0", "<Old/>", "FamilyResDelta", "1", "<Stale/>");

        Assert.True(Module1.HasFamilyDeltas(user));
        Assert.True(Module1.RegenerateDeltas(Native.NewTool(), source, user));
        // Only the parameter difference survives: the stale resource delta and the old FamilyDelta
        // are removed.
        Assert.Equal("<P v=\"2\" />", Native.Xml(user, "FamilyParamDelta"));
        Assert.Null(Native.Xml(user, "FamilyResDelta"));
        Assert.Null(Native.Xml(user, "FamilyDelta"));
        // Delta detection is still true, because FamilyParamDelta now exists.
        Assert.True(Module1.HasFamilyDeltas(user));

        // Identical parameters and no delta packets give false.
        Assert.False(Module1.RegenerateDeltas(Native.NewTool(), source, Native.Family(id, "FamilyParams", "1", "<P v=\"1\"/>")));
        Assert.False(Module1.HasFamilyDeltas(source));
        Assert.False(Module1.HasFamilyDeltas(null));
    }

    [Fact]
    public void RestoringDeltasStripsUnmatchedParameters()
    {
        var restore = (C4RestoreDeltas*)Module1.@new((uint)sizeof(C4RestoreDeltas));
        string[] slots = { "Parameter", "Type", "DataType", "Length", "Angle", "Text", "Integer", "Boolean", "Area" };
        string Parameter(string type) => "<Parameter><DataType Type=\"" + type + "\" /></Parameter>";
        var accepted = string.Concat(slots.Skip(3).Select(Parameter));
        for (var i = 0; i < slots.Length; i++)
        {
            *(int*)((long)restore + 32 + 4 * i) = Native.Handle(slots[i]);
        }
        var package = Native.Family(Guid.NewGuid(), "FamParamsDataType", "0",
            "<Params xmlns=\"urn:p\">" + accepted + Parameter("Mass") + "<Parameter n=\"3\"/><Other/></Params>");

        Module1.StripUnmatchedParameters(restore, package.Objects[0].ObjectTypes[0]);

        // The Mass parameter and <Other/> are removed. The parameter with no DataType element
        // stays, and the urn:p namespace does not appear in the output.
        Assert.Equal("<Params>" + accepted + "<Parameter n=\"3\" /></Params>", Native.Xml(package, "FamParamsDataType"));
    }
}
