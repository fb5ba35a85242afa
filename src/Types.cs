using System.Runtime.InteropServices;

/// <summary>
/// The update tool: label GCHandle slots at 0x48..0x58, the SignInUtil handle at 104, the family
/// flags map (std.FamilyFlagsMap) at 132, the delta logger pointer at 172, the library table (std.LibraryIdMap) at 176
/// and the association GUID string handle at 192.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 196)]
internal struct C4UpdateTool
{
}

/// <summary>
/// String GCHandle slots at 32..64: child name, attribute name, sub-node XPath, six accepted values.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 68)]
internal struct C4RestoreDeltas
{
}

/// <summary>
/// The backup path CString at +8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct C4TemplateBackup
{
}

/// <summary>
/// The Category GCHandle at +0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct C4NetCatWrapper
{
}

/// <summary>
/// The module handle at +4.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct CCCBLHelper
{
}

/// <summary>
/// The family GUID CString at +0 and the library GUID CString at +8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct CFamilyProperties
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct IntPtrSlot
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct SignInHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GenericHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ApplicationHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct DocumentHandle
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ContentCenterHandle
{
}
