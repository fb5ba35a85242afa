// Stand-in for ATL's types (CComBSTR, CComCriticalSection, CRegKey, the registrar's parse buffer,
// CSimpleMap, CHeapPtr and CTempBuffer) and for the Windows critical section and registry calls.
// An HKEY is a GCHandle to a Microsoft.Win32.RegistryKey, so Mono's registry does the work.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

internal struct _RTL_CRITICAL_SECTION
{
    public IntPtr DebugInfo;
    public int LockCount;
    public int RecursionCount;
    public IntPtr OwningThread;
    public IntPtr LockSemaphore;
    public UIntPtr SpinCount;
}

/// <summary>
/// CTempBuffers of wide characters: a pointer slot, then 1024 inline bytes (256 for the small one).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1028)]
internal struct WideTempBuffer
{
}

[StructLayout(LayoutKind.Sequential, Size = 260)]
internal struct SmallWideTempBuffer
{
}

/// <summary>
/// A CTempBuffer of bytes: a pointer slot, then 256 inline bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 260)]
internal struct ByteTempBuffer
{
}

namespace ATL
{
    internal unsafe struct CComBSTR
    {
        public char* m_str;
    }

    internal struct CComCriticalSection
    {
        public _RTL_CRITICAL_SECTION m_sec;
    }

    internal unsafe struct CRegKey
    {
        public void* m_hKey;
    }

    internal struct CRegParser
    {
        internal unsafe struct CParseBuffer
        {
            public int m_nLength;
            public int m_nMax;
            public char* m_pchData;
        }
    }

    /// <summary>
    /// The key array at +0, the value array at +4 and the count at +8, with 4-byte entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct CSimpleMap
    {
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        internal struct Wrapper
        {
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct CHeapPtr
    {
    }
}

internal partial class Module1
{
    internal static unsafe void InitializeCriticalSection(_RTL_CRITICAL_SECTION* section)
    {
        *section = default;
        section->LockCount = -1;
    }

    internal static unsafe void AllocateWideHeapBuffer(WideTempBuffer* buffer, uint bytes)
    {
        AllocateHeapBuffer((int*)buffer, bytes);
    }

    internal static unsafe void AllocateSmallWideHeapBuffer(SmallWideTempBuffer* buffer, uint bytes)
    {
        AllocateHeapBuffer((int*)buffer, bytes);
    }

    internal static unsafe void AllocateByteHeapBuffer(ByteTempBuffer* buffer, uint bytes)
    {
        AllocateHeapBuffer((int*)buffer, bytes);
    }

    private static unsafe void AllocateHeapBuffer(int* slot, uint bytes)
    {
        var block = @new(bytes);
        if (block == null)
        {
            ThrowOnHResult(-0x7ff8fff2);
        }
        *slot = (int)block;
    }

    // A null handle or one that holds no key is bad; Mono cannot check a stale handle value.
    private static unsafe RegistryKey KeyOf(void* hKey)
    {
        return hKey == null ? null : GCHandle.FromIntPtr((nint)hKey).Target as RegistryKey;
    }

    /// <summary>
    /// Strings lose their terminator; a multi-string is split at its terminators, and the empty
    /// string that closes it is dropped. Returns 6 for a bad handle.
    /// </summary>
    internal static unsafe int RegSetValueExW(void* hKey, char* name, int reserved, uint type, byte* data, uint size)
    {
        var key = KeyOf(hKey);
        if (key == null)
        {
            return 6;
        }
        var valueName = name == null ? "" : new string(name);
        var text = new string((char*)data, 0, (int)size / 2);
        switch (type)
        {
            case 1:
            case 2:
                key.SetValue(valueName, text.TrimEnd('\0'), type == 1 ? RegistryValueKind.String : RegistryValueKind.ExpandString);
                break;
            case 7:
                key.SetValue(valueName, text.TrimEnd('\0').Split('\0'), RegistryValueKind.MultiString);
                break;
            default:
                var bytes = new byte[size];
                Marshal.Copy((nint)data, bytes, 0, (int)size);
                key.SetValue(valueName, bytes, RegistryValueKind.Binary);
                break;
        }
        return 0;
    }

    internal static unsafe int RegCloseKey(void* hKey)
    {
        var key = KeyOf(hKey);
        if (key == null)
        {
            return 6;
        }
        key.Close();
        GCHandle.FromIntPtr((nint)hKey).Free();
        return 0;
    }
}
