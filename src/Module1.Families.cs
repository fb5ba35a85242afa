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
    internal static unsafe void SyncDerivedFamilyLink(C4UpdateTool* p, NativeBlock* famGuid, NativeBlock* libGuid, NativeBlock* familyDisplName, NativeBlock* stdFamGUID, NativeBlock* srcLibID)
    {
        try
        {
            string a;
            string b;
            string text = ResolveLibraryId(p, libGuid);
            b = new string(GetStringChars((StringData*)famGuid));
            a = new string(GetStringChars((StringData*)stdFamGUID));
            // A malformed standard family GUID throws here, inside the try, so it is reported as
            // message 13047 like any service failure.
            Guid guid = new Guid(a);
            // The slot at p+104 holds a GCHandle to the SignInUtil. It is reinterpreted as a
            // ServiceHost* so that GetSignInUtil can read the handle from it.
            C4UpdateTool* ptr = (C4UpdateTool*)((long)p + 104L);
            // The source version is looked up anonymously in the source library, while the link
            // itself is written with the signed-in security context.
            Guid objectVersion = ContentServiceMethods.GetObjectVersion(GetSignInUtil((ServiceHost*)ptr).GetAnonymousSecurityContext(), ResolveLibraryId(p, srcLibID), guid, "http://www.autodesk.com/msd/plm/schema/library", "Family");
            ContentServiceMethods.UpdateDerivedFamilyLink(GetSignInUtil((ServiceHost*)ptr).GetSecurityContext(), text, b, (long)aiy(p, srcLibID), objectVersion.ToString(), true);
            if (!bby((StringData*)familyDisplName))
            {
                ForwardDeltaLogMessage(p, 13046u, familyDisplName);
            }
        }
        catch (Exception)
        {
            if (!bby((StringData*)familyDisplName))
            {
                ForwardDeltaAuditMessage(p, 13047u, familyDisplName);
            }
        }
    }

    internal static unsafe void SetHealthStatus(C4UpdateTool* p, Package package, NativeBlock* strFamilyName, int iHealthStatus, Package standardFamPackage)
    {
        try
        {
            if (package != null)
            {
                XmlDocument xmlDocument = null;
                // Only the first object and its first object type are consulted. Any exception,
                // including one from this indexing, ends in audit message 13049.
                PackagePacket packet = package.Objects[0].ObjectTypes[0].GetPacket("HealthStatus", "http://www.autodesk.com/msd/plm/schema/library");
                XmlElement xmlElement;
                if (packet == null)
                {
                    // With no existing packet, a fresh document is built with a utf-16 declaration
                    // and an empty HealthStatus root, and it is passed to UpdatePacket.
                    xmlDocument = new XmlDocument();
                    XmlProcessingInstruction node = xmlDocument.CreateProcessingInstruction("xml", "version='1.0' encoding='utf-16'");
                    xmlDocument.AppendChild(node);
                    xmlElement = xmlDocument.CreateElement("HealthStatus");
                    xmlDocument.AppendChild(xmlElement);
                }
                else
                {
                    xmlDocument = packet.Data.GetDataXML();
                    xmlElement = xmlDocument.DocumentElement;
                }
                if (xmlElement != null)
                {
                    // The status is stored as lowercase hex without a prefix: 10 becomes "a", 255
                    // becomes "ff", and -1 becomes "ffffffff".
                    xmlElement.SetAttribute("Value", Convert.ToString(iHealthStatus, 16));
                    DeltaPublisher.UpdatePacket(ref package, "HealthStatus", (string)null, xmlDocument);
                    ForwardDeltaLogMessage(p, 13048u, strFamilyName);
                }
            }
        }
        catch (Exception)
        {
            ForwardDeltaAuditMessage(p, 13049u, strFamilyName);
        }
    }

    internal static unsafe bool TryImportFamilyTemplates(C4UpdateTool* p, Package package, ref XmlDocument newFamilyXML)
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
        // The out document is assigned before the null checks, so the caller holds it even when
        // the method returns false.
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
        ArrayList arrayList = null;
        packageObjectType.GetPackets("Template", "http://www.autodesk.com/msd/plm/schema/library", out arrayList);
        for (int i = 0; i < arrayList.Count; i++)
        {
            PackagePacket packagePacket = (PackagePacket)arrayList[i];
            string packetIndex = packagePacket.PacketIndex;
            // The split is at the last dot: "Bolt.M6.ipt" gives the name "Bolt.M6" and the format
            // ".ipt", and the format keeps its leading dot.
            int num = packetIndex.LastIndexOf('.');
            string pke;
            string value;
            if (-1 != num)
            {
                pke = packetIndex.Substring(0, num);
                value = packetIndex.Substring(num);
            }
            else
            {
                pke = packetIndex;
                // With no dot in the index, the packet's data format supplies the extension, for
                // example "Bolt" with format "ipt" gives ".ipt".
                value = "." + packagePacket.Data.Format;
            }
            StringBuilder stringBuilder = new StringBuilder();
            // XPath 1.0 has no lower-case function, so translate folds only the ASCII letters of
            // @Name to compare it with the lowercased packet name.
            string text = "'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'";
            string text2 = pke.ToLower();
            stringBuilder.AppendFormat("//FamilyTemplates/FamilyTemplate[translate(@Name,{0})='{1}']", text, text2);
            XmlNode xmlNode = null;
            bool retryWithDoubleQuotes = false;
            try
            {
                // A name containing an apostrophe ends the single-quoted literal early, so
                // SelectSingleNode throws and the query is retried with double quotes.
                xmlNode = documentElement.SelectSingleNode(stringBuilder.ToString());
            }
            catch (Exception)
            {
                xmlNode = null;
                retryWithDoubleQuotes = true;
            }
            if (retryWithDoubleQuotes)
            {
                StringBuilder stringBuilder2 = new StringBuilder();
                stringBuilder2.AppendFormat("//FamilyTemplates/FamilyTemplate[translate(@Name,{0})=\"{1}\"]", text, text2);
                try
                {
                    // A name holding both quote kinds fails both queries, and that template is
                    // skipped without an error.
                    xmlNode = documentElement.SelectSingleNode(stringBuilder2.ToString());
                }
                catch (Exception)
                {
                    xmlNode = null;
                }
            }
            if (null != xmlNode)
            {
                // The attribute comes from newFamilyXML, which is the same document as
                // documentElement. SetNamedItem replaces any existing Format attribute.
                XmlAttribute xmlAttribute = newFamilyXML.CreateAttribute("Format");
                xmlAttribute.Value = value;
                xmlNode.Attributes.SetNamedItem(xmlAttribute);
            }
        }
        // All packets are scanned, and only those whose aspect is exactly "FamilyStrings"
        // (case-sensitive) are merged.
        ArrayList packetsRef = packageObjectType.PacketsRef;
        int count = packetsRef.Count;
        int num2 = 0;
        if (0 < count)
        {
            do
            {
                PackagePacket packagePacket2 = (PackagePacket)packetsRef[num2];
                if (string.Compare(packagePacket2.PacketAspect, "FamilyStrings", false) == 0)
                {
                    XmlDocument dataXML2 = packagePacket2.Data.GetDataXML();
                    if (dataXML2 != null)
                    {
                        XmlElement documentElement2 = dataXML2.DocumentElement;
                        if (documentElement2 != null)
                        {
                            // Nodes from another XmlDocument cannot be appended directly, so each
                            // FamilyStrings root is imported deep and then appended under the
                            // family root, in packet order.
                            XmlNode newChild = newFamilyXML.ImportNode(documentElement2, deep: true);
                            if (newChild != null)
                            {
                                documentElement.AppendChild(newChild);
                            }
                        }
                    }
                }
                num2++;
            }
            while (num2 < count);
        }
        return true;
    }

    internal static unsafe void UpdatePacketFromNode(C4UpdateTool* p, Package package, string aspectName, string attrName, XmlNode node)
    {
        XmlDocument xmlDocument = new XmlDocument();
        // The copy goes into a new standalone document. The id is read from the original node,
        // which must be an XmlElement or the cast below throws.
        XmlNode node2 = xmlDocument.ImportNode(node, deep: true);
        xmlDocument.AppendChild(node2);
        XmlElement xmlElement = (XmlElement)node;
        string id;
        if (attrName != (string)null)
        {
            // GetAttribute returns an empty string, not null, when the attribute is missing, so
            // UpdatePacket then gets "" as the id.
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
    internal static unsafe string ResolveLibraryId(C4UpdateTool* p, NativeBlock* libID)
    {
        // The SignInUtil handle at p+104 and the table at p+176 are the same ones every other
        // library lookup in this class uses.
        IntPtr value = new IntPtr(*(int*)((long)p + 104L));
        GCHandle gCHandle = (GCHandle)value;
        return aix((SignInUtil)gCHandle.Target, libID, (std.eg*)((long)p + 176L), KnowledgeLibraryServiceMethods.CurrentPartitionId);
    }

    internal static unsafe Package GetFamilyPackage(C4UpdateTool* p, NativeBlock* famID, NativeBlock* libraryID)
    {
        Package package = null;
        string str = new string(GetStringChars((StringData*)famID));
        // A bad family GUID throws outside the try and reaches the caller, while service errors
        // return null.
        Guid guid = new Guid(str);
        try
        {
            C4UpdateTool* ptr = (C4UpdateTool*)((long)p + 104L);
            package = PackageMarshaler.FromProxyObject(ContentServiceMethods.GetAllObjectData(GetSignInUtil((ServiceHost*)ptr).GetAnonymousSecurityContext(), ResolveLibraryId(p, libraryID), guid, "http://www.autodesk.com/msd/plm/schema/library", "Family", (string[][])null));
            return package;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static unsafe void PublishFamilyPackage(C4UpdateTool* p, NativeBlock* libName, Package famPackage)
    {
        // The slot at p+192 holds a GCHandle whose target is the association GUID string that the
        // package is published under.
        IntPtr value = new IntPtr(*(int*)((long)p + 192L));
        GCHandle gCHandle = (GCHandle)value;
        string associationGUID = (string)gCHandle.Target;
        IntPtr value2 = new IntPtr(*(int*)((long)p + 104L));
        gCHandle = (GCHandle)value2;
        string libInternalID = aix((SignInUtil)gCHandle.Target, libName, (std.eg*)((long)p + 176L), KnowledgeLibraryServiceMethods.CurrentPartitionId);
        IntPtr value3 = new IntPtr(*(int*)((long)p + 104L));
        gCHandle = (GCHandle)value3;
        ContentServiceMethods.PublishPackage(((SignInUtil)gCHandle.Target).GetSecurityContext(), libInternalID, associationGUID, PackageMarshaler.ToProxyObject(famPackage));
    }

    internal static unsafe LibraryInfo GetLibraryInfo(C4UpdateTool* p, NativeBlock* libID)
    {
        C4UpdateTool* ptr = (C4UpdateTool*)((long)p + 104L);
        IntPtr value = new IntPtr(*(int*)ptr);
        GCHandle gCHandle = (GCHandle)value;
        string text = aix((SignInUtil)gCHandle.Target, libID, (std.eg*)((long)p + 176L), KnowledgeLibraryServiceMethods.CurrentPartitionId);
        // A library that cannot be resolved returns null without calling the service.
        if (text == null)
        {
            return null;
        }
        LibraryInfo result;
        try
        {
            result = ContentServiceMethods.GetLibraryInfo(GetSignInUtil((ServiceHost*)ptr).GetAnonymousSecurityContext(), text);
            return result;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static unsafe void ClearFamilyFlag(C4UpdateTool* p, NativeBlock* famID)
    {
        // Only bit 0x4 is cleared, and all other bits are kept: 0x7 is written back as 0x3 (num &
        // -5 equals num & ~4). Nothing is written when the bit is already clear.
        uint num = aim(p, famID);
        if ((num & 4) != 0)
        {
            *(int*)acf((std.au*)((long)p + 132L), famID) = (int)num & -5;
        }
    }

    /// <summary>
    /// No try/catch: parse errors from the family GUID and service errors propagate to the caller.
    /// </summary>
    internal static unsafe void DeleteDerivedFamilyLink(C4UpdateTool* p, NativeBlock* libraryId, NativeBlock* famID)
    {
        C4UpdateTool* ptr = (C4UpdateTool*)((long)p + 104L);
        IntPtr value = new IntPtr(*(int*)ptr);
        GCHandle gCHandle = (GCHandle)value;
        SecurityContext securityContext = ((SignInUtil)gCHandle.Target).GetSecurityContext();
        string str = new string(GetStringChars((StringData*)famID));
        Guid guid = new Guid(str);
        IntPtr value2 = new IntPtr(*(int*)((long)p + 104L));
        gCHandle = (GCHandle)value2;
        string text = aix((SignInUtil)gCHandle.Target, libraryId, (std.eg*)((long)p + 176L), KnowledgeLibraryServiceMethods.CurrentPartitionId);
        ContentServiceMethods.DeleteDerivedFamilyLink(securityContext, text, guid);
    }

    /// <summary>
    /// This removes every direct child element whose name differs from the string at p+32. It also
    /// removes matching children whose sub-node (XPath at p+40) has an attribute (name at p+36)
    /// equal to none of the six accepted strings at p+44..p+64. Children without that sub-node are
    /// kept.
    /// </summary>
    internal static unsafe void StripUnmatchedParameters(C4RestoreDeltas* p, PackageObjectType objType)
    {
        PackagePacket famParamsDataTypePacket = DeltaUtils.GetFamParamsDataTypePacket(objType);
        string initialData = famParamsDataTypePacket.Data.GetXMLString();
        string expected = null;
        XMLDeltaGenerator.PurgeDefaultNamespace(ref initialData, ref expected);
        XmlDocument xmlDocument = new XmlDocument();
        // With no resolver, external DTDs and entities in the packet XML are not fetched while
        // loading.
        xmlDocument.XmlResolver = null;
        xmlDocument.LoadXml(initialData);
        XmlElement documentElement = xmlDocument.DocumentElement;
        ArrayList arrayList = new ArrayList();
        for (XmlNode firstChild = documentElement.FirstChild; firstChild != null; firstChild = firstChild.NextSibling)
        {
            if (firstChild.NodeType != XmlNodeType.Element)
            {
                continue;
            }
            IntPtr value = new IntPtr(*(int*)((long)p + 32L));
            GCHandle gCHandle = (GCHandle)value;
            if (firstChild.Name != (string)gCHandle.Target)
            {
                arrayList.Add(firstChild);
                continue;
            }
            value = new IntPtr(*(int*)((long)p + 40L));
            gCHandle = (GCHandle)value;
            // The cast below throws if this XPath selects anything other than an element.
            XmlNode xmlNode = firstChild.SelectSingleNode((string)gCHandle.Target);
            if (xmlNode == null)
            {
                continue;
            }
            value = new IntPtr(*(int*)((long)p + 36L));
            gCHandle = (GCHandle)value;
            string attribute = ((XmlElement)xmlNode).GetAttribute((string)gCHandle.Target);
            value = new IntPtr(*(int*)((long)p + 44L));
            gCHandle = (GCHandle)value;
            if (attribute == (string)gCHandle.Target)
            {
                continue;
            }
            value = new IntPtr(*(int*)((long)p + 48L));
            gCHandle = (GCHandle)value;
            if (attribute == (string)gCHandle.Target)
            {
                continue;
            }
            value = new IntPtr(*(int*)((long)p + 52L));
            gCHandle = (GCHandle)value;
            if (!(attribute == (string)gCHandle.Target) && !(attribute == GetStringHandleValue((IntPtrSlot*)((long)p + 56L))) && !(attribute == GetStringHandleValue((IntPtrSlot*)((long)p + 60L))) && !(attribute == GetStringHandleValue((IntPtrSlot*)((long)p + 64L))))
            {
                arrayList.Add(firstChild);
            }
        }
        // Removal waits until the walk is finished, because removing a node during the
        // FirstChild/NextSibling walk would cut the walk off at that node.
        IEnumerator enumerator = arrayList.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                XmlNode oldChild = (XmlNode)enumerator.Current;
                documentElement.RemoveChild(oldChild);
            }
        }
        finally
        {
            IDisposable disposable = enumerator as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
        // The packet is only rewritten when the whole pass completes; an exception leaves the
        // packet data unchanged.
        famParamsDataTypePacket.Data.SetDataXML(xmlDocument);
    }

    internal static unsafe int InvokeDocumentMethod(Document* p)
    {
        // Returns the HRESULT of the IDispatch call with the given dispatch id and no arguments.
        return _com_dispatch_raw_method((IDispatch*)p, 50332169, 1, 0, 0, 0);
    }

    internal static unsafe void ReleaseKeyValueBuffers(ATL.ax* p)
    {
        // Both arrays are freed and their pointers and the count at p+8 are zeroed, so a second
        // call frees nothing.
        nint num = *(int*)p;
        if ((uint)num != 0)
        {
            free(num);
            *(int*)p = 0;
        }
        nint num2 = *(int*)((long)p + 4L);
        if ((uint)num2 != 0)
        {
            free(num2);
            *(int*)((long)p + 4L) = 0;
        }
        *(int*)((long)p + 8L) = 0;
    }

    internal static unsafe int GrowKeyValueTable(ATL.ax* p, char** key, char** val)
    {
        // Each table grows by one 4-byte entry: with count 3, both arrays become 4 entries (16
        // bytes).
        char** ptr = (char**)_recalloc(*(int*)p, (uint)(*(int*)((long)p + 8L) + 1), 4u);
        if (ptr == null)
        {
            return 0;
        }
        *(int*)p = (int)ptr;
        char** ptr2 = (char**)_recalloc(*(int*)((long)p + 4L), (uint)(*(int*)((long)p + 8L) + 1), 4u);
        if (ptr2 == null)
        {
            // On failure the count is unchanged, but the key array may already have been enlarged
            // by the first _recalloc.
            return 0;
        }
        *(int*)((long)p + 4L) = (int)ptr2;
        // The new pair is stored at the old count index before the count is incremented.
        SetKeyValueAt(p, *(int*)((long)p + 8L), key, val);
        *(int*)((long)p + 8L) = *(int*)((long)p + 8L) + 1;
        return 1;
    }

    internal static unsafe void ReleaseBlockBuffer(ATL.az* p)
    {
        bct(*(int*)p);
        *(int*)p = 0;
    }

    internal static unsafe void ReleaseWideBufferIfHeap(WideStringBufferBa* p)
    {
        // The inline buffer starts at p+4, and only a pointer elsewhere came from the heap and is
        // freed.
        if (*(int*)p != (int)p + 4)
        {
            FreeWideBuffer(p);
        }
    }

    internal static unsafe char* AllocateWideBuffer(WideStringBufferBa* p, uint nElements)
    {
        uint dwBytes = 0u;
        // The byte size is computed in 64 bits so that nElements*2 cannot wrap. A size above
        // uint.MaxValue throws through ThrowOnHResult.
        ulong num = nElements * 2ul;
        if (num <= uint.MaxValue)
        {
            dwBytes = (uint)num;
        }
        else
        {
            ThrowOnHResult(-2147024809);
        }
        // Up to 1024 bytes (512 chars) use the inline storage: 500 elements are 1000 bytes and
        // stay inline, while 600 elements are 1200 bytes and go to the heap.
        if (dwBytes > 1024)
        {
            AllocateWideBuffer2(p, dwBytes);
        }
        else
        {
            *(int*)p = (int)((long)p + 4L);
        }
        return (char*)(*(int*)p);
    }

    internal static unsafe void ReleaseNarrowBufferIfHeap(WideStringBufferBb* p)
    {
        if (*(int*)p != (int)p + 4)
        {
            FreeNarrowBuffer(p);
        }
    }

    internal static unsafe char* AllocateNarrowBuffer(WideStringBufferBb* p, uint nElements)
    {
        uint dwBytes = 0u;
        ulong num = nElements * 2ul;
        if (num <= uint.MaxValue)
        {
            dwBytes = (uint)num;
        }
        else
        {
            ThrowOnHResult(-2147024809);
        }
        // The inline limit here is 256 bytes: 100 elements (200 bytes) stay inline, and 200
        // elements (400 bytes) go to the heap.
        if (dwBytes > 256)
        {
            AllocateWideBufferB(p, dwBytes);
        }
        else
        {
            *(int*)p = (int)((long)p + 4L);
        }
        return (char*)(*(int*)p);
    }

    internal static unsafe void ReleaseByteBufferIfHeap(ByteBufferBc* p)
    {
        if (*(int*)p != (int)p + 4)
        {
            FreeByteBuffer(p);
        }
    }

    internal static unsafe byte* AllocateByteBuffer(ByteBufferBc* p, uint nElements)
    {
        uint dwBytes = 0u;
        ulong num = nElements;
        if (num <= uint.MaxValue)
        {
            dwBytes = (uint)num;
        }
        else
        {
            ThrowOnHResult(-2147024809);
        }
        // Elements are single bytes: 256 stay inline and 257 go to the heap.
        if (dwBytes > 256)
        {
            AllocateByteBuffer2(p, dwBytes);
        }
        else
        {
            *(int*)p = (int)((long)p + 4L);
        }
        return (byte*)(*(int*)p);
    }

    internal static unsafe Application* GetApplicationOrThrow(ApplicationHandle* p)
    {
        // A null interface pointer raises a COM error instead of being returned.
        if (*(int*)p == 0)
        {
            _com_issue_error(-2147467261);
        }
        return (Application*)(*(int*)p);
    }

    /// <summary>
    /// The iterator records its owning container and the node stored at p+4.
    /// </summary>
    internal static unsafe TreeHeadDx.iterator* MakeBeginIterator(TreeHeadDx* p, TreeHeadDx.iterator* s)
    {
        *(int*)((long)s + 4L) = *(int*)((long)p + 4L);
        *(int*)s = (int)p;
        return s;
    }

    internal static unsafe bool ConstIteratorEquals(TreeHeadDx.const_iterator* p, TreeHeadDx.const_iterator* _Right)
    {
        // Iterators with no container, or from different containers, go to
        // _invalid_parameter_noinfo before being compared.
        if (*(int*)p == 0 || *(int*)p != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        // Returns true when the node positions differ, so this is an inequality test.
        // DrConstIteratorEquals and DuConstIteratorEquals return equality.
        return ((*(int*)((long)p + 4L) == *(int*)((long)_Right + 4L)) ? 1u : 0u) == 0;
    }

    internal static unsafe VectorEp* InitVectorState(VectorEp* p)
    {
        *(int*)((long)p + 4L) = 0;
        *(int*)((long)p + 8L) = 0;
        *(int*)((long)p + 12L) = 0;
        return p;
    }

    internal static unsafe void FreeVectorStorage(VectorEp* p)
    {
        nint num = *(int*)((long)p + 4L);
        if ((uint)num != 0)
        {
            delete(num);
        }
        *(int*)((long)p + 4L) = 0;
        *(int*)((long)p + 8L) = 0;
        *(int*)((long)p + 12L) = 0;
    }

    internal static unsafe std.dp* VectorBeginIterator(VectorEp* p, std.dp* s)
    {
        int* ptr = (int*)(*(int*)((long)p + 4L));
        *(int*)s = 0;
        // A begin pointer past the end pointer is flagged as an invalid parameter.
        if ((uint)ptr > (uint)(*(int*)((long)p + 8L)))
        {
            _invalid_parameter_noinfo();
        }
        *(int*)s = (int)p;
        *(int*)((long)s + 4L) = (int)ptr;
        return s;
    }

    internal static unsafe std.dp* VectorEndIterator(VectorEp* p, std.dp* s)
    {
        int* ptr = (int*)(*(int*)((long)p + 8L));
        *(int*)s = 0;
        if ((uint)(*(int*)((long)p + 4L)) > (uint)ptr)
        {
            _invalid_parameter_noinfo();
        }
        *(int*)s = (int)p;
        *(int*)((long)s + 4L) = (int)ptr;
        return s;
    }

    internal static unsafe int* GetElementPointer(VectorEp* p, uint _Pos)
    {
        uint num = *(uint*)((long)p + 4L);
        // Elements are 4 bytes, so the count is (end - begin) >> 2: begin 0x1000 and end 0x1010
        // give 4 elements, so position 4 is rejected. With no storage, every position is rejected.
        if (num == 0 || _Pos >= (uint)(*(int*)((long)p + 8L) - (int)num >> 2))
        {
            _invalid_parameter_noinfo();
        }
        return (int*)((int)(_Pos * 4u) + *(int*)((long)p + 4L));
    }

    internal static unsafe Document* GetDocumentOrThrow(DocumentHandle* p)
    {
        if (*(int*)p == 0)
        {
            _com_issue_error(-2147467261);
        }
        return (Document*)(*(int*)p);
    }

    internal static unsafe bool IsNullDocumentHandle(DocumentHandle* p, int @null)
    {
        // Any nonzero argument raises a COM error before the handle is tested.
        if (@null != 0)
        {
            _com_issue_error(-2147467261);
        }
        return ((*(int*)p == 0) ? 1u : 0u) != 0;
    }

    [DebuggerStepThrough]
    internal static unsafe IntPtrSlot* AllocStringHandle(IntPtrSlot* p)
    {
        // The handle starts with a null target. SetStringHandleValue fills it later, and
        // FreeStringHandle must release it.
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)p = (int)handle.ToPointer();
        return p;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeStringHandle(IntPtrSlot* p)
    {
        nint value = new IntPtr(*(int*)p);
        GCHandle gCHandle = (GCHandle)value;
        // The slot is zeroed after Free so the released handle value is not kept.
        gCHandle.Free();
        *(int*)p = 0;
    }

    [DebuggerStepThrough]
    internal static unsafe IntPtrSlot* SetStringHandleValue(IntPtrSlot* p, string t)
    {
        nint value = new IntPtr(*(int*)p);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = t;
        return p;
    }

    internal static unsafe string GetStringHandleValue(IntPtrSlot* p)
    {
        nint value = new IntPtr(*(int*)p);
        GCHandle gCHandle = (GCHandle)value;
        return (string)gCHandle.Target;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeSignInHandle(ServiceHost* p)
    {
        nint value = new IntPtr(*(int*)p);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(int*)p = 0;
    }

    internal static unsafe SignInUtil GetSignInUtil(ServiceHost* p)
    {
        nint value = new IntPtr(*(int*)p);
        GCHandle gCHandle = (GCHandle)value;
        return (SignInUtil)gCHandle.Target;
    }

    internal static unsafe SetDs.iterator* MakeDsBeginIterator(SetDs* p, SetDs.iterator* s)
    {
        *(int*)((long)s + 4L) = *(int*)((long)p + 4L);
        *(int*)s = (int)p;
        return s;
    }

    internal static unsafe TreeSetDr.iterator* MakeDrBeginIterator(TreeSetDr* p, TreeSetDr.iterator* s)
    {
        *(int*)((long)s + 4L) = *(int*)((long)p + 4L);
        *(int*)s = (int)p;
        return s;
    }

    internal static unsafe SetDt.iterator* MakeDtBeginIterator(SetDt* p, SetDt.iterator* s)
    {
        *(int*)((long)s + 4L) = *(int*)((long)p + 4L);
        *(int*)s = (int)p;
        return s;
    }

    internal static unsafe SetDu.iterator* MakeDuBeginIterator(SetDu* p, SetDu.iterator* s)
    {
        *(int*)((long)s + 4L) = *(int*)((long)p + 4L);
        *(int*)s = (int)p;
        return s;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeGenericHandle(GenericHandle* p)
    {
        nint value = new IntPtr(*(int*)p);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(int*)p = 0;
    }

    internal static unsafe ContentCenter* GetContentCenterOrThrow(ContentCenterHandle* p)
    {
        if (*(int*)p == 0)
        {
            _com_issue_error(-2147467261);
        }
        return (ContentCenter*)(*(int*)p);
    }

    internal static unsafe void FreeElBuffer(PointerEl* p)
    {
        nint num = *(int*)((long)p + 4L);
        if ((uint)num != 0)
        {
            delete(num);
        }
        *(int*)((long)p + 4L) = 0;
        *(int*)((long)p + 8L) = 0;
        *(int*)((long)p + 12L) = 0;
    }

    internal static unsafe uint GetElCount(PointerEl* p)
    {
        uint num = *(uint*)((long)p + 4L);
        // With no storage the count is 0; otherwise it is (end - begin) / 4.
        uint result = (num == 0u) ? 0u : (uint)(*(int*)((long)p + 8L) - (int)num >> 2);
        return result;
    }

    internal static unsafe bool DzConstIteratorEquals(TreeSetDz.const_iterator* p, TreeSetDz.const_iterator* _Right)
    {
        if (*(int*)p == 0 || *(int*)p != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        return ((*(int*)((long)p + 4L) == *(int*)((long)_Right + 4L)) ? 1u : 0u) == 0;
    }

    internal static unsafe void ClearEyState(HandleVectorEy* p)
    {
        ReleaseHandleBuffer(p);
    }

    internal static unsafe VectorFb* InitFbState(VectorFb* p)
    {
        *(int*)((long)p + 4L) = 0;
        *(int*)((long)p + 8L) = 0;
        *(int*)((long)p + 12L) = 0;
        return p;
    }

    internal static unsafe void ClearFbState(VectorFb* p)
    {
        apk(p);
    }

    internal static unsafe std.dq* FbBeginIterator(VectorFb* p, std.dq* s)
    {
        int* ptr = (int*)(*(int*)((long)p + 4L));
        *(int*)s = 0;
        if ((uint)ptr > (uint)(*(int*)((long)p + 8L)))
        {
            _invalid_parameter_noinfo();
        }
        *(int*)s = (int)p;
        *(int*)((long)s + 4L) = (int)ptr;
        return s;
    }

    internal static unsafe std.dq* FbEndIterator(VectorFb* p, std.dq* s)
    {
        int* ptr = (int*)(*(int*)((long)p + 8L));
        *(int*)s = 0;
        if ((uint)(*(int*)((long)p + 4L)) > (uint)ptr)
        {
            _invalid_parameter_noinfo();
        }
        *(int*)s = (int)p;
        *(int*)((long)s + 4L) = (int)ptr;
        return s;
    }

    internal static unsafe std.dq* InitDqState(std.dq* p)
    {
        *(int*)p = 0;
        *(int*)((long)p + 4L) = 0;
        return p;
    }

    internal static unsafe bool FcIteratorEquals(std.fc* p, std.fc* _Right)
    {
        if (*(int*)p == 0 || *(int*)p != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        return ((*(int*)((long)p + 4L) == *(int*)((long)_Right + 4L)) ? 1u : 0u) == 0;
    }

    internal static unsafe TreeSetDr.iterator* AdvanceDrIterator(TreeSetDr.iterator* p)
    {
        asr((TreeSetDr.const_iterator*)p);
        return p;
    }

    internal static unsafe bool DrConstIteratorEquals(TreeSetDr.const_iterator* p, TreeSetDr.const_iterator* _Right)
    {
        if (*(int*)p == 0 || *(int*)p != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        return *(int*)((long)p + 4L) == *(int*)((long)_Right + 4L);
    }

    internal static unsafe SetDw.iterator* MakeDwBeginIterator(SetDw* p, SetDw.iterator* s)
    {
        *(int*)((long)s + 4L) = *(int*)((long)p + 4L);
        *(int*)s = (int)p;
        return s;
    }

    internal static unsafe bool DuConstIteratorEquals(SetDu.const_iterator* p, SetDu.const_iterator* _Right)
    {
        if (*(int*)p == 0 || *(int*)p != *(int*)_Right)
        {
            _invalid_parameter_noinfo();
        }
        return *(int*)((long)p + 4L) == *(int*)((long)_Right + 4L);
    }

    internal static unsafe void ClearFdState(NodeValueFd* p)
    {
        ReleaseString((NativeBlock*)p);
    }

    internal static unsafe void ClearFaState(NodeValueFa* p)
    {
        ReleaseString((NativeBlock*)p);
    }

    internal static unsafe void ClearFfState(NodeValueFf* p)
    {
        ReleaseString((NativeBlock*)p);
    }

    internal static unsafe void SetKeyValueAt(ATL.ax* p, int nIndex, char** key, char** val)
    {
        ATL.ax.ay* ptr = (ATL.ax.ay*)(nIndex * 4 + *(int*)p);
        bool flag = false;
        try
        {
            // Each slot is 4 bytes, and the key pointer goes into the key array at nIndex.
            if (ptr != null)
            {
                *(int*)ptr = *(int*)key;
            }
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                NoOpWithChars(ptr, (char**)(*(int*)p + nIndex * 4));
            }
        }
        // The value pointer goes into the value array at p+4 at the same index, keeping the two
        // arrays parallel.
        ATL.ax.ay* ptr2 = (ATL.ax.ay*)(*(int*)((long)p + 4L) + nIndex * 4);
        bool flag2 = false;
        try
        {
            if (ptr2 != null)
            {
                *(int*)ptr2 = *(int*)val;
            }
            flag2 = true;
        }
        finally
        {
            if (!flag2)
            {
                NoOpWithChars(ptr2, (char**)(*(int*)((long)p + 4L) + nIndex * 4));
            }
        }
    }

    internal static unsafe void FreeWideBuffer(WideStringBufferBa* p)
    {
        nint ptr = *(int*)p;
        free(ptr);
    }

    internal static unsafe void FreeNarrowBuffer(WideStringBufferBb* p)
    {
        nint ptr = *(int*)p;
        free(ptr);
    }

    internal static unsafe void FreeByteBuffer(ByteBufferBc* p)
    {
        nint ptr = *(int*)p;
        free(ptr);
    }

    internal static unsafe std.fk._Node** CastNodeHandle(std.fk._Node* _Pnode)
    {
        return ((std.fk._Node**)_Pnode);
    }
}
