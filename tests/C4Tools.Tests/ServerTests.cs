/*
 * Checks Module1's content-server helpers against libraries registered through Native.AddLibrary:
 * derived family links, revision change checks, package publishing and reading, and library lookup
 * by GUID. Each test class instance gets its own libraries and family GUID, so tests share no
 * links or packages. Outcomes are read back through ContentServiceMethods and ContentServer, and
 * messages through the tool's log and audit writers.
 */
using System;
using System.IO;
using CCServerProxies.Content;
using Connectivity.Library.Common.ContentCenter.Objects;
using Xunit;

public unsafe class DerivedFamilyLinkTests
{
    private readonly StringWriter log = new StringWriter();
    private readonly StringWriter audit = new StringWriter();
    /// <summary>
    /// AddLibrary appends a running id to the name, so each instance gets distinct libraries.
    /// </summary>
    private readonly LibraryInfo source = Native.AddLibrary("Standard");
    private readonly LibraryInfo user = Native.AddLibrary("User");
    // The user's family is a copy of the standard family and keeps its GUID, which is how
    // IsFamilyRevisionChanged finds the source family.
    private readonly Guid family = Guid.NewGuid();

    /// <summary>
    /// The source family is published once, so a current version exists to link to.
    /// </summary>
    public DerivedFamilyLinkTests()
    {
        Native.Publish(source, Native.Family(family, "FamilyParams", "1", "<P/>"));
    }

    private void Sync(C4UpdateTool* tool, string familyGuid)
    {
        // The arguments are the family key, the user library GUID, the name "Bolt" used in
        // messages, the GUID text under test and the source library GUID.
        Module1.SyncDerivedFamilyLink(tool, Native.Str(family.ToString()), Native.Str(user.LibraryGuid.ToString()),
            Native.Str("Bolt"), Native.Str(familyGuid), Native.Str(source.LibraryGuid.ToString()));
    }

    private DerivedFamilyLink Link()
    {
        return ContentServiceMethods.GetDerivedFamilyLink(null, user.InternalName, family.ToString());
    }

    [Fact]
    public void SyncLinksTheSourceFamilysCurrentVersion()
    {
        // A braced GUID is accepted.
        Sync(Native.NewTool(log, audit), family.ToString("B"));

        Assert.Equal(ContentServiceMethods.GetObjectVersion(null, source.InternalName, family, null, null), Link().SrcRevisionId);
        Assert.Equal(source.LibraryId, Link().SrcLibraryId);
        Assert.True(Link().Active);
        Assert.Equal("Derived family link updated for Bolt." + Environment.NewLine, log.ToString());
    }

    [Fact]
    public void SyncFailuresAreAudited()
    {
        // A malformed GUID and a missing user each give one audit line, with no link and no log
        // line.
        Sync(Native.NewTool(log, audit), "not-a-guid");
        Sync(Native.NewTool(log, audit, user: null), family.ToString());

        Assert.Null(Link());
        Assert.Equal("", log.ToString());
        var failed = "Derived family link could not be updated for Bolt." + Environment.NewLine;
        Assert.Equal(failed + failed, audit.ToString());
    }

    [Fact]
    public void RevisionChangesWhenTheSourceIsPublishedAgain()
    {
        var tool = Native.NewTool(log, audit);
        var properties = (CFamilyProperties*)Module1.@new((uint)sizeof(CFamilyProperties));
        *Module1.GetFamilyKey(properties) = *Native.Str(family.ToString());
        *Module1.GetFamilyLibraryLocation(properties) = *Native.Str(user.LibraryGuid.ToString());
        var sourceLibrary = Native.Str(source.LibraryGuid.ToString());

        // There is no link yet, so no change.
        Assert.False(Module1.IsFamilyRevisionChanged(tool, sourceLibrary, properties, null));
        Sync(tool, family.ToString());
        // The link matches the current source version, so no change. A different source library
        // GUID reports a change.
        Assert.False(Module1.IsFamilyRevisionChanged(tool, sourceLibrary, properties, null));
        Assert.True(Module1.IsFamilyRevisionChanged(tool, Native.Str(Guid.NewGuid().ToString()), properties, null));
        Native.Publish(source, Native.Family(family, "FamilyParams", "1", "<P v=\"2\"/>"));
        // Republishing makes the linked revision stale.
        Assert.True(Module1.IsFamilyRevisionChanged(tool, sourceLibrary, properties, null));
        // After the link is rewritten with revision 1, an empty source GUID and false, no change
        // is reported.
        ContentServiceMethods.UpdateDerivedFamilyLink(new SignInUtil("u").GetSecurityContext(), user.InternalName, family.ToString(), 1, Guid.Empty.ToString(), false);
        Assert.False(Module1.IsFamilyRevisionChanged(tool, sourceLibrary, properties, null));

        Module1.DeleteDerivedFamilyLink(tool, Native.Str(user.LibraryGuid.ToString()), Native.Str(family.ToString()));
        Assert.Null(Link());
        // With the link deleted, no change is reported.
        Assert.False(Module1.IsFamilyRevisionChanged(tool, sourceLibrary, properties, null));
    }
}

public unsafe class FamilyPackageTests
{
    private readonly LibraryInfo library = Native.AddLibrary("User");
    private readonly Guid family = Guid.NewGuid();

    [Fact]
    public void PackagesArePublishedAndReadBack()
    {
        var tool = Native.NewTool();
        var libraryGuid = Native.Str(library.LibraryGuid.ToString());
        // Publishing records the tool's association GUID "assoc-1" against the family.
        Module1.PublishFamilyPackage(tool, libraryGuid, Native.Family(family, "FamilyParams", "1", "<P a=\"1\"/>"));

        Assert.Equal("assoc-1", ContentServer.GetAssociation(library.InternalName, family));
        // A braced family GUID is accepted.
        var package = Module1.GetFamilyPackage(tool, Native.Str(family.ToString("B")), libraryGuid);
        Assert.Equal("<P a=\"1\" />", Native.Xml(package, "FamilyParams"));
        Assert.Null(Module1.GetFamilyPackage(tool, Native.Str(Guid.NewGuid().ToString()), libraryGuid));
        // A malformed family GUID throws here, while an unknown but valid GUID returns null.
        Assert.Throws<FormatException>(() => Module1.GetFamilyPackage(tool, Native.Str("bad"), libraryGuid));
    }

    [Fact]
    public void PublishingNeedsTheSignedInUser()
    {
        var package = Native.Family(family, "FamilyParams", "1", "<P/>");
        // Without a signed-in user, publishing throws instead of auditing.
        Assert.Throws<UnauthorizedAccessException>(() => Module1.PublishFamilyPackage(Native.NewTool(user: null), Native.Str(library.LibraryGuid.ToString()), package));
    }

    [Fact]
    public void LibrariesResolveByGuidHoweverWritten()
    {
        var tool = Native.NewTool();
        // A braced, upper-case GUID still resolves to the internal name.
        Assert.Equal(library.InternalName, Module1.ResolveLibraryId(tool, Native.Str(library.LibraryGuid.ToString("B").ToUpperInvariant())));
        // The lookup returns the same LibraryInfo instance that was registered. An unknown or
        // malformed GUID gives null.
        Assert.Same(library, Module1.GetLibraryInfo(tool, Native.Str(library.LibraryGuid.ToString())));
        Assert.Null(Module1.GetLibraryInfo(tool, Native.Str(Guid.NewGuid().ToString())));
        Assert.Null(Module1.GetLibraryInfo(tool, Native.Str("not-a-guid")));
    }
}
