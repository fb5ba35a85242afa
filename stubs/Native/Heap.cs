// Stand-in for the C runtime and COM heaps (operator new/delete, free, _recalloc, CoTaskMem*) and for
// BSTRs. The module keeps pointers in 4-byte slots, so every block comes from one region mapped below
// 2 GB. Blocks carry an 8-byte header (size class, requested size) and freed blocks go back to a free
// list of their size class.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    private const int HeapClasses = 29;
    private static readonly object heapLock = new object();
    private static unsafe byte* heapNext;
    private static unsafe byte* heapEnd;
    private static readonly IntPtr[] heapFreeLists = new IntPtr[HeapClasses];

    [DllImport("libc")]
    private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    [DllImport("libc")]
    private static extern int munmap(IntPtr addr, UIntPtr length);

    /// <summary>
    /// Maps the region: at a fixed low address without replacing anything (MAP_FIXED_NOREPLACE),
    /// and with MAP_32BIT as the last try on x86-64. A mapping above 2 GB is given back.
    /// </summary>
    private static unsafe void MapHeapRegion()
    {
        var size = (UIntPtr)(256u << 20);
        long[] bases = { 0x20000000, 0x30000000, 0x50000000, 0 };
        foreach (var address in bases)
        {
            // PROT_READ|PROT_WRITE; MAP_PRIVATE|MAP_ANONYMOUS|MAP_NORESERVE plus the placement flag.
            var flags = 0x4022 | (address != 0 ? 0x100000 : 0x40);
            var region = mmap((IntPtr)address, size, 3, flags, -1, IntPtr.Zero);
            if (region == (IntPtr)(-1))
            {
                continue;
            }
            if ((ulong)region + (ulong)size > 0x80000000ul)
            {
                munmap(region, size);
                continue;
            }
            heapNext = (byte*)region;
            heapEnd = heapNext + (ulong)size;
            return;
        }
        throw new OutOfMemoryException("no address space below 2 GB");
    }

    /// <summary>
    /// operator new: a zeroed block, or null when the region is used up.
    /// </summary>
    internal static unsafe void* @new(uint size)
    {
        var sizeClass = 4;
        while ((1ul << sizeClass) < size + 8ul)
        {
            sizeClass++;
        }
        if (sizeClass >= HeapClasses)
        {
            return null;
        }
        byte* block;
        lock (heapLock)
        {
            if (heapNext == null)
            {
                MapHeapRegion();
            }
            block = (byte*)heapFreeLists[sizeClass];
            if (block != null)
            {
                heapFreeLists[sizeClass] = *(IntPtr*)(block + 8);
            }
            else
            {
                if (heapEnd - heapNext < (1L << sizeClass))
                {
                    return null;
                }
                block = heapNext;
                heapNext += 1L << sizeClass;
            }
        }
        ZeroBytes(block + 8, (1u << sizeClass) - 8);
        *(int*)block = sizeClass;
        *(uint*)(block + 4) = size;
        return block + 8;
    }

    private static unsafe void ZeroBytes(byte* bytes, uint count)
    {
        for (uint i = 0; i < count; i++)
        {
            bytes[i] = 0;
        }
    }

    internal static unsafe void free(nint pointer)
    {
        if (pointer == 0)
        {
            return;
        }
        var block = (byte*)pointer - 8;
        lock (heapLock)
        {
            *(IntPtr*)(block + 8) = heapFreeLists[*(int*)block];
            heapFreeLists[*(int*)block] = (IntPtr)block;
        }
    }

    internal static unsafe void delete(void* pointer)
    {
        free((nint)pointer);
    }

    internal static unsafe void delete(nint pointer)
    {
        free(pointer);
    }

    internal static unsafe void DeleteCharArray(sbyte* pointer)
    {
        free((nint)pointer);
    }

    internal static unsafe void* CoTaskMemAlloc(uint size)
    {
        return @new(size);
    }

    internal static unsafe void CoTaskMemFree(void* pointer)
    {
        free((nint)pointer);
    }

    /// <summary>
    /// A new zeroed block with the old contents copied in, so the grown part reads as zero.
    /// </summary>
    internal static unsafe void* CoTaskMemRealloc(void* pointer, uint size)
    {
        var block = @new(size);
        if (block != null && pointer != null)
        {
            Buffer.MemoryCopy(pointer, block, size, Math.Min(size, *((uint*)pointer - 1)));
            free((nint)pointer);
        }
        return block;
    }

    internal static unsafe void* _recalloc(int block, uint count, uint size)
    {
        var bytes = (ulong)count * size;
        return bytes > uint.MaxValue ? null : CoTaskMemRealloc((void*)block, (uint)bytes);
    }

    /// <summary>
    /// A BSTR is a 4-byte byte length, the characters, then a 2-byte terminator.
    /// </summary>
    internal static unsafe char* SysAllocStringByteLen(sbyte* source, uint length)
    {
        var block = (byte*)@new(length + 6);
        if (block == null)
        {
            return null;
        }
        *(uint*)block = length;
        if (source != null)
        {
            Buffer.MemoryCopy(source, block + 4, length, length);
        }
        return (char*)(block + 4);
    }

    internal static unsafe char* SysAllocString(char* text)
    {
        return text == null ? null : SysAllocStringByteLen((sbyte*)text, (uint)lstrlenW(text) * 2);
    }

    internal static unsafe uint SysStringByteLen(char* bstr)
    {
        return bstr == null ? 0 : *((uint*)bstr - 1);
    }

    internal static unsafe void SysFreeString(char* bstr)
    {
        if (bstr != null)
        {
            free((nint)((byte*)bstr - 4));
        }
    }

    /// <summary>
    /// The C runtime's rules: 22 for a null destination or source, 34 when the count exceeds the
    /// destination, which is then zeroed.
    /// </summary>
    internal static unsafe int memcpy_s(void* dest, uint destSize, void* src, uint count)
    {
        if (count == 0)
        {
            return 0;
        }
        if (dest == null)
        {
            return 22;
        }
        if (src == null || count > destSize)
        {
            ZeroBytes((byte*)dest, destSize);
            return src == null ? 22 : 34;
        }
        Buffer.MemoryCopy(src, dest, destSize, count);
        return 0;
    }
}
