/*
 * Helpers for a tool that updates families in content libraries, plus low-level native helpers
 * used alongside them. The family methods read two pieces of shared state at fixed offsets from
 * the tool: a GCHandle to the SignInUtil at +104, and the library id table at +176. They use these
 * to turn native library ids into internal names, then call content service methods to fetch,
 * publish, link or unlink family packages. Some report the outcome with numeric message ids. The
 * XML helpers rewrite packets inside a package. The remaining helpers manage inline-or-heap temp
 * buffers, parallel key/value arrays, checked vector and tree iterators, and GCHandle slots, which
 * must be allocated before they are set or read and freed only once.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Connectivity.Library.Common;
using Connectivity.Library.Common.ContentCenter.Objects;
using Connectivity.Library.Common.ContentCenter.Objects.ContentPackage;
using CCServerProxies;
using CCServerProxies.Content;
using CCServerProxies.KnowledgeLibrary;
using CCServerProxies.Security;

internal partial class Module1
{
    /// <summary>
    /// Runs two service calls. First it asks the source library for the current object version of
    /// the standard family. Then it records the derived family link in the target library, passing
    /// the source library's numeric id and that version as a string. Any exception from any step is
    /// caught, including a FormatException from parsing a malformed standard family id into a Guid,
    /// and becomes audit message 13047. Success logs 13046.
    /// </summary>
    internal static unsafe void SyncDerivedFamilyLink(C4UpdateTool* tool, NativeBlock* famGuid, NativeBlock* libGuid, NativeBlock* familyDisplName, NativeBlock* stdFamGUID, NativeBlock* srcLibID)
    {
        try
        {
            string libraryInternalName = ResolveLibraryId(tool, libGuid);
            string familyId = new string(GetStringChars((StringData*)famGuid));
            string standardFamilyId = new string(GetStringChars((StringData*)stdFamGUID));
            Guid standardFamilyGuid = new Guid(standardFamilyId);
            // The slot at tool+104 holds a GCHandle to the SignInUtil, which GetSignInUtil reads.
            SignInHandle* signInHandle = (SignInHandle*)((long)tool + 104L);
            // The version lookup runs under the anonymous security context, while the link update
            // on the next line needs the signed-in one.
            Guid objectVersion = ContentServiceMethods.GetObjectVersion(GetSignInUtil(signInHandle).GetAnonymousSecurityContext(), ResolveLibraryId(tool, srcLibID), standardFamilyGuid, "http://www.autodesk.com/msd/plm/schema/library", "Family");
            ContentServiceMethods.UpdateDerivedFamilyLink(GetSignInUtil(signInHandle).GetSecurityContext(), libraryInternalName, familyId, GetLibraryNumericId(tool, srcLibID), objectVersion.ToString(), true);
            // An empty display name suppresses the message on both the success and the failure
            // path.
            if (!IsStringEmpty((StringData*)familyDisplName))
            {
                ForwardDeltaLogMessage(tool, 13046u, familyDisplName);
            }
        }
        catch (Exception)
        {
            if (!IsStringEmpty((StringData*)familyDisplName))
            {
                ForwardDeltaAuditMessage(tool, 13047u, familyDisplName);
            }
        }
    }

    /// <summary>
    /// Only the first object type of the first object is touched. Its HealthStatus packet is reused
    /// when present. Otherwise a new document is built with a utf-16 declaration and an empty
    /// HealthStatus root. A null package does nothing and logs nothing.
    /// </summary>
    internal static unsafe void SetHealthStatus(C4UpdateTool* tool, Package package, NativeBlock* strFamilyName, int iHealthStatus, Package standardFamPackage)
    {
        try
        {
            if (package != null)
            {
                XmlDocument xmlDocument;
                PackagePacket packet = package.Objects[0].ObjectTypes[0].GetPacket("HealthStatus", "http://www.autodesk.com/msd/plm/schema/library");
                XmlElement xmlElement;
                // Without this branch a family that never had a health status could not get one,
                // because the update needs a document to write.
                if (packet == null)
                {
                    xmlDocument = new XmlDocument();
                    XmlProcessingInstruction declaration = xmlDocument.CreateProcessingInstruction("xml", "version='1.0' encoding='utf-16'");
                    xmlDocument.AppendChild(declaration);
                    xmlElement = xmlDocument.CreateElement("HealthStatus");
                    xmlDocument.AppendChild(xmlElement);
                }
                else
                {
                    xmlDocument = packet.Data.GetDataXML();
                    xmlElement = xmlDocument.DocumentElement;
                }
                // An existing packet whose XML has no root element is left unchanged and produces
                // no success message.
                if (xmlElement != null)
                {
                    // The status is stored in lowercase hexadecimal: 10 becomes "a", 255 becomes
                    // "ff", and -1 becomes "ffffffff", because Convert.ToString uses two's
                    // complement for negative values in base 16.
                    xmlElement.SetAttribute("Value", Convert.ToString(iHealthStatus, 16));
                    // No packet id is passed, so the packet is addressed by aspect name alone.
                    DeltaPublisher.UpdatePacket(ref package, "HealthStatus", null, xmlDocument);
                    ForwardDeltaLogMessage(tool, 13048u, strFamilyName);
                }
            }
        }
        catch (Exception)
        {
            // Every failure, including a missing object or object type when indexing the package,
            // ends here as message 13049.
            ForwardDeltaAuditMessage(tool, 13049u, strFamilyName);
        }
    }

    /// <summary>
    /// Returns false when the first object type, its NewFamilyXML packet, that packet's XML, or its
    /// root element is missing. The XML is assigned to the out parameter before it is checked, so
    /// the caller can receive a null document on that path. Edits are made in place on the returned
    /// document: each Template packet's format is stamped onto the matching FamilyTemplate element,
    /// and every FamilyStrings packet root is appended under the root.
    /// </summary>
    internal static unsafe bool TryImportFamilyTemplates(C4UpdateTool* tool, Package package, ref XmlDocument newFamilyXML)
    {
        PackageObjectType packageObjectType = package.Objects[0].ObjectTypes[0];
        if (packageObjectType == null)
        {
            return false;
        }
        PackagePacket packet = packageObjectType.GetPacket("NewFamilyXML", "http://www.autodesk.com/msd/plm/schema/library");
        if (packet == null)
        {
            return false;
        }
        XmlDocument dataXML = packet.Data.GetDataXML();
        newFamilyXML = dataXML;
        if (dataXML == null)
        {
            return false;
        }
        XmlElement documentElement = dataXML.DocumentElement;
        if (documentElement == null)
        {
            return false;
        }
        ArrayList templatePackets;
        packageObjectType.GetPackets("Template", "http://www.autodesk.com/msd/plm/schema/library", out templatePackets);
        for (int i = 0; i < templatePackets.Count; i++)
        {
            PackagePacket templatePacket = (PackagePacket)templatePackets[i];
            string packetIndex = templatePacket.PacketIndex;
            // The split uses the last dot, so "Base.Part.ipt" gives the name "Base.Part" and the
            // format ".ipt". With no dot, the format is built from the packet data's own format.
            int dotIndex = packetIndex.LastIndexOf('.');
            string templateName;
            string format;
            if (-1 != dotIndex)
            {
                templateName = packetIndex.Substring(0, dotIndex);
                format = packetIndex.Substring(dotIndex);
            }
            else
            {
                templateName = packetIndex;
                format = "." + templatePacket.Data.Format;
            }
            StringBuilder query = new StringBuilder();
            // The XPath translate folds only A to Z on the attribute side, while ToLower folds the
            // packet name, so the match is case-insensitive for ASCII letters only.
            string caseFolding = "'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'";
            string lowerName = templateName.ToLower();
            // The name is placed inside single quotes. A name containing an apostrophe, such as
            // "Cap's", makes the expression invalid, so SelectSingleNode throws, and the catch
            // sets up the double-quoted retry below.
            query.AppendFormat("//FamilyTemplates/FamilyTemplate[translate(@Name,{0})='{1}']", caseFolding, lowerName);
            XmlNode templateNode = null;
            bool retryWithDoubleQuotes = false;
            try
            {
                templateNode = documentElement.SelectSingleNode(query.ToString());
            }
            catch (Exception)
            {
                templateNode = null;
                retryWithDoubleQuotes = true;
            }
            if (retryWithDoubleQuotes)
            {
                StringBuilder doubleQuotedQuery = new StringBuilder();
                doubleQuotedQuery.AppendFormat("//FamilyTemplates/FamilyTemplate[translate(@Name,{0})=\"{1}\"]", caseFolding, lowerName);
                try
                {
                    templateNode = documentElement.SelectSingleNode(doubleQuotedQuery.ToString());
                }
                catch (Exception)
                {
                    // A name containing both quote kinds fails both queries, and that template
                    // packet is skipped without a Format attribute.
                    templateNode = null;
                }
            }
            if (null != templateNode)
            {
                // The attribute is created by the same document that owns the template node, which
                // SetNamedItem requires. An existing Format attribute is replaced.
                XmlAttribute formatAttribute = newFamilyXML.CreateAttribute("Format");
                formatAttribute.Value = format;
                templateNode.Attributes.SetNamedItem(formatAttribute);
            }
        }
        // Every packet is scanned, not just Template ones. The aspect comparison is
        // case-sensitive, and each FamilyStrings match is deep-imported and appended in packet
        // order, so two such packets give two appended subtrees.
        ArrayList packetsRef = packageObjectType.PacketsRef;
        int count = packetsRef.Count;
        int index = 0;
        if (0 < count)
        {
            do
            {
                PackagePacket candidatePacket = (PackagePacket)packetsRef[index];
                if (string.Compare(candidatePacket.PacketAspect, "FamilyStrings", false) == 0)
                {
                    XmlDocument stringsXml = candidatePacket.Data.GetDataXML();
                    if (stringsXml != null)
                    {
                        XmlElement stringsRoot = stringsXml.DocumentElement;
                        if (stringsRoot != null)
                        {
                            XmlNode newChild = newFamilyXML.ImportNode(stringsRoot, deep: true);
                            if (newChild != null)
                            {
                                documentElement.AppendChild(newChild);
                            }
                        }
                    }
                }
                index++;
            }
            while (index < count);
        }
        return true;
    }

    /// <summary>
    /// Deep-imports the node as the root of a fresh document, so the packet data does not share
    /// nodes with the caller's document. The cast to XmlElement throws for non-element nodes. When
    /// attrName is given but the attribute is absent, GetAttribute yields an empty string rather
    /// than null as the packet id.
    /// </summary>
    internal static unsafe void UpdatePacketFromNode(C4UpdateTool* tool, Package package, string aspectName, string attrName, XmlNode node)
    {
        XmlDocument xmlDocument = new XmlDocument();
        XmlNode copy = xmlDocument.ImportNode(node, deep: true);
        xmlDocument.AppendChild(copy);
        XmlElement xmlElement = (XmlElement)node;
        string id;
        if (attrName != null)
        {
            id = xmlElement.GetAttribute(attrName);
        }
        else
        {
            id = null;
        }
        DeltaPublisher.UpdatePacket(ref package, aspectName, id, xmlDocument);
    }

    /// <summary>
    /// Converts library id from GUID to string (CC_LIBRARY name).
    /// </summary>
    /// <returns> library name string. </returns>
    internal static unsafe string ResolveLibraryId(C4UpdateTool* tool, NativeBlock* libID)
    {
        // The SignInUtil handle at tool+104 and the table at tool+176 are the same ones every other
        // library lookup in this class uses.
        return FindLibraryInternalName(GetSignInUtil((SignInHandle*)((long)tool + 104L)), libID, (std.LibraryIdMap*)((long)tool + 176L), KnowledgeLibraryServiceMethods.CurrentPartitionId);
    }

    /// <summary>
    /// The family id is parsed before the try, so a malformed id throws to the caller. Any failure
    /// in the sign-in lookup, library name resolution or service fetch returns null instead.
    /// </summary>
    internal static unsafe Package GetFamilyPackage(C4UpdateTool* tool, NativeBlock* famID, NativeBlock* libraryID)
    {
        string familyId = new string(GetStringChars((StringData*)famID));
        Guid guid = new Guid(familyId);
        try
        {
            SignInHandle* signInHandle = (SignInHandle*)((long)tool + 104L);
            return PackageMarshaler.FromProxyObject(ContentServiceMethods.GetAllObjectData(GetSignInUtil(signInHandle).GetAnonymousSecurityContext(), ResolveLibraryId(tool, libraryID), guid, "http://www.autodesk.com/msd/plm/schema/library", "Family", null));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Publishes under the association GUID held in the tool's string slot, using the signed-in
    /// context. Nothing is caught, so service errors reach the caller.
    /// </summary>
    internal static unsafe void PublishFamilyPackage(C4UpdateTool* tool, NativeBlock* libName, Package famPackage)
    {
        // The slot at tool+192 holds a GCHandle whose target is the association GUID string that the
        // package is published under.
        string associationGUID = GetStringHandleValue((IntPtrSlot*)((long)tool + 192L));
        SignInHandle* signInHandle = (SignInHandle*)((long)tool + 104L);
        string libInternalID = FindLibraryInternalName(GetSignInUtil(signInHandle), libName, (std.LibraryIdMap*)((long)tool + 176L), KnowledgeLibraryServiceMethods.CurrentPartitionId);
        ContentServiceMethods.PublishPackage(GetSignInUtil(signInHandle).GetSecurityContext(), libInternalID, associationGUID, PackageMarshaler.ToProxyObject(famPackage));
    }

    /// <summary>
    /// Returns null both when the library id does not resolve to an internal name and when the
    /// service call throws. Errors from the name lookup itself are not caught.
    /// </summary>
    internal static unsafe LibraryInfo GetLibraryInfo(C4UpdateTool* tool, NativeBlock* libID)
    {
        SignInHandle* signInHandle = (SignInHandle*)((long)tool + 104L);
        string libraryInternalName = FindLibraryInternalName(GetSignInUtil(signInHandle), libID, (std.LibraryIdMap*)((long)tool + 176L), KnowledgeLibraryServiceMethods.CurrentPartitionId);
        if (libraryInternalName == null)
        {
            return null;
        }
        try
        {
            return ContentServiceMethods.GetLibraryInfo(GetSignInUtil(signInHandle).GetAnonymousSecurityContext(), libraryInternalName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The flags are read through GetFamilyFlags but written back through the slot that the flags
    /// map at tool+132 holds for this family id.
    /// </summary>
    internal static unsafe void ClearFamilyFlag(C4UpdateTool* tool, NativeBlock* famID)
    {
        // Only bit 0x4 is cleared, and all other bits are kept: 0x7 is written back as 0x3 (flags &
        // -5 equals flags & ~4). Nothing is written when the bit is already clear.
        uint flags = GetFamilyFlags(tool, famID);
        if ((flags & 4) != 0)
        {
            *GetFamilyFlagsSlot((std.FamilyFlagsMap*)((long)tool + 132L), famID) = (int)flags & -5;
        }
    }

    /// <summary>
    /// Fetches the signed-in security context before parsing the family id. A malformed id or a
    /// service failure throws to the caller, because nothing here is caught.
    /// </summary>
    internal static unsafe void DeleteDerivedFamilyLink(C4UpdateTool* tool, NativeBlock* libraryId, NativeBlock* famID)
    {
        SignInHandle* signInHandle = (SignInHandle*)((long)tool + 104L);
        SecurityContext securityContext = GetSignInUtil(signInHandle).GetSecurityContext();
        string familyId = new string(GetStringChars((StringData*)famID));
        Guid guid = new Guid(familyId);
        string libraryInternalName = FindLibraryInternalName(GetSignInUtil(signInHandle), libraryId, (std.LibraryIdMap*)((long)tool + 176L), KnowledgeLibraryServiceMethods.CurrentPartitionId);
        ContentServiceMethods.DeleteDerivedFamilyLink(securityContext, libraryInternalName, guid);
    }

    /// <summary>
    /// This removes every direct child element whose name differs from the string at +32. It also
    /// removes matching children whose sub-node (XPath at +40) has an attribute (name at +36)
    /// equal to none of the six accepted strings at +44..+64. Children without that sub-node are
    /// kept.
    /// </summary>
    internal static unsafe void StripUnmatchedParameters(C4RestoreDeltas* restoreDeltas, PackageObjectType objType)
    {
        PackagePacket famParamsDataTypePacket = DeltaUtils.GetFamParamsDataTypePacket(objType);
        string initialData = famParamsDataTypePacket.Data.GetXMLString();
        string defaultNamespace = null;
        // The default namespace is removed from the text before loading, so child.Name and the
        // configured XPath are evaluated against nodes without that namespace.
        XMLDeltaGenerator.PurgeDefaultNamespace(ref initialData, ref defaultNamespace);
        XmlDocument xmlDocument = new XmlDocument();
        // With no resolver, loading the XML does not fetch any external resources it refers to.
        xmlDocument.XmlResolver = null;
        xmlDocument.LoadXml(initialData);
        XmlElement documentElement = xmlDocument.DocumentElement;
        // Matches are collected first and removed after the walk, because removing a child during
        // the sibling walk would cut the NextSibling chain that the loop follows.
        ArrayList unmatched = new ArrayList();
        // Text, comment and other non-element children are never removed.
        for (XmlNode child = documentElement.FirstChild; child != null; child = child.NextSibling)
        {
            if (child.NodeType != XmlNodeType.Element)
            {
                continue;
            }
            if (child.Name != GetStringHandleValue((IntPtrSlot*)((long)restoreDeltas + 32L)))
            {
                unmatched.Add(child);
                continue;
            }
            XmlNode subNode = child.SelectSingleNode(GetStringHandleValue((IntPtrSlot*)((long)restoreDeltas + 40L)));
            if (subNode == null)
            {
                continue;
            }
            // A missing attribute reads as an empty string, which is then compared against the six
            // accepted values like any other value.
            string attribute = ((XmlElement)subNode).GetAttribute(GetStringHandleValue((IntPtrSlot*)((long)restoreDeltas + 36L)));
            if (attribute == GetStringHandleValue((IntPtrSlot*)((long)restoreDeltas + 44L)))
            {
                continue;
            }
            if (attribute == GetStringHandleValue((IntPtrSlot*)((long)restoreDeltas + 48L)))
            {
                continue;
            }
            if (attribute != GetStringHandleValue((IntPtrSlot*)((long)restoreDeltas + 52L)) && attribute != GetStringHandleValue((IntPtrSlot*)((long)restoreDeltas + 56L)) && attribute != GetStringHandleValue((IntPtrSlot*)((long)restoreDeltas + 60L)) && attribute != GetStringHandleValue((IntPtrSlot*)((long)restoreDeltas + 64L)))
            {
                unmatched.Add(child);
            }
        }
        foreach (XmlNode oldChild in unmatched)
        {
            documentElement.RemoveChild(oldChild);
        }
        // The filtered document replaces the packet's data, so later readers of this packet see
        // only the kept children.
        famParamsDataTypePacket.Data.SetDataXML(xmlDocument);
    }

    /// <summary>
    /// Makes a raw IDispatch call on the document with a fixed dispatch id and no arguments, and
    /// returns the result code of that call.
    /// </summary>
    internal static unsafe int InvokeDocumentMethod(Document* document)
    {
        return _com_dispatch_raw_method((IDispatch*)document, 50332169, 1, 0, 0, 0);
    }

    internal static unsafe void ReleaseKeyValueBuffers(ATL.CSimpleMap* map)
    {
        // Both arrays are freed and their pointers and the count at +8 are zeroed, so a second
        // call frees nothing.
        nint keys = *(int*)map;
        if (keys != 0)
        {
            free(keys);
            *(int*)map = 0;
        }
        nint values = *(int*)((long)map + 4L);
        if (values != 0)
        {
            free(values);
            *(int*)((long)map + 4L) = 0;
        }
        *(int*)((long)map + 8L) = 0;
    }

    /// <summary>
    /// Grows the key and value arrays to count+1 four-byte slots, stores the pair at the old count,
    /// then increments the count. For example, with a count of 2 both arrays become 3 slots, the
    /// pair lands at index 2, and the count becomes 3. On allocation failure it returns 0 and the
    /// count stays the same, though the key array may already have grown.
    /// </summary>
    internal static unsafe int GrowKeyValueTable(ATL.CSimpleMap* map, char** key, char** val)
    {
        char** keys = (char**)_recalloc(*(int*)map, (uint)(*(int*)((long)map + 8L) + 1), 4u);
        if (keys == null)
        {
            return 0;
        }
        *(int*)map = (int)keys;
        char** values = (char**)_recalloc(*(int*)((long)map + 4L), (uint)(*(int*)((long)map + 8L) + 1), 4u);
        if (values == null)
        {
            return 0;
        }
        *(int*)((long)map + 4L) = (int)values;
        SetKeyValueAt(map, *(int*)((long)map + 8L), key, val);
        *(int*)((long)map + 8L) = *(int*)((long)map + 8L) + 1;
        return 1;
    }

    internal static unsafe void ReleaseBlockBuffer(ATL.CHeapPtr* heapPtr)
    {
        // Freeing a zero pointer does nothing, and zeroing afterwards makes a repeated call
        // harmless.
        free(*(int*)heapPtr);
        *(int*)heapPtr = 0;
    }

    internal static unsafe void ReleaseWideBufferIfHeap(WideTempBuffer* buffer)
    {
        // The inline buffer starts at +4, and only a pointer elsewhere came from the heap and is
        // freed.
        if (*(int*)buffer != (int)buffer + 4)
        {
            FreeWideBuffer(buffer);
        }
    }

    /// <summary>
    /// Computes the byte size as twice the element count in 64 bits and throws through
    /// ThrowOnHResult when it exceeds uint.MaxValue. Up to 1024 bytes (512 characters) uses the
    /// inline storage at +4. Larger sizes go to the heap: 600 characters gives 1200 bytes, so that
    /// request is heap-allocated. Each call must be paired with ReleaseWideBufferIfHeap.
    /// </summary>
    internal static unsafe char* AllocateWideBuffer(WideTempBuffer* buffer, uint nElements)
    {
        uint dwBytes = 0u;
        // Multiplying by 2ul widens to 64 bits, so the product cannot wrap. Counts above
        // 2147483647 exceed uint.MaxValue and take the throw branch.
        ulong byteCount = nElements * 2ul;
        if (byteCount <= uint.MaxValue)
        {
            dwBytes = (uint)byteCount;
        }
        else
        {
            ThrowOnHResult(-2147024809);
        }
        if (dwBytes > 1024)
        {
            AllocateWideHeapBuffer(buffer, dwBytes);
        }
        else
        {
            *(int*)buffer = (int)((long)buffer + 4L);
        }
        return (char*)(*(int*)buffer);
    }

    internal static unsafe void ReleaseSmallWideBufferIfHeap(SmallWideTempBuffer* buffer)
    {
        if (*(int*)buffer != (int)buffer + 4)
        {
            FreeSmallWideBuffer(buffer);
        }
    }

    /// <summary>
    /// Same scheme as the wide buffer, but inline storage covers only up to 256 bytes (128
    /// characters).
    /// </summary>
    internal static unsafe char* AllocateSmallWideBuffer(SmallWideTempBuffer* buffer, uint nElements)
    {
        uint dwBytes = 0u;
        ulong byteCount = nElements * 2ul;
        if (byteCount <= uint.MaxValue)
        {
            dwBytes = (uint)byteCount;
        }
        else
        {
            ThrowOnHResult(-2147024809);
        }
        if (dwBytes > 256)
        {
            AllocateSmallWideHeapBuffer(buffer, dwBytes);
        }
        else
        {
            *(int*)buffer = (int)((long)buffer + 4L);
        }
        return (char*)(*(int*)buffer);
    }

    internal static unsafe void ReleaseByteBufferIfHeap(ByteTempBuffer* buffer)
    {
        if (*(int*)buffer != (int)buffer + 4)
        {
            FreeByteBuffer(buffer);
        }
    }

    /// <summary>
    /// Same scheme for bytes: one byte per element, inline up to 256 bytes, heap beyond that.
    /// </summary>
    internal static unsafe byte* AllocateByteBuffer(ByteTempBuffer* buffer, uint nElements)
    {
        uint dwBytes = 0u;
        ulong byteCount = nElements;
        if (byteCount <= uint.MaxValue)
        {
            dwBytes = (uint)byteCount;
        }
        else
        {
            ThrowOnHResult(-2147024809);
        }
        if (dwBytes > 256)
        {
            AllocateByteHeapBuffer(buffer, dwBytes);
        }
        else
        {
            *(int*)buffer = (int)((long)buffer + 4L);
        }
        return (byte*)(*(int*)buffer);
    }

    /// <summary>
    /// Raises a COM error instead of returning a null Application pointer.
    /// </summary>
    internal static unsafe Application* GetApplicationOrThrow(ApplicationHandle* handle)
    {
        if (*(int*)handle == 0)
        {
            _com_issue_error(-2147467261);
        }
        return (Application*)(*(int*)handle);
    }

    /// <summary>
    /// The iterator records its owning container and the node stored at +4.
    /// </summary>
    internal static unsafe TreeHeadDx.iterator* MakeBeginIterator(TreeHeadDx* tree, TreeHeadDx.iterator* iterator)
    {
        *(int*)((long)iterator + 4L) = *(int*)((long)tree + 4L);
        *(int*)iterator = (int)tree;
        return iterator;
    }

    /// <summary>
    /// Despite its name, returns true when the two iterators point at different nodes. Both
    /// iterators must belong to the same non-null container, or _invalid_parameter_noinfo is called
    /// first.
    /// </summary>
    internal static unsafe bool ConstIteratorEquals(TreeHeadDx.const_iterator* iterator, TreeHeadDx.const_iterator* _Right)
    {
        if (*(int*)iterator == 0 || *(int*)iterator != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        return *(int*)((long)iterator + 4L) != *(int*)((long)_Right + 4L);
    }

    /// <summary>
    /// Zeroes the first, last and end pointers at +4, +8 and +12 so the vector starts empty.
    /// </summary>
    internal static unsafe VectorEp* InitVectorState(VectorEp* vector)
    {
        *(int*)((long)vector + 4L) = 0;
        *(int*)((long)vector + 8L) = 0;
        *(int*)((long)vector + 12L) = 0;
        return vector;
    }

    /// <summary>
    /// Storage is deleted only when present, and all three pointers are zeroed, so a second call
    /// deletes nothing.
    /// </summary>
    internal static unsafe void FreeVectorStorage(VectorEp* vector)
    {
        nint storage = *(int*)((long)vector + 4L);
        if (storage != 0)
        {
            delete(storage);
        }
        *(int*)((long)vector + 4L) = 0;
        *(int*)((long)vector + 8L) = 0;
        *(int*)((long)vector + 12L) = 0;
    }

    /// <summary>
    /// The iterator is cleared first, and the owner and first pointer are stored only after
    /// checking that first does not lie beyond last.
    /// </summary>
    internal static unsafe std.VectorEpIterator* VectorBeginIterator(VectorEp* vector, std.VectorEpIterator* iterator)
    {
        int* first = (int*)(*(int*)((long)vector + 4L));
        *(int*)iterator = 0;
        if ((uint)first > (uint)(*(int*)((long)vector + 8L)))
        {
            _invalid_parameter_noinfo();
        }
        *(int*)iterator = (int)vector;
        *(int*)((long)iterator + 4L) = (int)first;
        return iterator;
    }

    /// <summary>
    /// Mirrors the begin iterator, but points at last, after the same order check.
    /// </summary>
    internal static unsafe std.VectorEpIterator* VectorEndIterator(VectorEp* vector, std.VectorEpIterator* iterator)
    {
        int* last = (int*)(*(int*)((long)vector + 8L));
        *(int*)iterator = 0;
        if ((uint)(*(int*)((long)vector + 4L)) > (uint)last)
        {
            _invalid_parameter_noinfo();
        }
        *(int*)iterator = (int)vector;
        *(int*)((long)iterator + 4L) = (int)last;
        return iterator;
    }

    /// <summary>
    /// The element count is (last - first) &gt;&gt; 2 for 4-byte elements. For example, first
    /// 0x1000 and last 0x100C give 3 elements: position 2 returns 0x1008, while position 3, or an
    /// empty vector, calls _invalid_parameter_noinfo.
    /// </summary>
    internal static unsafe int* GetElementPointer(VectorEp* vector, uint _Pos)
    {
        uint first = *(uint*)((long)vector + 4L);
        if (first == 0 || _Pos >= (uint)(*(int*)((long)vector + 8L) - (int)first >> 2))
        {
            _invalid_parameter_noinfo();
        }
        return (int*)((int)(_Pos * 4u) + *(int*)((long)vector + 4L));
    }

    /// <summary>
    /// Raises a COM error instead of returning a null Document pointer.
    /// </summary>
    internal static unsafe Document* GetDocumentOrThrow(DocumentHandle* handle)
    {
        if (*(int*)handle == 0)
        {
            _com_issue_error(-2147467261);
        }
        return (Document*)(*(int*)handle);
    }

    /// <summary>
    /// Any nonzero second argument raises a COM error. Otherwise it reports whether the handle
    /// holds no Document.
    /// </summary>
    internal static unsafe bool IsNullDocumentHandle(DocumentHandle* handle, int @null)
    {
        if (@null != 0)
        {
            _com_issue_error(-2147467261);
        }
        return *(int*)handle == 0;
    }

    /// <summary>
    /// Allocates a GCHandle with no target and stores it in the slot. SetStringHandleValue and
    /// GetStringHandleValue then work through this handle until FreeStringHandle releases it.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe IntPtrSlot* AllocStringHandle(IntPtrSlot* slot)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)slot = (int)handle.ToPointer();
        return slot;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeStringHandle(IntPtrSlot* slot)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)slot);
        gcHandle.Free();
        *(int*)slot = 0;
    }

    [DebuggerStepThrough]
    internal static unsafe IntPtrSlot* SetStringHandleValue(IntPtrSlot* slot, string value)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)slot);
        gcHandle.Target = value;
        return slot;
    }

    /// <summary>
    /// Reads the handle target as a string, which yields null when no value has been set.
    /// </summary>
    internal static unsafe string GetStringHandleValue(IntPtrSlot* slot)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)slot);
        return (string)gcHandle.Target;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeSignInHandle(SignInHandle* handle)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)handle);
        gcHandle.Free();
        *(int*)handle = 0;
    }

    /// <summary>
    /// Every service call in this file obtains the SignInUtil through this method, using the handle
    /// at tool+104.
    /// </summary>
    internal static unsafe SignInUtil GetSignInUtil(SignInHandle* handle)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)handle);
        return (SignInUtil)gcHandle.Target;
    }

    /// <summary>
    /// Same layout as MakeBeginIterator: the container goes at +0 and the node copied from tree+4
    /// goes at +4.
    /// </summary>
    internal static unsafe SetDs.iterator* MakeDsBeginIterator(SetDs* tree, SetDs.iterator* iterator)
    {
        *(int*)((long)iterator + 4L) = *(int*)((long)tree + 4L);
        *(int*)iterator = (int)tree;
        return iterator;
    }

    internal static unsafe TreeSetDr.iterator* MakeDrBeginIterator(TreeSetDr* tree, TreeSetDr.iterator* iterator)
    {
        *(int*)((long)iterator + 4L) = *(int*)((long)tree + 4L);
        *(int*)iterator = (int)tree;
        return iterator;
    }

    internal static unsafe SetDt.iterator* MakeDtBeginIterator(SetDt* tree, SetDt.iterator* iterator)
    {
        *(int*)((long)iterator + 4L) = *(int*)((long)tree + 4L);
        *(int*)iterator = (int)tree;
        return iterator;
    }

    internal static unsafe SetDu.iterator* MakeDuBeginIterator(SetDu* tree, SetDu.iterator* iterator)
    {
        *(int*)((long)iterator + 4L) = *(int*)((long)tree + 4L);
        *(int*)iterator = (int)tree;
        return iterator;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeGenericHandle(GenericHandle* handle)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)handle);
        gcHandle.Free();
        *(int*)handle = 0;
    }

    /// <summary>
    /// Raises a COM error instead of returning a null ContentCenter pointer.
    /// </summary>
    internal static unsafe ContentCenter* GetContentCenterOrThrow(ContentCenterHandle* handle)
    {
        if (*(int*)handle == 0)
        {
            _com_issue_error(-2147467261);
        }
        return (ContentCenter*)(*(int*)handle);
    }

    /// <summary>
    /// Deletes the storage only when present and zeroes all three pointers, so a repeated call is
    /// harmless.
    /// </summary>
    internal static unsafe void FreeElBuffer(PointerEl* vector)
    {
        nint storage = *(int*)((long)vector + 4L);
        if (storage != 0)
        {
            delete(storage);
        }
        *(int*)((long)vector + 4L) = 0;
        *(int*)((long)vector + 8L) = 0;
        *(int*)((long)vector + 12L) = 0;
    }

    /// <summary>
    /// Returns 0 for unallocated storage, and otherwise (last - first) / 4. For example, first
    /// 0x2000 and last 0x2010 give 4.
    /// </summary>
    internal static unsafe uint GetElCount(PointerEl* vector)
    {
        uint first = *(uint*)((long)vector + 4L);
        uint result = (first == 0u) ? 0u : (uint)(*(int*)((long)vector + 8L) - (int)first >> 2);
        return result;
    }

    /// <summary>
    /// Like the other checked comparisons, but true means the nodes differ.
    /// </summary>
    internal static unsafe bool DzConstIteratorEquals(TreeSetDz.const_iterator* iterator, TreeSetDz.const_iterator* _Right)
    {
        if (*(int*)iterator == 0 || *(int*)iterator != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        return *(int*)((long)iterator + 4L) != *(int*)((long)_Right + 4L);
    }

    /// <summary>
    /// Delegates entirely to ReleaseHandleBuffer.
    /// </summary>
    internal static unsafe void ClearEyState(HandleVectorEy* vector)
    {
        ReleaseHandleBuffer(vector);
    }

    /// <summary>
    /// Zeroes the same three pointer fields as InitVectorState.
    /// </summary>
    internal static unsafe VectorFb* InitFbState(VectorFb* vector)
    {
        *(int*)((long)vector + 4L) = 0;
        *(int*)((long)vector + 8L) = 0;
        *(int*)((long)vector + 12L) = 0;
        return vector;
    }

    internal static unsafe void ClearFbState(VectorFb* vector)
    {
        FreeFbStorage(vector);
    }

    /// <summary>
    /// Same begin check and layout as VectorBeginIterator, applied to this vector type.
    /// </summary>
    internal static unsafe std.VectorFbIterator* FbBeginIterator(VectorFb* vector, std.VectorFbIterator* iterator)
    {
        int* first = (int*)(*(int*)((long)vector + 4L));
        *(int*)iterator = 0;
        if ((uint)first > (uint)(*(int*)((long)vector + 8L)))
        {
            _invalid_parameter_noinfo();
        }
        *(int*)iterator = (int)vector;
        *(int*)((long)iterator + 4L) = (int)first;
        return iterator;
    }

    internal static unsafe std.VectorFbIterator* FbEndIterator(VectorFb* vector, std.VectorFbIterator* iterator)
    {
        int* last = (int*)(*(int*)((long)vector + 8L));
        *(int*)iterator = 0;
        if ((uint)(*(int*)((long)vector + 4L)) > (uint)last)
        {
            _invalid_parameter_noinfo();
        }
        *(int*)iterator = (int)vector;
        *(int*)((long)iterator + 4L) = (int)last;
        return iterator;
    }

    /// <summary>
    /// Produces an iterator with no container and no node.
    /// </summary>
    internal static unsafe std.VectorFbIterator* InitFbIteratorState(std.VectorFbIterator* iterator)
    {
        *(int*)iterator = 0;
        *(int*)((long)iterator + 4L) = 0;
        return iterator;
    }

    internal static unsafe bool FcIteratorEquals(std.fc* iterator, std.fc* _Right)
    {
        if (*(int*)iterator == 0 || *(int*)iterator != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        return *(int*)((long)iterator + 4L) != *(int*)((long)_Right + 4L);
    }

    /// <summary>
    /// Advances through the const-iterator view and returns the same iterator, so calls can be
    /// chained.
    /// </summary>
    internal static unsafe TreeSetDr.iterator* AdvanceDrIterator(TreeSetDr.iterator* iterator)
    {
        IncrementDrIterator((TreeSetDr.const_iterator*)iterator);
        return iterator;
    }

    /// <summary>
    /// Unlike ConstIteratorEquals, returns true when both iterators point at the same node.
    /// </summary>
    internal static unsafe bool DrConstIteratorEquals(TreeSetDr.const_iterator* iterator, TreeSetDr.const_iterator* _Right)
    {
        if (*(int*)iterator == 0 || *(int*)iterator != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        return *(int*)((long)iterator + 4L) == *(int*)((long)_Right + 4L);
    }

    internal static unsafe SetDw.iterator* MakeDwBeginIterator(SetDw* tree, SetDw.iterator* iterator)
    {
        *(int*)((long)iterator + 4L) = *(int*)((long)tree + 4L);
        *(int*)iterator = (int)tree;
        return iterator;
    }

    /// <summary>
    /// True means both iterators point at the same node, after the same container check.
    /// </summary>
    internal static unsafe bool DuConstIteratorEquals(SetDu.const_iterator* iterator, SetDu.const_iterator* _Right)
    {
        if (*(int*)iterator == 0 || *(int*)iterator != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        return *(int*)((long)iterator + 4L) == *(int*)((long)_Right + 4L);
    }

    /// <summary>
    /// Each of these node-value clears releases the value's native string block.
    /// </summary>
    internal static unsafe void ClearFdState(NodeValueFd* value)
    {
        ReleaseString((NativeBlock*)value);
    }

    internal static unsafe void ClearFaState(NodeValueFa* value)
    {
        ReleaseString((NativeBlock*)value);
    }

    internal static unsafe void ClearFfState(NodeValueFf* value)
    {
        ReleaseString((NativeBlock*)value);
    }

    /// <summary>
    /// Writes the key pointer into slot nIndex of the key array (base at +0, 4-byte slots) and the
    /// value pointer into the same slot of the value array. A null slot address skips the copy. If
    /// a copy throws, the finally block deletes that slot.
    /// </summary>
    internal static unsafe void SetKeyValueAt(ATL.CSimpleMap* map, int nIndex, char** key, char** val)
    {
        ATL.CSimpleMap.Wrapper* keySlot = (ATL.CSimpleMap.Wrapper*)(nIndex * 4 + *(int*)map);
        bool keyConstructed = false;
        try
        {
            if (keySlot != null)
            {
                *(int*)keySlot = *(int*)key;
            }
            keyConstructed = true;
        }
        finally
        {
            if (!keyConstructed)
            {
                delete(keySlot, (char**)(*(int*)map + nIndex * 4));
            }
        }
        // The value pointer goes into the value array at +4 at the same index, keeping the two
        // arrays parallel.
        ATL.CSimpleMap.Wrapper* valueSlot = (ATL.CSimpleMap.Wrapper*)(*(int*)((long)map + 4L) + nIndex * 4);
        bool valueConstructed = false;
        try
        {
            if (valueSlot != null)
            {
                *(int*)valueSlot = *(int*)val;
            }
            valueConstructed = true;
        }
        finally
        {
            if (!valueConstructed)
            {
                delete(valueSlot, (char**)(*(int*)((long)map + 4L) + nIndex * 4));
            }
        }
    }

    /// <summary>
    /// Frees the stored pointer unconditionally. ReleaseWideBufferIfHeap calls this only when the
    /// pointer is not the inline storage, which must never be freed.
    /// </summary>
    internal static unsafe void FreeWideBuffer(WideTempBuffer* buffer)
    {
        free(*(int*)buffer);
    }

    /// <summary>
    /// Frees the stored pointer unconditionally. ReleaseSmallWideBufferIfHeap calls this only when
    /// the pointer is not the inline storage at +4.
    /// </summary>
    internal static unsafe void FreeSmallWideBuffer(SmallWideTempBuffer* buffer)
    {
        free(*(int*)buffer);
    }

    /// <summary>
    /// Frees the stored pointer unconditionally. ReleaseByteBufferIfHeap calls this only when the
    /// pointer is not the inline storage at +4.
    /// </summary>
    internal static unsafe void FreeByteBuffer(ByteTempBuffer* buffer)
    {
        free(*(int*)buffer);
    }

    /// <summary>
    /// Reinterprets the node pointer as a pointer to a node pointer without changing the address.
    /// </summary>
    internal static unsafe std.fk._Node** CastNodeHandle(std.fk._Node* _Pnode)
    {
        return ((std.fk._Node**)_Pnode);
    }
}
