/*
 * Checks Module1's native helpers against memory taken from Module1.@new: registry writes and key
 * closing, registrar parse buffers and character helpers, critical sections and library handles,
 * array growth, checked copies, inline-or-heap temporary buffers and a key-value table. The
 * registry key handle is a GCHandle to a managed RegistryKey, so the test can watch native writes
 * and closes through that key. Several checks depend on the allocator handing back the most
 * recently freed block of a size first. When a later @new of that size returns the old address,
 * the block was released.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;

public unsafe class RegistryAndParsingTests
{
    /// <summary>
    /// Gives a real shared-library handle that FreeLibraryHandle can release.
    /// </summary>
    [DllImport("libc")]
    private static extern IntPtr dlopen(string file, int mode);

    [Fact]
    public void RegistryValuesAreWrittenThroughTheKey()
    {
        var key = Registry.CurrentUser.CreateSubKey("Software\\C4ToolsTests");
        var regKey = (ATL.CRegKey*)Module1.@new((uint)sizeof(ATL.CRegKey));
        // m_hKey holds a GCHandle to the managed key, so native writes land in the same
        // RegistryKey that the asserts read.
        regKey->m_hKey = (void*)Native.Handle(key);
        // Chars keeps embedded nulls. The multi-string "a\0bc\0\0zz" ends at the empty entry, so
        // "zz" is dropped and only {"a", "bc"} is stored.
        char* path = Native.Chars("Path"), value = Native.Chars("C:\\x"), list = Native.Chars("List"), values = Native.Chars("a\0bc\0\0zz");
        Assert.Equal(0, Module1.SetRegistryStringValue(regKey, path, value, 1));
        Assert.Equal(0, Module1.SetRegistryMultiSzValue(regKey, list, values));
        Assert.Equal("C:\\x", key.GetValue("Path"));
        Assert.Equal(new[] { "a", "bc" }, key.GetValue("List"));
        // A null value list throws a COMException instead of returning an error code.
        Assert.Throws<COMException>(() => Module1.SetRegistryMultiSzValue(regKey, list, null));

        // Closing disposes the managed key and clears m_hKey; the next lines confirm both.
        Module1.CloseRegKey(regKey);
        Assert.True(regKey->m_hKey == null);
        Assert.Throws<ObjectDisposedException>(() => key.GetValue("Path"));
        // Closing a key that is already closed still returns 0.
        Assert.Equal(0, Module1.CloseRegKeyWithResult(regKey));
        // With no key open, the write returns 6 instead of throwing, while a null value still
        // throws.
        Assert.Equal(6, Module1.SetRegistryStringValue(regKey, path, value, 1));
        Assert.Throws<COMException>(() => Module1.SetRegistryStringValue(regKey, path, null, 1));
        // CloseRegKeyWithResult also clears m_hKey on a key that is open.
        regKey->m_hKey = (void*)Native.Handle(Registry.CurrentUser.OpenSubKey("Software"));
        Assert.Equal(0, Module1.CloseRegKeyWithResult(regKey));
        Assert.True(regKey->m_hKey == null);
    }

    [Fact]
    public void RegistrarTextIsParsed()
    {
        var buffer = (ATL.CRegParser.CParseBuffer*)Module1.@new((uint)sizeof(ATL.CRegParser.CParseBuffer));
        // A request of 50 gives an m_nMax of 1000, while 200 stays 200.
        Module1.InitParseBuffer(buffer, 50);
        Assert.Equal(1000, buffer->m_nMax);
        Assert.True(buffer->m_pchData != null && *buffer->m_pchData == '\0' && buffer->m_nLength == 0);
        Module1.FreeParseBuffer(buffer);
        // A 2000-byte @new gets the freed data block back, so the block was 2000 bytes and
        // FreeParseBuffer released it.
        Assert.True(Module1.@new(2000) == buffer->m_pchData);
        Assert.Equal(200, Module1.InitParseBuffer(buffer, 200)->m_nMax);

        // Both cases of 'a' give 10, 'f' gives 15, '7' gives 7, and the non-hex 'g' gives 0.
        Assert.Equal(new byte[] { 10, 10, 15, 7, 0 }, "Aaf7g".Select(Module1.HexDigitToValue));
        // The emoji takes indexes 2 and 3 as a surrogate pair, so 'c' sits at index 4.
        fixed (char* text = "ab\U0001F600c")
        {
            Assert.True(Module1.FindWideChar(text, 'c') == text + 4);
            Assert.True(Module1.FindWideChar(text, '\uDE00') == null);
            Assert.True(Module1.FindWideChar(null, 'c') == null);
        }
    }

    [Fact]
    public void SectionsAndLibrariesAreSetUpAndReleased()
    {
        var section = (ATL.CComCriticalSection*)Module1.@new((uint)sizeof(ATL.CComCriticalSection));
        Assert.Equal(0, Module1.InitCriticalSectionSafe(section));
        // A section that has just been set up and is not held reads -1.
        Assert.Equal(-1, section->m_sec.LockCount);

        var helper = (CCCBLHelper*)Module1.@new((uint)sizeof(CCCBLHelper));
        *(IntPtr*)((long)helper + 4) = dlopen("libm.so.6", 2);
        Module1.FreeLibraryHandle(helper);
        // A second call on the cleared field must do no harm.
        Module1.FreeLibraryHandle(helper);
        Assert.Equal(IntPtr.Zero, *(IntPtr*)((long)helper + 4));
    }
}

public unsafe class MemoryAndBufferTests
{
    [Fact]
    public void ArraysGrowUnlessTheSizeOverflows()
    {
        // A null block means a fresh allocation of 2 elements of 4 bytes.
        var block = (int*)Module1.ReallocArray(null, 2, 4);
        block[1] = 42;
        block = (int*)Module1.ReallocArray(block, 4, 4);
        // Growing keeps 42, and the new tail reads zero.
        Assert.Equal(new[] { 0, 42, 0, 0 }, new[] { block[0], block[1], block[2], block[3] });
        // 0x10000 × 0x10000 is 2^32, which overflows a 32-bit size, so the call returns null and
        // leaves the old block in place.
        Assert.True(Module1.ReallocArray(block, 0x10000, 0x10000) == null);
        Assert.Equal(42, block[1]);
    }

    [Fact]
    public void CopiesAreChecked()
    {
        // 20 bytes hold 10 wide characters.
        var dest = (char*)Module1.@new(20);
        var text = Native.Chars("hello");
        // A capacity of 10 characters fits "hello" and its terminator.
        Assert.True(Module1.CopyWideStringChecked(dest, 10, text));
        Assert.Equal("hello", new string(dest));
        // A capacity of 5 has no room for the terminator, so the call fails and empties the
        // destination.
        Assert.False(Module1.CopyWideStringChecked(dest, 5, text));
        Assert.Equal("", new string(dest));

        // The count is in bytes: 10 bytes copy the 5 characters, and the terminator at index 5 is
        // the one left by the earlier copy.
        Module1.CopyMemorySafe(dest, 20, text, 10);
        Assert.Equal("hello", new string(dest));
        Assert.Throws<ArgumentException>(() => Module1.CopyMemorySafe(dest, 4, text, 10));
        Assert.Throws<ArgumentException>(() => Module1.CopyMemorySafe(null, 4, text, 2));
    }

    [Fact]
    public void TempBuffersStayInlineUpToTheirLimit()
    {
        var wide = (WideTempBuffer*)Module1.@new((uint)sizeof(WideTempBuffer));
        var smallWide = (SmallWideTempBuffer*)Module1.@new((uint)sizeof(SmallWideTempBuffer));
        var bytes = (ByteTempBuffer*)Module1.@new((uint)sizeof(ByteTempBuffer));
        var inline = new[] { (long)Module1.AllocateWideBuffer(wide, 512), (long)Module1.AllocateSmallWideBuffer(smallWide, 128), (long)Module1.AllocateByteBuffer(bytes, 256) };
        // Inline storage begins 4 bytes into each buffer. Requests of 512, 128 and 256 elements
        // are served from there, and the release calls free nothing.
        Assert.Equal(new[] { (long)wide + 4, (long)smallWide + 4, (long)bytes + 4 }, inline);
        Module1.ReleaseWideBufferIfHeap(wide);
        Module1.ReleaseSmallWideBufferIfHeap(smallWide);
        Module1.ReleaseByteBufferIfHeap(bytes);

        // The heap hands a freed block out again first, so reuse shows that it was freed.
        var heap = new[] { (long)Module1.AllocateWideBuffer(wide, 600), (long)Module1.AllocateSmallWideBuffer(smallWide, 200), (long)Module1.AllocateByteBuffer(bytes, 257) };
        Assert.DoesNotContain(heap, inline.Contains);
        Module1.ReleaseWideBufferIfHeap(wide);
        Module1.ReleaseSmallWideBufferIfHeap(smallWide);
        Module1.ReleaseByteBufferIfHeap(bytes);
        Assert.Equal(heap.Reverse(), new[] { (long)Module1.@new(257), (long)Module1.@new(400), (long)Module1.@new(1200) });
        // 0x80000000 wide characters overflow the byte size and throw.
        Assert.Throws<COMException>(() => Module1.AllocateWideBuffer(wide, 0x80000000u));
    }

    [Fact]
    public void KeyValueTableGrowsByOnePair()
    {
        var table = (ATL.CSimpleMap*)Module1.@new((uint)sizeof(ATL.CSimpleMap));
        char* key1 = (char*)1, value1 = (char*)2, key2 = (char*)3, value2 = (char*)4;
        Assert.Equal(1, Module1.GrowKeyValueTable(table, &key1, &value1));
        Assert.Equal(1, Module1.GrowKeyValueTable(table, &key2, &value2));

        // The table's first three ints are the key array, the value array and the pair count.
        var slots = (int*)table;
        // The value array is taken first, to match the order in which two 8-byte @new calls reuse
        // the freed arrays.
        var arrays = new[] { slots[1], slots[0] };
        Assert.Equal(new[] { 1, 3, 2, 4, 2 }, new[] { ((int*)slots[0])[0], ((int*)slots[0])[1], ((int*)slots[1])[0], ((int*)slots[1])[1], slots[2] });
        Module1.ReleaseKeyValueBuffers(table);
        Assert.Equal(new[] { 0, 0, 0 }, new[] { slots[0], slots[1], slots[2] });
        // The heap hands a freed block out again first, so reuse shows that it was freed.
        Assert.Equal(arrays, new[] { (int)Module1.@new(8), (int)Module1.@new(8) });

        var block = (ATL.CHeapPtr*)Module1.@new((uint)sizeof(ATL.CHeapPtr));
        var buffer = (int)Module1.@new(16);
        *(int*)block = buffer;
        Module1.ReleaseBlockBuffer(block);
        Assert.Equal(new[] { 0, buffer }, new[] { *(int*)block, (int)Module1.@new(16) });
    }
}
