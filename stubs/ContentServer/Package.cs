// Stand-in for the content-center client library's package model (packages, objects, object types,
// packets and their XML data), its marshaler to and from the server's wire form, and its delta
// helpers.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using CCServerProxies.Content;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;

namespace Connectivity.Library.Common.ContentCenter.Objects.ContentPackage
{
    public class Package
    {
        public List<PackageObject> Objects { get; } = new List<PackageObject>();
    }

    public class PackageObject
    {
        public System.Guid ObjectId;
        public List<PackageObjectType> ObjectTypes { get; } = new List<PackageObjectType>();
    }

    public class PackageObjectType
    {
        public string Name;

        public ArrayList PacketsRef { get; } = new ArrayList();

        /// <summary>
        /// The first packet of that aspect, or null. Packets are matched by aspect: the family
        /// schema's one namespace is not kept.
        /// </summary>
        public PackagePacket GetPacket(string aspect, string ns)
        {
            GetPackets(aspect, ns, out ArrayList packets);
            return packets.Count == 0 ? null : (PackagePacket)packets[0];
        }

        public void GetPackets(string aspect, string ns, out ArrayList packets)
        {
            packets = new ArrayList(PacketsRef.Cast<PackagePacket>().Where(p => p.PacketAspect == aspect).ToArray());
        }

        public void GetObjectDataIndexes(string aspect, string ns, out ArrayList indexes)
        {
            GetPackets(aspect, ns, out ArrayList packets);
            indexes = new ArrayList(packets.Cast<PackagePacket>().Select(p => p.PacketIndex).ToArray());
        }
    }

    public class PackagePacket
    {
        public string PacketAspect;
        public string PacketIndex;
        public PacketData Data = new PacketData();
    }

    public class PacketData
    {
        public string Format;
        private string xml;

        public XmlDocument GetDataXML()
        {
            if (xml == null)
            {
                return null;
            }
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }

        public void SetDataXML(XmlDocument document)
        {
            xml = document.OuterXml;
        }

        public string GetXMLString()
        {
            return xml;
        }

        internal void SetXMLString(string text)
        {
            xml = text;
        }
    }
}

namespace Connectivity.Library.Common.ContentCenter.Objects
{
    public static class PackageMarshaler
    {
        public static Package FromProxyObject(ObjectData data)
        {
            var package = new Package();
            foreach (var wire in data.Packets)
            {
                var packageObject = package.Objects.Find(o => o.ObjectId == wire.ObjectId);
                if (packageObject == null)
                {
                    packageObject = new PackageObject { ObjectId = wire.ObjectId };
                    package.Objects.Add(packageObject);
                }
                var type = packageObject.ObjectTypes.Find(t => t.Name == wire.ObjectType);
                if (type == null)
                {
                    type = new PackageObjectType { Name = wire.ObjectType };
                    packageObject.ObjectTypes.Add(type);
                }
                var packet = new PackagePacket { PacketAspect = wire.Aspect, PacketIndex = wire.Index };
                packet.Data.Format = wire.Format;
                packet.Data.SetXMLString(wire.Xml);
                type.PacketsRef.Add(packet);
            }
            return package;
        }

        public static ObjectData ToProxyObject(Package package)
        {
            var packets = from packageObject in package.Objects
                          from type in packageObject.ObjectTypes
                          from PackagePacket packet in type.PacketsRef
                          select new ObjectPacket
                          {
                              ObjectId = packageObject.ObjectId,
                              ObjectType = type.Name,
                              Aspect = packet.PacketAspect,
                              Index = packet.PacketIndex,
                              Format = packet.Data.Format,
                              Xml = packet.Data.GetXMLString(),
                          };
            return new ObjectData { Packets = packets.ToArray() };
        }
    }

    public static class DeltaPublisher
    {
        /// <summary>
        /// Replaces the data of the first object type's packet with that aspect and index (a null id
        /// takes the aspect's only packet), or adds the packet.
        /// </summary>
        public static void UpdatePacket(ref Package package, string aspect, string id, XmlDocument document)
        {
            var type = package.Objects[0].ObjectTypes[0];
            var packet = type.PacketsRef.Cast<PackagePacket>().FirstOrDefault(p => p.PacketAspect == aspect && (id == null || p.PacketIndex == id));
            if (packet == null)
            {
                packet = new PackagePacket { PacketAspect = aspect, PacketIndex = id };
                type.PacketsRef.Add(packet);
            }
            packet.Data.SetDataXML(document);
        }
    }

    public static class DeltaUtils
    {
        public static readonly string[] m_OldDeltaAspects = { "FamilyDelta" };
        public static readonly string[] m_NewDeltaAspects = { "FamilyParamDelta", "FamilyResDelta" };

        // The packets that deltas are made of, with the aspect of their deltas.
        private static readonly Dictionary<string, string> DeltaAspectOf = new Dictionary<string, string>
        {
            { "FamilyParams", "FamilyParamDelta" },
            { "FamilyResources", "FamilyResDelta" },
        };

        public static void ClearDeltas(Package package, string[] aspects)
        {
            foreach (var type in package.Objects.SelectMany(o => o.ObjectTypes))
            {
                foreach (var packet in type.PacketsRef.Cast<PackagePacket>().Where(p => aspects.Contains(p.PacketAspect)).ToArray())
                {
                    type.PacketsRef.Remove(packet);
                }
            }
        }

        /// <summary>
        /// Adds a delta packet, holding the user's XML, for each parameter or resource packet of the
        /// user's family whose XML differs from the source family's packet of that aspect and index.
        /// </summary>
        public static bool GenerateNewDeltas(Package source, Package user)
        {
            var sourcePackets = source.Objects[0].ObjectTypes[0].PacketsRef.Cast<PackagePacket>().ToArray();
            var userType = user.Objects[0].ObjectTypes[0];
            var added = false;
            foreach (var packet in userType.PacketsRef.Cast<PackagePacket>().ToArray())
            {
                if (!DeltaAspectOf.TryGetValue(packet.PacketAspect, out string deltaAspect))
                {
                    continue;
                }
                var sourcePacket = sourcePackets.FirstOrDefault(p => p.PacketAspect == packet.PacketAspect && p.PacketIndex == packet.PacketIndex);
                if (sourcePacket?.Data.GetXMLString() == packet.Data.GetXMLString())
                {
                    continue;
                }
                var delta = new PackagePacket { PacketAspect = deltaAspect, PacketIndex = packet.PacketIndex };
                delta.Data.Format = packet.Data.Format;
                delta.Data.SetXMLString(packet.Data.GetXMLString());
                userType.PacketsRef.Add(delta);
                added = true;
            }
            return added;
        }

        public static PackagePacket GetFamParamsDataTypePacket(PackageObjectType type)
        {
            return type.PacketsRef.Cast<PackagePacket>().FirstOrDefault(p => p.PacketAspect == "FamParamsDataType");
        }
    }

    public static class XMLDeltaGenerator
    {
        /// <summary>
        /// Removes the default namespace declaration from the XML text and hands the namespace back.
        /// </summary>
        public static void PurgeDefaultNamespace(ref string xml, ref string ns)
        {
            var declaration = Regex.Match(xml, "\\s+xmlns\\s*=\\s*([\"'])(.*?)\\1");
            if (declaration.Success)
            {
                ns = declaration.Groups[2].Value;
                xml = xml.Remove(declaration.Index, declaration.Length);
            }
        }
    }
}
