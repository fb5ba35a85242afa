using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using CCServerProxies.Content;
using CCServerProxies.KnowledgeLibrary;
using Connectivity.Library.Common.ContentCenter.Objects;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Lays out native memory as the rest of the program does, all of it from Module1.@new, and seeds
/// the content-server stand-in.
/// </summary>
internal static unsafe class Native
{
    private static int nextLibraryId = 100;

    internal static NativeBlock* Str(string text)
    {
        var block = (NativeBlock*)Module1.@new((uint)sizeof(NativeBlock));
        fixed (char* chars = text)
        {
            Module1.AssignString(block, chars);
        }
        return block;
    }

    /// <summary>
    /// The characters, embedded nulls too, as a BSTR on the heap stand-in.
    /// </summary>
    internal static char* Chars(string text)
    {
        fixed (char* chars = text)
        {
            return Module1.SysAllocStringByteLen((sbyte*)chars, (uint)text.Length * 2);
        }
    }

    internal static string Text(NativeBlock* block)
    {
        return new string(Module1.GetStringChars((StringData*)block));
    }

    internal static int Handle(object target)
    {
        return (int)GCHandle.ToIntPtr(GCHandle.Alloc(target));
    }

    internal static object Target(int handle)
    {
        return GCHandle.FromIntPtr((IntPtr)handle).Target;
    }

    /// <summary>
    /// A tool with empty label slots, a SignInUtil for the user, and, when log is given, a delta
    /// logger writing to log and audit; the association GUID is "assoc-1".
    /// </summary>
    internal static C4UpdateTool* NewTool(StringWriter log = null, StringWriter audit = null, string user = "tester")
    {
        var tool = (C4UpdateTool*)Module1.@new((uint)sizeof(C4UpdateTool));
        for (var slot = 0x48; slot <= 0x58; slot += 4)
        {
            *(int*)((long)tool + slot) = Handle(null);
        }
        *(int*)((long)tool + 104) = Handle(new SignInUtil(user));
        if (log != null)
        {
            var logger = (int*)Module1.@new(8);
            logger[0] = Handle(log);
            logger[1] = Handle(audit);
            *(int*)((long)tool + 172) = (int)logger;
        }
        *(int*)((long)tool + 192) = Handle("assoc-1");
        return tool;
    }

    internal static LibraryInfo AddLibrary(string name)
    {
        var id = nextLibraryId++;
        return ContentServer.AddLibrary(KnowledgeLibraryServiceMethods.CurrentPartitionId, name + id, Guid.NewGuid(), id, name);
    }

    /// <summary>
    /// A family package with one object and one type; packets are given as aspect, index, XML.
    /// </summary>
    internal static Package Family(Guid id, params string[] packets)
    {
        var type = new PackageObjectType { Name = "Family" };
        for (var i = 0; i < packets.Length; i += 3)
        {
            var packet = new PackagePacket { PacketAspect = packets[i], PacketIndex = packets[i + 1] };
            var document = new XmlDocument();
            document.LoadXml(packets[i + 2]);
            packet.Data.SetDataXML(document);
            type.PacketsRef.Add(packet);
        }
        var packageObject = new PackageObject { ObjectId = id };
        packageObject.ObjectTypes.Add(type);
        var package = new Package();
        package.Objects.Add(packageObject);
        return package;
    }

    internal static void Publish(LibraryInfo library, Package package)
    {
        ContentServiceMethods.PublishPackage(new SignInUtil("seeder").GetSecurityContext(), library.InternalName, "seed", PackageMarshaler.ToProxyObject(package));
    }

    internal static string Xml(Package package, string aspect)
    {
        return package.Objects[0].ObjectTypes[0].GetPacket(aspect, null)?.Data.GetXMLString();
    }
}
