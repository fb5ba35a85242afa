// Stand-in for the C++ library's containers as the 32-bit module laid them out. The string and wide
// sets have named fields; the others are read at 4-byte offsets: a set or map head is 12 bytes with
// its head node at +4, a vector is 16 bytes with first/last/end at +4/+8/+12, and an iterator is
// 8 bytes with its container at +0 and its node or element at +4.
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal struct StringTreeTraits
{
    /// <summary>
    /// The head node has _Isnil 1, _Parent the root, _Left the leftmost and _Right the rightmost
    /// node; empty children point at the head.
    /// </summary>
    internal unsafe struct _Node
    {
        public _Node* _Left;
        public _Node* _Parent;
        public _Node* _Right;
        public StringStorage _Myval;
        public sbyte _Color;
        public sbyte _Isnil;
    }
}

internal struct WideTreeTraits
{
    internal unsafe struct _Node
    {
        public _Node* _Left;
        public _Node* _Parent;
        public _Node* _Right;
        public StringStorage _Myval;
        public sbyte _Color;
        public sbyte _Isnil;
    }
}

internal unsafe struct StringTreeSet
{
    public StringTreeTraits._Node* _Myhead;

    internal struct iterator
    {
        public StringTreeSet* _Mycont;
        public StringTreeTraits._Node* _Ptr;
    }

    internal struct const_iterator
    {
        public StringTreeSet* _Mycont;
        public StringTreeTraits._Node* _Ptr;
    }
}

internal unsafe struct WideTreeSet
{
    public WideTreeTraits._Node* _Myhead;

    internal struct iterator
    {
        public WideTreeSet* _Mycont;
        public WideTreeTraits._Node* _Ptr;
    }

    internal struct const_iterator
    {
        public WideTreeSet* _Mycont;
        public WideTreeTraits._Node* _Ptr;
    }
}

internal struct StringComparer
{
}

internal struct StringTreeAllocator
{
}

internal struct WideTreeAllocator
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct TreeHeadDx
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct iterator
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct const_iterator
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct SetDs
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct iterator
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct SetDt
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct iterator
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct SetDu
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct iterator
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct const_iterator
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct SetDw
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct iterator
    {
    }
}

/// <summary>
/// Its nodes keep left/parent/right in 4-byte slots at +0/+4/+8, a 4-byte value at +12, then the
/// color byte at +16 and the isnil byte at +17.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct TreeSetDr
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct iterator
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct const_iterator
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct TreeSetDz
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct const_iterator
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct VectorEp
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct VectorFb
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct PointerEl
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct HandleVectorEy
{
}

internal unsafe struct NodeValueFa
{
    public char* m_pszData;
}

internal unsafe struct NodeValueFd
{
    public char* m_pszData;
}

internal unsafe struct NodeValueFf
{
    public char* m_pszData;
}

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct VectorEpIterator
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct VectorFbIterator
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct fc
    {
    }

    internal struct fk
    {
        internal struct _Node
        {
        }
    }

    /// <summary>
    /// Map from a family id string to a 4-byte value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct FamilyFlagsMap
    {
    }

    /// <summary>
    /// Map from a library key to an internal library id string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct LibraryIdMap
    {
    }
}

internal partial class Module1
{
    /// <summary>
    /// The successor; at the head it is an invalid parameter.
    /// </summary>
    internal static unsafe void IncrementStringIterator(StringTreeSet.const_iterator* iterator)
    {
        var node = iterator->_Ptr;
        if (node->_Isnil != 0)
        {
            _invalid_parameter_noinfo();
        }
        if (node->_Right->_Isnil == 0)
        {
            node = node->_Right;
            while (node->_Left->_Isnil == 0)
            {
                node = node->_Left;
            }
        }
        else
        {
            StringTreeTraits._Node* parent;
            while ((parent = node->_Parent)->_Isnil == 0 && node == parent->_Right)
            {
                node = parent;
            }
            node = parent;
        }
        iterator->_Ptr = node;
    }

    /// <summary>
    /// The predecessor; from the head it is the rightmost node.
    /// </summary>
    internal static unsafe void DecrementStringIterator(StringTreeSet.const_iterator* iterator)
    {
        var node = iterator->_Ptr;
        if (node->_Isnil != 0)
        {
            node = node->_Right;
        }
        else if (node->_Left->_Isnil == 0)
        {
            node = node->_Left;
            while (node->_Right->_Isnil == 0)
            {
                node = node->_Right;
            }
        }
        else
        {
            StringTreeTraits._Node* parent;
            while ((parent = node->_Parent)->_Isnil == 0 && node == parent->_Left)
            {
                node = parent;
            }
            node = parent;
        }
        iterator->_Ptr = node;
    }

    // The wide set's nodes and iterators have the string set's layout.
    internal static unsafe void IncrementWideIterator(WideTreeSet.const_iterator* iterator)
    {
        IncrementStringIterator((StringTreeSet.const_iterator*)iterator);
    }

    internal static unsafe void DecrementWideIterator(WideTreeSet.const_iterator* iterator)
    {
        DecrementStringIterator((StringTreeSet.const_iterator*)iterator);
    }

    /// <summary>
    /// The successor on TreeSetDr's 4-byte-slot nodes.
    /// </summary>
    internal static unsafe void IncrementDrIterator(TreeSetDr.const_iterator* iterator)
    {
        var node = *(int*)((long)iterator + 4);
        if (*(sbyte*)(node + 17) != 0)
        {
            _invalid_parameter_noinfo();
        }
        var right = *(int*)(node + 8);
        if (*(sbyte*)(right + 17) == 0)
        {
            node = right;
            while (*(sbyte*)(*(int*)node + 17) == 0)
            {
                node = *(int*)node;
            }
        }
        else
        {
            int parent;
            while (*(sbyte*)((parent = *(int*)(node + 4)) + 17) == 0 && node == *(int*)(parent + 8))
            {
                node = parent;
            }
            node = parent;
        }
        *(int*)((long)iterator + 4) = node;
    }

    internal static unsafe void FreeFbStorage(VectorFb* vector)
    {
        free(*(int*)((long)vector + 4));
        *(int*)((long)vector + 4) = 0;
        *(int*)((long)vector + 8) = 0;
        *(int*)((long)vector + 12) = 0;
    }

    /// <summary>
    /// Frees the GCHandle in each non-zero element, then the storage.
    /// </summary>
    internal static unsafe void ReleaseHandleBuffer(HandleVectorEy* vector)
    {
        for (var element = *(int*)((long)vector + 4); element < *(int*)((long)vector + 8); element += 4)
        {
            if (*(int*)element != 0)
            {
                GCHandle.FromIntPtr((nint)(*(int*)element)).Free();
            }
        }
        FreeFbStorage((VectorFb*)vector);
    }

    /// <summary>
    /// The maps keep a GCHandle to a managed dictionary where the head node would be (+4), so an
    /// all-zero map is empty.
    /// </summary>
    internal static unsafe Dictionary<string, T> MapOf<T>(void* map, bool create)
    {
        var slot = (int*)((long)map + 4);
        if (*slot == 0)
        {
            if (!create)
            {
                return null;
            }
            *slot = (int)GCHandle.ToIntPtr(GCHandle.Alloc(new Dictionary<string, T>()));
        }
        return (Dictionary<string, T>)GCHandle.FromIntPtr((nint)(*slot)).Target;
    }

    /// <summary>
    /// A stable pointer to the key's value; a new key gets 0.
    /// </summary>
    internal static unsafe int* GetFamilyFlagsSlot(std.FamilyFlagsMap* map, NativeBlock* key)
    {
        var values = MapOf<nint>(map, true);
        var name = new string(GetStringChars((StringData*)key));
        if (!values.TryGetValue(name, out var value))
        {
            value = (nint)@new(4);
            values.Add(name, value);
        }
        return (int*)value;
    }
}
