// Stand-in for the content server and its client libraries (content and knowledge-library services,
// sign-in). The server lives in memory: libraries, families stored as packages per library with a
// version GUID that every publish renews, and derived-family links. Writes refuse an anonymous
// security context.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CCServerProxies.Security
{
    public class SecurityContext
    {
        public SecurityContext(string userName)
        {
            UserName = userName;
        }

        /// <summary>
        /// Null for the anonymous context.
        /// </summary>
        public string UserName { get; }
    }
}

namespace Connectivity.Library.Common.ContentCenter.Objects
{
    using CCServerProxies.Security;

    /// <summary>
    /// Plain sign-in stand-in: made for a user name, with no password or sign-in service behind it.
    /// </summary>
    public class SignInUtil
    {
        private readonly string userName;

        public SignInUtil(string userName)
        {
            this.userName = userName;
        }

        public SecurityContext GetSecurityContext()
        {
            return new SecurityContext(userName);
        }

        public SecurityContext GetAnonymousSecurityContext()
        {
            return new SecurityContext(null);
        }
    }
}

namespace CCServerProxies.KnowledgeLibrary
{
    using CCServerProxies.Content;
    using CCServerProxies.Security;

    public static class KnowledgeLibraryServiceMethods
    {
        public static long CurrentPartitionId = 1;

        public static LibraryInfo[] GetLibraries(SecurityContext context, long partitionId)
        {
            return ContentServer.Libraries.Where(l => l.Partition == partitionId).Select(l => l.Info).ToArray();
        }
    }
}

namespace CCServerProxies.Content
{
    using CCServerProxies.Security;

    public class LibraryInfo
    {
        public string InternalName;
        public Guid LibraryGuid;
        public int LibraryId;
        public string DisplayName;
    }

    public class Category
    {
        public CategoryParameter[] CategoryParameter;
    }

    public class CategoryParameter
    {
        public Guid InternalName;
    }

    public class DerivedFamilyLink
    {
        public bool Active;
        public bool SrcRevisionIdSpecified;
        public Guid SrcRevisionId;
        public long SrcLibraryId;
    }

    /// <summary>
    /// The wire form of a package: its packets, each naming its object and type.
    /// </summary>
    public class ObjectData
    {
        public ObjectPacket[] Packets;
    }

    public class ObjectPacket
    {
        public Guid ObjectId;
        public string ObjectType;
        public string Aspect;
        public string Index;
        public string Format;
        public string Xml;
    }

    /// <summary>
    /// The server's state. Tests and the example add libraries here; families arrive by publishing.
    /// </summary>
    public static class ContentServer
    {
        internal static readonly List<(long Partition, LibraryInfo Info)> Libraries = new List<(long, LibraryInfo)>();
        internal static readonly Dictionary<(string, Guid), (ObjectData Data, Guid Version, string Association)> Families =
            new Dictionary<(string, Guid), (ObjectData, Guid, string)>();
        internal static readonly Dictionary<(string, Guid), DerivedFamilyLink> Links = new Dictionary<(string, Guid), DerivedFamilyLink>();

        public static LibraryInfo AddLibrary(long partitionId, string internalName, Guid libraryGuid, int libraryId, string displayName)
        {
            var info = new LibraryInfo { InternalName = internalName, LibraryGuid = libraryGuid, LibraryId = libraryId, DisplayName = displayName };
            Libraries.Add((partitionId, info));
            return info;
        }

        /// <summary>
        /// The association GUID that a family was last published under.
        /// </summary>
        public static string GetAssociation(string libraryInternalName, Guid familyId)
        {
            return Family(libraryInternalName, familyId).Association;
        }

        internal static LibraryInfo Library(string internalName)
        {
            var library = Libraries.Select(l => l.Info).FirstOrDefault(l => l.InternalName == internalName);
            return library ?? throw new ArgumentException("unknown library " + internalName);
        }

        internal static (ObjectData Data, Guid Version, string Association) Family(string libraryInternalName, Guid familyId)
        {
            Library(libraryInternalName);
            if (!Families.TryGetValue((libraryInternalName, familyId), out var family))
            {
                throw new KeyNotFoundException("unknown object " + familyId);
            }
            return family;
        }

        internal static void RequireUser(SecurityContext context)
        {
            if (context?.UserName == null)
            {
                throw new UnauthorizedAccessException("this call needs a signed-in user");
            }
        }
    }

    public static class ContentServiceMethods
    {
        public static Guid GetObjectVersion(SecurityContext context, string libraryInternalName, Guid objectId, string ns, string objectType)
        {
            return ContentServer.Family(libraryInternalName, objectId).Version;
        }

        public static ObjectData GetAllObjectData(SecurityContext context, string libraryInternalName, Guid objectId, string ns, string objectType, string[][] aspects)
        {
            return ContentServer.Family(libraryInternalName, objectId).Data;
        }

        /// <summary>
        /// Stores each object of the package as a family with a new version.
        /// </summary>
        public static void PublishPackage(SecurityContext context, string libraryInternalName, string associationGuid, ObjectData data)
        {
            ContentServer.RequireUser(context);
            ContentServer.Library(libraryInternalName);
            foreach (var packets in data.Packets.GroupBy(p => p.ObjectId))
            {
                var stored = new ObjectData { Packets = packets.ToArray() };
                ContentServer.Families[(libraryInternalName, packets.Key)] = (stored, Guid.NewGuid(), associationGuid);
            }
        }

        public static LibraryInfo GetLibraryInfo(SecurityContext context, string libraryInternalName)
        {
            return ContentServer.Library(libraryInternalName);
        }

        public static DerivedFamilyLink GetDerivedFamilyLink(SecurityContext context, string libraryInternalName, string familyId)
        {
            ContentServer.Library(libraryInternalName);
            ContentServer.Links.TryGetValue((libraryInternalName, new Guid(familyId)), out var link);
            return link;
        }

        public static void UpdateDerivedFamilyLink(SecurityContext context, string libraryInternalName, string familyId, long srcLibraryId, string srcRevisionId, bool active)
        {
            ContentServer.RequireUser(context);
            ContentServer.Library(libraryInternalName);
            ContentServer.Links[(libraryInternalName, new Guid(familyId))] = new DerivedFamilyLink
            {
                Active = active,
                SrcRevisionIdSpecified = true,
                SrcRevisionId = new Guid(srcRevisionId),
                SrcLibraryId = srcLibraryId,
            };
        }

        public static void DeleteDerivedFamilyLink(SecurityContext context, string libraryInternalName, Guid familyId)
        {
            ContentServer.RequireUser(context);
            ContentServer.Library(libraryInternalName);
            ContentServer.Links.Remove((libraryInternalName, familyId));
        }
    }
}
