// Stand-in for COM support (_bstr_t, _variant_t, VariantClear, _com_issue_error, raw dispatch), the
// MFC and C runtime error calls, _atexit_m, and the Windows calls GetLastError, FreeLibrary and
// InterlockedDecrement. The CAD host's COM objects are not rebuilt: Application, Document,
// ContentCenter and IDispatch are opaque, and the dispatch stand-in only records the last call.
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal struct Application
{
}

internal struct Document
{
}

internal struct ContentCenter
{
}

internal struct IDispatch
{
}

internal unsafe struct _GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    public fixed byte Data4[8];
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal unsafe struct tagVARIANT
{
    [FieldOffset(0)]
    public ushort vt;
    [FieldOffset(8)]
    public char* bstrVal;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct _variant_t
{
    [FieldOffset(0)]
    public ushort vt;
    [FieldOffset(8)]
    public short iVal;
    [FieldOffset(8)]
    public short boolVal;
}

internal unsafe struct _bstr_t
{
    public Data_t* m_Data;

    internal struct Data_t
    {
        public char* m_wstr;
        public sbyte* m_str;
        public uint m_RefCount;
    }
}

internal partial class Module1
{
    /// <summary>
    /// The last call that reached the host's dispatch stand-in: pointer, dispatch id and flags.
    /// </summary>
    internal static (nint Pointer, int DispId, ushort Flags) LastDispatchCall;

    internal static void AfxThrowMemoryException()
    {
        throw new OutOfMemoryException();
    }

    internal static void AfxThrowOleException(int hr)
    {
        throw new COMException(null, hr);
    }

    internal static void _com_issue_error(int hr)
    {
        throw new COMException(null, hr);
    }

    internal static void AfxThrowInvalidArgException()
    {
        throw new ArgumentException();
    }

    internal static void _invalid_parameter_noinfo()
    {
        throw new ArgumentException("invalid parameter");
    }

    /// <summary>
    /// Runs the function when the process exits.
    /// </summary>
    internal static unsafe int _atexit_m(delegate*<void> function)
    {
        var address = (nint)function;
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => ((delegate*<void>)address)();
        return 0;
    }

    internal static uint GetLastError()
    {
        return (uint)Marshal.GetLastWin32Error();
    }

    [DllImport("libc")]
    private static extern int dlclose(IntPtr handle);

    internal static unsafe int FreeLibrary(void* module)
    {
        return dlclose((nint)module) == 0 ? 1 : 0;
    }

    internal static unsafe int InterlockedDecrement(int* value)
    {
        return Interlocked.Decrement(ref *value);
    }

    /// <summary>
    /// Frees a VT_BSTR value and leaves the variant VT_EMPTY.
    /// </summary>
    internal static unsafe int VariantClear(tagVARIANT* variant)
    {
        if (variant->vt == 8)
        {
            SysFreeString(variant->bstrVal);
        }
        variant->vt = 0;
        return 0;
    }

    internal static unsafe int _com_dispatch_raw_method(IDispatch* dispatch, int dispId, ushort flags, ushort vtRet, int pvRet, int format)
    {
        if (dispatch == null)
        {
            return -0x7fffbffd;
        }
        LastDispatchCall = ((nint)dispatch, dispId, flags);
        return 0;
    }
}
