/*
 * Seeds the in-memory content server with a standard and a user library in the current partition,
 * then builds a C4UpdateTool in native memory by writing 32-bit GCHandle values and pointers at
 * fixed offsets. The same one-object family package is published to both libraries first, because
 * the server's family reads throw KeyNotFoundException for a family it has not stored. The later
 * calls then run on those stored copies: link sync, a revision check before and after a republish,
 * fetching the user package for health, template and delta calls, and last the backup-name
 * sanitizing.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using CCServerProxies.Content;
using CCServerProxies.KnowledgeLibrary;
using Connectivity.Library.Common.ContentCenter.Objects;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;

/// <summary>
/// Does the caller's part once: seeds the content-server stand-in, lays out a C4UpdateTool in
/// native memory and runs the derived-link, package, package-content and backup-name calls on it.
/// </summary>
internal static unsafe class Program
{
    /// <summary>
    /// Pins nothing; allocates a normal GCHandle and narrows its IntPtr to int, because every
    /// handle slot in the tool and logger layouts is 4 bytes wide.
    /// </summary>
    private static int Handle(object target)
    {
        return (int)GCHandle.ToIntPtr(GCHandle.Alloc(target));
    }

    /// <summary>
    /// The string's chars are pinned only for the AssignString call, so the garbage collector
    /// cannot move them while the module reads them.
    /// </summary>
    private static NativeBlock* Str(string text)
    {
        var block = (NativeBlock*)Module1.@new((uint)sizeof(NativeBlock));
        fixed (char* chars = text)
        {
            Module1.AssignString(block, chars);
        }
        return block;
    }

    private static void Main()
    {
        // GetLibraries filters by partition id, so libraries added under any other partition would
        // not be found by the module's library lookups.
        var partition = KnowledgeLibraryServiceMethods.CurrentPartitionId;
        var standard = ContentServer.AddLibrary(partition, "CC_STANDARD", Guid.NewGuid(), 1, "Standard Library");
        var user = ContentServer.AddLibrary(partition, "CC_USER", Guid.NewGuid(), 2, "User Library");
        var familyId = Guid.NewGuid();

        // The tool: label slots, the signed-in user, a delta logger writing to the console and the
        // association GUID, at the offsets the module reads.
        var tool = (C4UpdateTool*)Module1.@new((uint)sizeof(C4UpdateTool));
        // Fills the five label slots 0x48, 0x4C, 0x50, 0x54 and 0x58 (72 to 88), each holding a
        // handle whose target is null.
        for (var slot = 0x48; slot <= 0x58; slot += 4)
        {
            *(int*)((long)tool + slot) = Handle(null);
        }
        *(int*)((long)tool + 104) = Handle(new SignInUtil("designer"));
        // Two ints: the log writer at +0 and the audit writer at +4, matching what WriteDeltaLog
        // and WriteDeltaAudit read; both write to the console here.
        var logger = (int*)Module1.@new(8);
        logger[0] = Handle(Console.Out);
        logger[1] = Handle(Console.Out);
        *(int*)((long)tool + 172) = (int)logger;
        *(int*)((long)tool + 192) = Handle(Guid.NewGuid().ToString());

        // The standard family is published to the source library, then copied to the user library.
        var type = new PackageObjectType { Name = "Family" };
        // Only packet 0 is given XML below; the Template packet keeps no data, so its XML string
        // stays null.
        type.PacketsRef.Add(new PackagePacket { PacketAspect = "NewFamilyXML", PacketIndex = "0" });
        type.PacketsRef.Add(new PackagePacket { PacketAspect = "Template", PacketIndex = "Hex Bolt.ipt" });
        var newFamily = new XmlDocument();
        newFamily.LoadXml("<Family><FamilyTemplates><FamilyTemplate Name=\"hex bolt\"/></FamilyTemplates></Family>");
        ((PackagePacket)type.PacketsRef[0]).Data.SetDataXML(newFamily);
        var family = new PackageObject { ObjectId = familyId };
        family.ObjectTypes.Add(type);
        var package = new Package();
        package.Objects.Add(family);
        Module1.PublishFamilyPackage(tool, Str(standard.LibraryGuid.ToString()), package);
        Module1.PublishFamilyPackage(tool, Str(user.LibraryGuid.ToString()), package);

        var familyGuid = Str(familyId.ToString());
        var name = Str("Hex Bolt");
        Console.WriteLine("Library info: " + Module1.GetLibraryInfo(tool, Str(user.LibraryGuid.ToString())).DisplayName);
        // The same family GUID is passed as both the derived family in the user library and the
        // source family in the standard library.
        Module1.SyncDerivedFamilyLink(tool, familyGuid, Str(user.LibraryGuid.ToString()), name, familyGuid, Str(standard.LibraryGuid.ToString()));

        var properties = (CFamilyProperties*)Module1.@new((uint)sizeof(CFamilyProperties));
        *Module1.GetFamilyKey(properties) = *familyGuid;
        *Module1.GetFamilyLibraryLocation(properties) = *Str(user.LibraryGuid.ToString());
        var sourceLibrary = Str(standard.LibraryGuid.ToString());
        Console.WriteLine("Revision changed: " + Module1.IsFamilyRevisionChanged(tool, sourceLibrary, properties, null));
        // Each publish stores a new version GUID for the family, so the second check runs against
        // a different source version than the first.
        Module1.PublishFamilyPackage(tool, sourceLibrary, package);
        Console.WriteLine("Revision changed after a new publish: " + Module1.IsFamilyRevisionChanged(tool, sourceLibrary, properties, null));

        var userPackage = Module1.GetFamilyPackage(tool, familyGuid, Str(user.LibraryGuid.ToString()));
        Module1.SetHealthStatus(tool, userPackage, name, 255, null);
        XmlDocument imported = null;
        // The next line reads imported.OuterXml, so this relies on the call filling the ref
        // argument.
        Console.WriteLine("Templates imported: " + Module1.TryImportFamilyTemplates(tool, userPackage, ref imported));
        Console.WriteLine("New family XML: " + imported.OuterXml);
        Console.WriteLine("Has deltas: " + Module1.HasFamilyDeltas(userPackage));

        var backup = (C4TemplateBackup*)Module1.@new((uint)sizeof(C4TemplateBackup));
        var backupName = Str(" Hex Bolt: M6/M8? ");
        Module1.SanitizeFileName(backup, backupName);
        // The result is read back from the same block that was passed in.
        Console.WriteLine("Backup name: " + new string(Module1.GetStringChars((StringData*)backupName)));
    }
}
