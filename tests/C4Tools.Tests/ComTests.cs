using System;
using System.Runtime.InteropServices;
using CCServerProxies.Content;
using Xunit;

public unsafe class CategoryTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own zeroed wrapper, whose
    /// first 4 bytes hold the handle of the category under test.
    /// </summary>
    private readonly C4NetCatWrapper* wrapper = (C4NetCatWrapper*)Module1.@new((uint)sizeof(C4NetCatWrapper));

    [Fact]
    public void ParametersAreFoundByInternalName()
    {
        // The second parameter has its own random id, so the lookup must match on InternalName
        // rather than return the first element.
        var wanted = new CategoryParameter { InternalName = Guid.NewGuid() };
        *(int*)wrapper = Native.Handle(new Category { CategoryParameter = new[] { wanted, new CategoryParameter { InternalName = Guid.NewGuid() } } });

        Assert.True(Module1.HasCategoryParameters(wrapper));
        Assert.Same(wanted, Module1.FindCategoryParameter(wrapper, wanted.InternalName));
        Assert.Null(Module1.FindCategoryParameter(wrapper, Guid.NewGuid()));
        // Freeing the handle also zeroes the slot, which the next assert reads.
        Module1.FreeCategoryHandle(wrapper);
        Assert.Equal(0, *(int*)wrapper);
    }

    [Fact]
    public void MissingCategoriesOrParametersFindNothing()
    {
        // A null category, one whose parameter array is null and one with an empty array must all
        // report no parameters.
        foreach (var category in new[] { null, new Category(), new Category { CategoryParameter = new CategoryParameter[0] } })
        {
            *(int*)wrapper = Native.Handle(category);
            Assert.False(Module1.HasCategoryParameters(wrapper));
            Assert.Null(Module1.FindCategoryParameter(wrapper, Guid.Empty));
        }
    }
}

public unsafe class ComSupportTests
{
    /// <summary>
    /// SetLastError makes the marshaller record errno after the call, which GetLastError reads
    /// through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    [Fact]
    public void BstrsAreCopiedOrAttachedAndCounted()
    {
        var bstr = (_bstr_t*)Module1.@new((uint)sizeof(_bstr_t));
        // The embedded terminator tells the length-aware copy apart from the copies that stop at
        // the first terminator.
        var source = Native.Chars("a\0b");

        // With the copy flag set the data goes into a new BSTR; reading it back by byte length
        // shows that all three characters, embedded terminator included, were kept.
        Module1.InitBstrFromBuffer(bstr, source, true);
        Assert.True(bstr->m_Data->m_wstr != source);
        Assert.Equal("a\0b", new string(bstr->m_Data->m_wstr, 0, (int)Module1.SysStringByteLen(bstr->m_Data->m_wstr) / 2));
        Module1.ReleaseBstr(bstr);
        // Releasing a second time must leave m_Data null rather than fail.
        Module1.ReleaseBstr(bstr);
        Assert.True(bstr->m_Data == null);

        // With the flag clear the caller's buffer is attached as is, not copied.
        Module1.InitBstrFromBuffer(bstr, source, false);
        Assert.True(bstr->m_Data->m_wstr == source);
        // InitBstrFromWide stops at the first terminator, so only "a" is copied, and the new data
        // starts with a reference count of 1.
        Module1.InitBstrFromWide(bstr, source);
        Assert.True(bstr->m_Data->m_wstr != source && new string(bstr->m_Data->m_wstr) == "a" && bstr->m_Data->m_RefCount == 1);
        Module1.InitBstrFromWide(bstr, null);
        Assert.True(bstr->m_Data->m_wstr == null);

        var attached = Native.Chars("x");
        var shared = bstr->m_Data;
        // A count of 2 means a second owner: attaching must give this _bstr_t new data and drop
        // the shared data to 1 instead of freeing it.
        shared->m_RefCount = 2;
        Module1.AttachBstrString(bstr, attached);
        Assert.True(bstr->m_Data->m_wstr == attached && bstr->m_Data->m_RefCount == 1 && shared->m_RefCount == 1);
        bstr->m_Data->m_RefCount = 2;
        // ReleaseBstrData returns the count after the decrement: 2 gives 1, then 1 gives 0 and
        // frees the data block and the attached string.
        Assert.Equal(1u, Module1.ReleaseBstrData(bstr->m_Data));
        Assert.Equal(0u, Module1.ReleaseBstrData(bstr->m_Data));
        // The heap hands a freed block out again first, so reuse shows that it was freed.
        Assert.True(Module1.@new((uint)sizeof(_bstr_t.Data_t)) == bstr->m_Data && Native.Chars("y") == attached);

        var comBstr = (ATL.CComBSTR*)Module1.@new((uint)sizeof(ATL.CComBSTR));
        // FreeComBstr frees m_str, so the next allocation of that size returns the same block.
        comBstr->m_str = Native.Chars("z");
        Module1.FreeComBstr(comBstr);
        Assert.True(Native.Chars("w") == comBstr->m_str);
    }

    [Fact]
    public void VariantsHoldShortsAndBools()
    {
        var variant = (_variant_t*)Module1.@new((uint)sizeof(_variant_t));
        // vt 2 is VT_I2, so the short is stored in iVal.
        Assert.Equal(5, Module1.InitVariantFromInt16OrBool(variant, 5, 2)->iVal);
        Assert.Equal(2, variant->vt);
        // With vt 11 (VT_BOOL) any non-zero value becomes VARIANT_TRUE (-1) and zero stays 0.
        Assert.Equal(-1, Module1.InitVariantFromInt16OrBool(variant, 3, 11)->boolVal);
        Assert.Equal(0, Module1.InitVariantFromInt16OrBool(variant, 0, 11)->boolVal);
        Assert.Equal(11, variant->vt);
        Module1.ClearVariant(variant);
        Assert.Equal(0, variant->vt);
        // vt 3 (VT_I4) is neither accepted type, so the call throws with E_INVALIDARG.
        Assert.Equal(unchecked((int)0x80070057), Assert.Throws<COMException>(() => Module1.InitVariantFromInt16OrBool(variant, 1, 3)).ErrorCode);
    }

    [Fact]
    public void ErrorsBecomeExceptionsAndHResults()
    {
        // E_OUTOFMEMORY maps to OutOfMemoryException; other failure codes map to a COMException
        // carrying the code.
        Assert.Throws<OutOfMemoryException>(() => Module1.ThrowOnHResult(unchecked((int)0x8007000E)));
        Assert.Equal(unchecked((int)0x80004005), Assert.Throws<COMException>(() => Module1.ThrowOnHResult(unchecked((int)0x80004005))).ErrorCode);
        // A positive Win32 code becomes 0x80070000 | code (5 gives 0x80070005); 0 stays 0, and a
        // value that is already an HRESULT passes through.
        Assert.Equal(unchecked((int)0x80070005), Module1.ConvertWin32ErrorToHResult(5));
        Assert.Equal(0, Module1.ConvertWin32ErrorToHResult(0));
        Assert.Equal(unchecked((int)0x80004005), Module1.ConvertWin32ErrorToHResult(0x80004005));
        // close(-1) fails with EBADF (9 on Linux), so the last-error HRESULT is 0x80070009.
        close(-1);
        Assert.Equal(unchecked((int)0x80070009), Module1.GetLastHResult());

        // Holds two zeroed 16-byte GUIDs side by side, addressed here as eight ints.
        var guids = (_GUID*)Module1.@new(32);
        // Each pass first makes the GUIDs differ in one word only, so every word must take part in
        // the comparison; once the last pass has set the first GUID's words, the two are equal.
        for (var word = 0; word < 4; word++)
        {
            ((int*)guids)[4 + word] = 1;
            Assert.Equal(0, Module1.InlineIsEqualGUID(&guids[0], &guids[1]));
            ((int*)guids)[word] = 1;
        }
        Assert.Equal(1, Module1.InlineIsEqualGUID(&guids[0], &guids[1]));
    }

    [Fact]
    public void HostPointersAreCheckedAndDispatched()
    {
        var slot = (int*)Module1.@new(4);
        const int EPointer = unchecked((int)0x80004003);
        Assert.Equal(EPointer, Assert.Throws<COMException>(() => Module1.GetApplicationOrThrow((ApplicationHandle*)slot)).ErrorCode);
        Assert.Equal(EPointer, Assert.Throws<COMException>(() => Module1.GetDocumentOrThrow((DocumentHandle*)slot)).ErrorCode);
        Assert.Equal(EPointer, Assert.Throws<COMException>(() => Module1.GetContentCenterOrThrow((ContentCenterHandle*)slot)).ErrorCode);
        // With 0 as the second argument a null handle is only reported; with 1 it throws.
        Assert.True(Module1.IsNullDocumentHandle((DocumentHandle*)slot, 0));
        Assert.Throws<COMException>(() => Module1.IsNullDocumentHandle((DocumentHandle*)slot, 1));

        var document = (Document*)Module1.@new(16);
        *slot = (int)document;
        // All three getters return the stored pointer unchanged, whatever host type they are read
        // as.
        Assert.True(Module1.GetApplicationOrThrow((ApplicationHandle*)slot) == (Application*)document);
        Assert.True(Module1.GetDocumentOrThrow((DocumentHandle*)slot) == document);
        Assert.True(Module1.GetContentCenterOrThrow((ContentCenterHandle*)slot) == (ContentCenter*)document);
        Assert.False(Module1.IsNullDocumentHandle((DocumentHandle*)slot, 0));
        Assert.Equal(0, Module1.InvokeDocumentMethod(document));
        Assert.Equal(((nint)document, 50332169, (ushort)1), Module1.LastDispatchCall);
        Assert.Equal(EPointer, Module1.InvokeDocumentMethod(null));
    }
}
