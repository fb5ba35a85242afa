/*
 * Helpers that bridge native and managed code: they turn HRESULT, Win32 and CRT error codes into
 * thrown MFC or COM errors, expose the fields of two red-black tree string sets, manage
 * reference-counted _bstr_t data blocks, wrap registry and CoTaskMem calls, and reach managed
 * objects through GCHandles stored at fixed byte offsets inside native structs. A _bstr_t block
 * starts at count one in one of the Init or Attach methods, may be shared, and is freed only when
 * ReleaseBstrData brings its count to zero. The GCHandle readers depend on the handle slot still
 * holding a live handle, so FreeCategoryHandle has to run after the last read of that wrapper.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static unsafe void delete(void* pointer, void* place)
    {

    }

    /// <summary>
    /// The out-of-memory code is sent to the MFC memory exception. Every other value, including
    /// zero, goes to the OLE exception with hr carried along.
    /// </summary>
    internal static void ThrowOnHResult(int hr)
    {
        if (hr == -0x7ff8fff2)
        {
            AfxThrowMemoryException();
        }

        AfxThrowOleException(hr);
    }
    /// <summary>
    /// Frees only the BSTR that the CComBSTR points to. m_str is not reset afterwards, so the
    /// caller must not use or free it again.
    /// </summary>
    internal static unsafe void FreeComBstr(ATL.CComBSTR* comBstr)
    {
        SysFreeString(comBstr->m_str);
    }
    internal static unsafe void RegisterExitHandler()
    {
        // Registers OnProcessExit to run when the process exits.
        _atexit_m(&OnProcessExit);
    }

    /// <summary>
    /// Replaces each of the nine listed characters with an underscore, working in place, and then
    /// normalizes the string. "a:b?c" becomes "a_b_c" before normalization.
    /// </summary>
    internal static unsafe void SanitizeFileName(
      C4TemplateBackup* backup,
      NativeBlock* str)
    {
        ReplaceChar(str, '?', '_');
        ReplaceChar(str, '\\', '_');
        ReplaceChar(str, '/', '_');
        ReplaceChar(str, '<', '_');
        ReplaceChar(str, '>', '_');
        ReplaceChar(str, ':', '_');
        ReplaceChar(str, '*', '_');
        ReplaceChar(str, '|', '_');
        ReplaceChar(str, '$', '_');
        NormalizeString(str);
    }
    internal static unsafe bool IsPackageFamilyMatch(
      C4TemplateBackup* backup,
      Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package userPackage,
      char* userFamGUID)
    {
        return false;
    }
    /// <summary>
    /// Sets the iterator to the tree's head node and ties it to the tree. It fills in and returns
    /// the caller's iterator and allocates nothing.
    /// </summary>
    internal static unsafe StringTreeSet.iterator* GetStringTreeBegin(StringTreeSet* tree, StringTreeSet.iterator* iterator)
    {
        iterator->_Ptr = tree->_Myhead;
        iterator->_Mycont = tree;
        return iterator;
    }

    /// <summary>
    /// If the iterators have no container or come from different trees, the invalid-parameter
    /// handler is called. If that handler returns, the node pointers are still compared.
    /// </summary>
    internal static unsafe bool StringTreeIteratorEquals(
      StringTreeSet.const_iterator* left,
      StringTreeSet.const_iterator* _Right)
    {
        var container = left->_Mycont;
        if ((container == null) || (container != _Right->_Mycont))
        {
            _invalid_parameter_noinfo();
        }
        return left->_Ptr == _Right->_Ptr;
    }
    internal static unsafe bool WideTreeIteratorEquals(
      WideTreeSet.const_iterator* left,
      WideTreeSet.const_iterator* _Right)
    {
        var container = left->_Mycont;
        if ((container == null) || (container != _Right->_Mycont))
        {
            _invalid_parameter_noinfo();
        }
        return left->_Ptr == _Right->_Ptr;
    }
    /// <summary>
    /// The storage is handed to ReleaseString as a raw block. The layout must match what
    /// ReleaseString expects.
    /// </summary>
    internal static unsafe void DestroyStringStorage(StringStorage* storage)
    {
        ReleaseString((NativeBlock*)storage);
    }
    /// <summary>
    /// Returns true only when the left string sorts strictly before the right one. This is the
    /// strict ordering the string tree uses to place and find keys.
    /// </summary>
    internal static unsafe bool CompareStringLess(
      StringComparer* comparer,
      NativeBlock* _Left,
      NativeBlock* _Right)
    {
        return CompareStrings(_Left, GetStringChars((StringData*)_Right)) < 0;
    }
    /// <summary>
    /// Returns the address of the value stored inside the node, so changes made through it act on
    /// the node itself.
    /// </summary>
    internal static unsafe NativeBlock* GetStringNodeValue(StringTreeTraits._Node* _Pnode)
    {
        return (NativeBlock*)&_Pnode->_Myval;
    }
    internal static unsafe NativeBlock* GetWideNodeValue(WideTreeTraits._Node* _Pnode)
    {
        return (NativeBlock*)&_Pnode->_Myval;
    }
    internal static unsafe WideTreeSet.iterator* GetWideTreeBegin(WideTreeSet* tree, WideTreeSet.iterator* iterator)
    {
        iterator->_Ptr = tree->_Myhead;
        iterator->_Mycont = tree;
        return iterator;
    }
    internal static unsafe StringTreeTraits._Node* GetStringIteratorNode(StringTreeSet.const_iterator* iterator)
    {
        return iterator->_Ptr;
    }
    internal static unsafe WideTreeTraits._Node* GetWideIteratorNode(WideTreeSet.const_iterator* iterator)
    {
        return iterator->_Ptr;
    }

    internal static unsafe sbyte* GetStringNodeIsNilPtr(StringTreeTraits._Node* _Pnode)
    {
        return &_Pnode->_Isnil;
    }
    internal static unsafe StringTreeTraits._Node** GetStringNodeLeftPtr(StringTreeTraits._Node* _Pnode)
    {
        return (StringTreeTraits._Node**)&_Pnode->_Left;
    }
    internal static unsafe StringTreeTraits._Node** GetStringNodeParentPtr(StringTreeTraits._Node* _Pnode)
    {
        return (StringTreeTraits._Node**)&_Pnode->_Parent;
    }
    internal static unsafe StringTreeTraits._Node** GetStringNodeRightPtr(StringTreeTraits._Node* _Pnode)
    {
        return (StringTreeTraits._Node**)&_Pnode->_Right;
    }
    internal static unsafe NativeBlock* GetStringHolderValue(StringHolder* _Val)
    {
        return (NativeBlock*)_Val;
    }
    /// <summary>
    /// Frees one node with delete and does not use count. It must only receive nodes that were
    /// allocated one at a time.
    /// </summary>
    internal static unsafe void DeallocateStringNode(StringTreeAllocator* allocator, StringTreeTraits._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }
    internal static unsafe sbyte* GetWideNodeIsNilPtr(WideTreeTraits._Node* _Pnode)
    {
        return &_Pnode->_Isnil;
    }
    internal static unsafe WideTreeTraits._Node** GetWideNodeLeftPtr(WideTreeTraits._Node* _Pnode)
    {
        return (WideTreeTraits._Node**)&_Pnode->_Left;
    }
    internal static unsafe WideTreeTraits._Node** GetWideNodeParentPtr(WideTreeTraits._Node* _Pnode)
    {
        return (WideTreeTraits._Node**)&_Pnode->_Parent;
    }
    internal static unsafe WideTreeTraits._Node** GetWideNodeRightPtr(WideTreeTraits._Node* _Pnode)
    {
        return (WideTreeTraits._Node**)&_Pnode->_Right;
    }
    internal static unsafe NativeBlock* GetStringStorageValue(StringStorage* _Val)
    {
        return (NativeBlock*)_Val;
    }
    internal static unsafe void DeallocateWideNode(WideTreeAllocator* allocator, WideTreeTraits._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }
    /// <summary>
    /// Moves the iterator in place through the const_iterator form, which has the same layout. It
    /// returns the same pointer so calls can be chained.
    /// </summary>
    internal static unsafe StringTreeSet.iterator* AdvanceStringIterator(StringTreeSet.iterator* iterator)
    {
        IncrementStringIterator((StringTreeSet.const_iterator*)iterator);
        return iterator;
    }
    /// <summary>
    /// Steps back in place through the const_iterator form. It returns the same pointer.
    /// </summary>
    internal static unsafe StringTreeSet.iterator* RetreatStringIterator(StringTreeSet.iterator* iterator)
    {
        DecrementStringIterator((StringTreeSet.const_iterator*)iterator);
        return iterator;
    }
    internal static unsafe WideTreeSet.iterator* AdvanceWideIterator(WideTreeSet.iterator* iterator)
    {
        IncrementWideIterator((WideTreeSet.const_iterator*)iterator);
        return iterator;
    }
    internal static unsafe WideTreeSet.iterator* RetreatWideIterator(WideTreeSet.iterator* iterator)
    {
        DecrementWideIterator((WideTreeSet.const_iterator*)iterator);
        return iterator;
    }
    internal static unsafe sbyte* GetStringNodeColorPtr(StringTreeTraits._Node* _Pnode)
    {
        return &_Pnode->_Color;
    }
    /// <summary>
    /// Returns the address of the head node's parent link. In this tree layout that link holds the
    /// root, so writing through it replaces the root.
    /// </summary>
    internal static unsafe StringTreeTraits._Node** GetStringTreeHeadSlot(StringTreeSet* tree)
    {
        return (StringTreeTraits._Node**)&tree->_Myhead->_Parent;
    }
    internal static unsafe sbyte* GetWideNodeColorPtr(WideTreeTraits._Node* _Pnode)
    {
        return &_Pnode->_Color;
    }
    internal static unsafe WideTreeTraits._Node** GetWideTreeHeadSlot(WideTreeSet* tree)
    {
        return (WideTreeTraits._Node**)&tree->_Myhead->_Parent;
    }

    /// <summary>
    /// Frees a whole subtree. Right children are handled by recursion and left children by the
    /// loop, which keeps recursion depth at the number of right links on a path. Each node's string
    /// is released before the node is deleted. If the root is already the nil sentinel, nothing
    /// happens.
    /// </summary>
    internal static unsafe void DestroyWideTreeSubtree(WideTreeSet* tree, WideTreeTraits._Node* _Rootnode)
    {
        WideTreeTraits._Node* node = _Rootnode;
        if (_Rootnode->_Isnil == 0)
        {
            do
            {
                DestroyWideTreeSubtree(tree, node->_Right);
                // The left child is read before the current node is deleted, because the node's
                // memory is gone after delete.
                node = _Rootnode->_Left;
                StringStorage* storage = &_Rootnode->_Myval;
                ReleaseString((NativeBlock*)storage);
                delete(_Rootnode);
                _Rootnode = node;
            } while (node->_Isnil == 0);
        }
    }
    /// <summary>
    /// Releases only the string held in the node. The node's own memory is left for
    /// DeallocateWideNode.
    /// </summary>
    internal static unsafe void DestroyWideNodeValue(WideTreeAllocator* allocator, WideTreeTraits._Node* _Ptr)
    {
        StringStorage* storage = &_Ptr->_Myval;
        ReleaseString((NativeBlock*)storage);
    }
    /// <summary>
    /// Compares the two 16-byte GUIDs as four 32-bit words. Returns 1 when all four match and 0
    /// otherwise.
    /// </summary>
    internal unsafe static int InlineIsEqualGUID(_GUID* rguid1,
     _GUID* rguid2)
    {
        int* left = (int*)rguid1;
        int* right = (int*)rguid2;
        if ((left[0] == right[0])
            && (left[1] == right[1])
            && (left[2] == right[2])
            && (left[3] == right[3]))
        {
            return 1;
        }
        else
        {
            return 0;
        }
    }

    internal static unsafe void* ReallocArray(
      void* pvMemory,
      uint nCount,
      uint nSize)
    {
        // The product is computed in 64 bits so that overflow can be seen. For example, 0x10000
        // times 0x10000 gives 2^32, which is over the limit, so null is returned and no realloc is
        // made.
        ulong size = (ulong)nCount * (ulong)nSize;
        if (size > 0xffffffff)
        {
            return null;
        }
        return CoTaskMemRealloc(pvMemory, (uint)size);
    }

    // Returns true at no error.

    internal static unsafe bool CopyWideStringChecked(
      char* dest,
      uint maxSize,
      char* src)
    {
        // maxSize counts characters, and the shift turns it into bytes. The copy includes the
        // terminator, so "abc" needs 8 bytes and a maxSize of at least 4. Returns true only when
        // memcpy_s reports zero.
        int length = lstrlenW(src);
        return 0 == memcpy_s(dest, maxSize << 1, src, (uint)(length * 2 + 2));
    }

    internal static unsafe void CopyMemorySafe(
      void* _S1,
      uint _S1max,
      void* _S2,
      uint _N)
    {
        // Codes 0 and 80 both count as success and return quietly. Code 12 raises the memory
        // exception, and any other code raises the invalid-argument exception.
        int error = memcpy_s(_S1, _S1max, _S2, _N);
        if (error == 0 || error == 80)
        {
            return;
        }
        if (error == 12)
        {
            AfxThrowMemoryException();
        }
        AfxThrowInvalidArgException();
    }

    internal static unsafe int InitCriticalSectionSafe(ATL.CComCriticalSection* section)
    {
        // Starts with a failure code, so that result is never left unset.
        int result = -0x7fffbffb;
        try
        {
            InitializeCriticalSection(&section->m_sec);
            result = 0;
        }
        catch when (Marshal.GetExceptionCode() == -1073741801)
        {
            result = -0x7ff8fff2;
        }
        return result;
    }

    internal static int GetLastHResult()
    {
        // Zero and values that are already negative are returned unchanged. Positive Win32 codes
        // get the low 16 bits with the 0x80070000 facility prefix, so error 5 becomes 0x80070005.
        uint error = GetLastError();
        if ((int)error <= 0)
        {
            return (int)error;
        }
        return (int)(error & 0xFFFFu | 0x80070000u);
    }
    /// <summary>
    /// Does the same mapping as GetLastHResult, but for a code the caller supplies.
    /// </summary>
    internal static int ConvertWin32ErrorToHResult(uint nError)
    {
        if ((int)nError <= 0)
        {
            return (int)nError;
        }
        return (int)(nError & 0xFFFFu | 0x80070000u);
    }
    /// <summary>
    /// Setting m_hKey to null means calling this again, or calling CloseRegKeyWithResult, will not
    /// close the handle twice.
    /// </summary>
    internal static unsafe void CloseRegKey(ATL.CRegKey* regKey)
    {
        var hKey = regKey->m_hKey;
        if (hKey != null)
        {
            RegCloseKey(hKey);
            regKey->m_hKey = null;
        }
    }
    /// <summary>
    /// Returns 0 when no key is open. Otherwise it returns RegCloseKey's status, and the handle is
    /// cleared either way.
    /// </summary>
    internal static unsafe int CloseRegKeyWithResult(ATL.CRegKey* regKey)
    {
        var result = 0;
        var hKey = regKey->m_hKey;
        if (hKey != null)
        {
            result = RegCloseKey(hKey);
            regKey->m_hKey = null;
        }

        return result;
    }

    /// <summary>
    /// A null value throws through ThrowOnHResult before the registry call. The byte count includes
    /// the terminator, so "abc" is written as 8 bytes.
    /// </summary>
    internal static unsafe int SetRegistryStringValue(ATL.CRegKey* regKey, char* pszValueName, char* pszValue, uint dwType)
    {
        if (pszValue == null)
        {
            ThrowOnHResult(-0x7fffbffb);
        }

        return RegSetValueExW(
            regKey->m_hKey,
            pszValueName,
            0,
            dwType,
            (byte*)pszValue,
            (uint)(lstrlenW(pszValue) * 2 + 2));
    }
    internal static unsafe int SetRegistryMultiSzValue(ATL.CRegKey* regKey, char* pszValueName, char* pszValue)
    {
        if (pszValue == null)
        {
            ThrowOnHResult(-0x7fffbffb);
        }

        // The value must be a list of strings that each end with a terminator, with an extra
        // terminator at the end of the list. The loop adds up each string's length plus one and
        // stops at the empty string, whose length plus one is 1.
        uint length;
        char* cursor;
        uint totalBytes = 0;
        cursor = pszValue;
        do
        {
            length = (uint)(lstrlenW(cursor) + 1);
            cursor += length;
            // Each string's characters and terminator are added as bytes. For "a\0bc\0\0" the
            // lengths are 2, 3 and 1, which gives 12 bytes, counting the final empty string.
            totalBytes = length * 2 + totalBytes;
        }
        while (length != 1);

        return RegSetValueExW(
            regKey->m_hKey,
            pszValueName,
            0,
            0x7, // MULTI_SZ
            (byte*)pszValue,
            totalBytes);
    }

    internal static unsafe ATL.CRegParser.CParseBuffer* InitParseBuffer(
      ATL.CRegParser.CParseBuffer* buffer,
      int nInitial)
    {
        // Any request below 100 characters is raised to 1000, so asking for 50 gives a buffer of
        // 1000 characters, or 2000 bytes.
        if (nInitial < 100)
        {
            nInitial = 1000;
        }

        buffer->m_nLength = 0;
        buffer->m_nMax = nInitial;
        char* data = null;
        ulong size = (uint)nInitial * 2ul; // sizeof(char)
        // If the byte size would not fit in 32 bits, or the allocation fails, m_pchData stays null
        // while m_nMax still shows the requested capacity. Callers must check the data pointer.
        if (size <= 0xffffffff)
        {
            data = (char*)CoTaskMemAlloc((uint)size);
        }
        buffer->m_pchData = data;
        if (data != null)
        {
            *data = '\0';
        }
        return buffer;
    }
    /// <summary>
    /// Frees only the character data. The buffer struct belongs to the caller.
    /// </summary>
    internal static unsafe void FreeParseBuffer(ATL.CRegParser.CParseBuffer* buffer)
    {
        CoTaskMemFree(buffer->m_pchData);
    }
    /// <summary>
    /// Letters are turned into values by subtracting fixed offsets: 'A' is 65, and 65 minus 55
    /// gives 10, while 'a' is 97, and 97 minus 87 gives 10. Any character that is not a hex digit
    /// gives 0, so it cannot be told apart from '0'.
    /// </summary>
    internal static byte HexDigitToValue(char ch)
    {
        int digit = ch - '0';
        if (digit >= 0 && digit <= 9)
        {
            return (byte)digit;
        }
        if (ch >= 'A' && ch <= 'F')
        {
            return (byte)(ch - 55);
        }
        if (ch >= 'a' && ch <= 'f')
        {
            return (byte)(ch - 87);
        }
        return 0;
    }

    /// <summary>
    /// Steps with CharNextW and returns a pointer to the first match, or null. Searching for the
    /// terminator itself returns null, because the loop stops when it reaches it.
    /// </summary>
    internal static unsafe char* FindWideChar(char* lpsz, char ch)
    {
        if (lpsz == null)
        {
            return null;
        }

        var current = *lpsz;
        while (current != 0)
        {
            if (current == ch)
            {
                return lpsz;
            }

            lpsz = CharNextW(lpsz);
            current = *lpsz;
        }
        return null;
    }
    /// <summary>
    /// The Data_t block starts with a count of 1 and owns a fresh BSTR copy of text. If allocation
    /// fails for non-null text, an out-of-memory HRESULT is raised through _com_issue_error. A null
    /// text gives a null m_wstr with no error.
    /// </summary>
    internal static unsafe _bstr_t* InitBstrFromWide(_bstr_t* bstr, char* text)
    {
        var data = (_bstr_t.Data_t*)@new((uint)sizeof(_bstr_t.Data_t));
        var constructed = false;
        _bstr_t.Data_t* result = null;
        try
        {
            if (data != null)
            {
                data->m_str = null;
                data->m_RefCount = 1;
                var copy = SysAllocString(text);
                data->m_wstr = copy;
                if (copy == null && text != null)
                {
                    _com_issue_error(-0x7ff8fff2);
                }

                result = data;
            }

            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(data);
            }
        }
        bstr->m_Data = result;
        if (result == null)
        {
            _com_issue_error(-0x7ff8fff2);
        }

        return bstr;
    }
    /// <summary>
    /// When fCopy is true and source is not null, the byte length of the BSTR is copied, so
    /// embedded nulls survive. Otherwise the block takes source as it is, and frees it with
    /// SysFreeString when the count drops to zero.
    /// </summary>
    internal static unsafe _bstr_t* InitBstrFromBuffer(_bstr_t* bstr, char* source, bool fCopy)
    {
        var data = (_bstr_t.Data_t*)@new((uint)sizeof(_bstr_t.Data_t));
        var constructed = false;
        _bstr_t.Data_t* result = null;
        // If _com_issue_error throws while the block is being built, constructed stays false, and
        // the finally block deletes the partly built Data_t before the exception leaves the
        // method.
        try
        {
            if (data != null)
            {
                data->m_str = null;
                data->m_RefCount = 1;
                if (fCopy && source != null)
                {
                    char* copy = SysAllocStringByteLen((sbyte*)source, SysStringByteLen(source));
                    data->m_wstr = copy;
                    if (copy == null)
                    {
                        _com_issue_error(-0x7ff8fff2);
                    }
                }
                else
                {
                    data->m_wstr = source;
                }

                result = data;
            }

            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(data);
            }
        }
        bstr->m_Data = result;
        // A failed allocation of the Data_t block throws the out-of-memory error only after m_Data
        // has been set to null.
        if (result == null)
        {
            _com_issue_error(-0x7ff8fff2);
        }

        return bstr;
    }

    /// <summary>
    /// Drops this wrapper's reference and clears m_Data, so a second call does nothing.
    /// </summary>
    internal static unsafe void ReleaseBstr(_bstr_t* bstr)
    {
        var data = bstr->m_Data;
        if (data != null)
        {
            ReleaseBstrData(data);
            bstr->m_Data = null;
        }
    }
    /// <summary>
    /// Any existing block is released first. Then text is wrapped without being copied, and the new
    /// block owns it. text must be a BSTR, because it is freed with SysFreeString when the count
    /// reaches zero.
    /// </summary>
    internal static unsafe void AttachBstrString(_bstr_t* bstr, char* text)
    {
        var existing = bstr->m_Data;
        if (existing != null)
        {
            ReleaseBstrData(existing);
            bstr->m_Data = null;
        }

        var data = (_bstr_t.Data_t*)@new((uint)sizeof(_bstr_t.Data_t));
        var constructed = false;
        _bstr_t.Data_t* result = null;
        try
        {
            if (data != null)
            {
                data->m_str = null;
                data->m_RefCount = 1;
                data->m_wstr = text;
                result = data;
            }

            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(data);
            }
        }
        bstr->m_Data = result;
        if (result == null)
        {
            _com_issue_error(-0x7ff8fff2);
        }
    }
    /// <summary>
    /// Decrements atomically. Only the caller that brings the count to zero frees the wide string,
    /// the narrow copy and the block. Returns the new count, so a result of zero means the block is
    /// gone.
    /// </summary>
    internal static unsafe uint ReleaseBstrData(_bstr_t.Data_t* data)
    {
        uint refCount = (uint)InterlockedDecrement((int*)&data->m_RefCount);
        if (refCount == 0 && data != null)
        {
            var wide = data->m_wstr;
            if (wide != null)
            {
                SysFreeString(wide);
            }

            var narrow = data->m_str;
            if (narrow != null)
            {
                DeleteCharArray(narrow);
            }

            delete(data);
        }

        return refCount;
    }
    /// <summary>
    /// Type 2 stores the value as a 16-bit integer and type 11 stores it as a VARIANT_BOOL. Any
    /// other type raises a COM error and leaves the variant unset.
    /// </summary>
    internal static unsafe _variant_t* InitVariantFromInt16OrBool(_variant_t* variant, short sSrc, ushort vtSrc)
    {
        switch (vtSrc)
        {
            case 2:
                variant->vt = 2;
                variant->iVal = sSrc;
                break;
            case 11:
                variant->vt = 11;
                // Any nonzero input gives -1, which is VARIANT_TRUE. Zero turns into ~(-1), which
                // is 0, so 5 becomes -1 and 0 stays 0.
                var boolValue = -1;
                if (sSrc == 0)
                {
                    boolValue = ~boolValue;
                }

                variant->boolVal = (short)boolValue;
                break;
            default:
                _com_issue_error(-0x7ff8ffa9);
                break;
        }
        return variant;
    }
    internal static unsafe void ClearVariant(_variant_t* variant)
    {
        VariantClear((tagVARIANT*)variant);
    }
    /// <summary>
    /// Reads the module handle at byte offset 4 of the helper and frees it if it is set. The slot
    /// is always cleared afterwards, so a second call does nothing.
    /// </summary>
    internal static unsafe void FreeLibraryHandle(CCCBLHelper* helper)
    {
        var module = *(void**)((long)helper + 4);
        if (module != null)
        {
            FreeLibrary(module);
        }

        *(void**)((long)helper + 4) = null;
    }
    /// <summary>
    /// The GCHandle is rebuilt from the 32-bit value at byte offset 104 of the tool, and its target
    /// is cast to SignInUtil.
    /// </summary>
    internal static unsafe Connectivity.Library.Common.ContentCenter.Objects.SignInUtil GetSignInUtilFromHandle(C4UpdateTool* tool)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((long)tool + 104));
        return (Connectivity.Library.Common.ContentCenter.Objects.SignInUtil)handle.Target;
    }
    internal static unsafe char* GetBackupPath(C4TemplateBackup* backup)
    {
        return GetStringChars((StringData*)((long)backup + 8));
    }
    /// <summary>
    /// The wrapper's first 32 bits hold a GCHandle to a Category. Returns true only when that
    /// category is present and has at least one parameter.
    /// </summary>
    internal static unsafe bool HasCategoryParameters(C4NetCatWrapper* networkCategory)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)networkCategory);
        if (handle.Target != null)
        {
            if (((CCServerProxies.Content.Category)handle.Target).CategoryParameter != null)
            {
                return ((CCServerProxies.Content.Category)handle.Target).CategoryParameter.Length > 0;
            }
        }

        return false;
    }
    /// <summary>
    /// Returns the first parameter whose InternalName equals the boxed guid. Returns null when
    /// there is no category, no parameter array, or no match.
    /// </summary>
    internal unsafe static CCServerProxies.Content.CategoryParameter FindCategoryParameter(
      C4NetCatWrapper* networkCategory,
      ValueType guid)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)networkCategory);
        if (handle.Target != null)
        {
            if (((CCServerProxies.Content.Category)handle.Target).CategoryParameter != null)
            {
                var categoryParameters = ((CCServerProxies.Content.Category)handle.Target).CategoryParameter;
                for (var i = 0; i < categoryParameters.Length; i++)
                {
                    var categoryParameter = categoryParameters[i];
                    if (categoryParameter.InternalName.Equals(guid))
                    {
                        return categoryParameter;
                    }
                }

                return null;
            }
        }

        return null;

    }
    /// <summary>
    /// The pointer at byte offset 172 of the tool is the delta logger. The message is dropped when
    /// that pointer is null.
    /// </summary>
    internal unsafe static void ForwardDeltaLogMessage(C4UpdateTool* tool,
    NativeBlock* str)
    {
        var deltaLogger = *(void**)((long)tool + 172);
        if (deltaLogger != null)
        {
            WriteDeltaLog(deltaLogger, str);
        }
    }
    internal unsafe static void ForwardDeltaAuditMessage(C4UpdateTool* tool,
    NativeBlock* str)
    {
        var deltaLogger = *(void**)((long)tool + 172);
        if (deltaLogger != null)
        {
            WriteDeltaAudit(deltaLogger, str);
        }
    }
    /// <summary>
    /// Frees the category handle and zeroes its slot in the wrapper. Every reader of this wrapper
    /// must finish before this is called.
    /// </summary>
    internal unsafe static void FreeCategoryHandle(C4NetCatWrapper* networkCategory)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)networkCategory);
        handle.Free();
        *(int*)networkCategory = 0;
    }
    /// <summary>
    /// Clears both the old and the new delta aspects on the user package, and then rebuilds the
    /// deltas from the source. Returns GenerateNewDeltas' result.
    /// </summary>
    internal unsafe static bool RegenerateDeltas(
    C4UpdateTool* tool,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package source,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package user)
    {
        Connectivity.Library.Common.ContentCenter.Objects.DeltaUtils.ClearDeltas(user, Connectivity.Library.Common.ContentCenter.Objects.DeltaUtils.m_OldDeltaAspects);
        Connectivity.Library.Common.ContentCenter.Objects.DeltaUtils.ClearDeltas(user, Connectivity.Library.Common.ContentCenter.Objects.DeltaUtils.m_NewDeltaAspects);
        return Connectivity.Library.Common.ContentCenter.Objects.DeltaUtils.GenerateNewDeltas(source, user);
    }
    internal unsafe static bool IsFamilyRevisionChanged(
    C4UpdateTool* tool,
    NativeBlock* sourceLib,
    CFamilyProperties* userFamily,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackageObjectType userType)
    {
        string familyKey = new string(GetStringChars((StringData*)GetFamilyKey(userFamily)));
        // The Guid is built outside the try block, so a key that is not a valid GUID throws to the
        // caller instead of being counted as a change.
        Guid familyGuid = new Guid(familyKey);
        bool result;
        try
        {
            SignInHandle* signInHandle = (SignInHandle*)((long)tool + 104);
            CCServerProxies.Content.DerivedFamilyLink derivedFamilyLink = CCServerProxies.Content.ContentServiceMethods.GetDerivedFamilyLink(GetSignInUtil(signInHandle).GetAnonymousSecurityContext(), ResolveLibraryId(tool, GetFamilyLibraryLocation(userFamily)), familyKey);
            // Only an active link with a source revision is checked. In every other case the
            // family counts as unchanged.
            if (derivedFamilyLink != null && derivedFamilyLink.Active && derivedFamilyLink.SrcRevisionIdSpecified)
            {
                Guid sourceVersion = CCServerProxies.Content.ContentServiceMethods.GetObjectVersion(GetSignInUtil(signInHandle).GetAnonymousSecurityContext(), ResolveLibraryId(tool, sourceLib), familyGuid, "http://www.autodesk.com/msd/plm/schema/library", "Family");
                // The family counts as changed when the source library's current version is
                // different from the revision the link recorded.
                result = sourceVersion.CompareTo(derivedFamilyLink.SrcRevisionId) != 0;
            }
            else
            {
                result = false;
            }
        }
        catch (Exception)
        {
            // Any server or lookup failure is treated as a change, so the caller takes the update
            // path.
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Looks only at the first object type of the first object, so the package must have at least
    /// one of each. Returns true if either kind of delta data has any entries.
    /// </summary>
    internal static bool HasFamilyDeltas(Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package userPackage)
    {
        System.Collections.ArrayList deltaIndexes;
        if (userPackage == null)
        {
            return false;
        }
        var packageObjectType = userPackage.Objects[0].ObjectTypes[0];

        packageObjectType.GetObjectDataIndexes("FamilyParamDelta", "http://www.autodesk.com/msd/plm/schema/library", out deltaIndexes);
        if (deltaIndexes != null && deltaIndexes.Count != 0)
        {
            return true;
        }
        packageObjectType.GetObjectDataIndexes("FamilyResDelta", "http://www.autodesk.com/msd/plm/schema/library", out deltaIndexes);
        return deltaIndexes != null && deltaIndexes.Count != 0;
    }

    internal static unsafe string GetCategoryLabel(C4UpdateTool* tool)
    {
        // The label handle is read at a fixed offset of the tool. On first use it is filled with
        // the default string, and that same object is returned from then on.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((long)tool + 0x48));
        if (handle.Target == null)
        {
            handle.Target = "Category";
        }
        return (string)handle.Target;
    }

    internal unsafe static string GetFamilyStringsLabel(C4UpdateTool* tool)
    {
        // Works the same way as GetCategoryLabel but uses its own slot and default.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((long)tool + 0x4C));
        if (handle.Target == null)
        {
            handle.Target = "FamilyStrings";
        }
        return (string)handle.Target;
    }

    internal unsafe static string GetXmlLangLabel(C4UpdateTool* tool)
    {
        // Works the same way as GetCategoryLabel but uses its own slot and default.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((long)tool + 0x50));
        if (handle.Target == null)
        {
            handle.Target = "xml:lang";
        }
        return (string)handle.Target;
    }

    internal unsafe static string GetCategoriesLabel(C4UpdateTool* tool)
    {
        // Works the same way as GetCategoryLabel but uses its own slot and default.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((long)tool + 0x54));
        if (handle.Target == null)
        {
            handle.Target = "Categories";
        }
        return (string)handle.Target;
    }

    internal unsafe static string GetDomainNameLabel(C4UpdateTool* tool)
    {
        // Works the same way as GetCategoryLabel but uses its own slot and default.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((long)tool + 0x58));
        if (handle.Target == null)
        {
            handle.Target = "DomainName";
        }
        return (string)handle.Target;
    }
}
