/*
 * Turns the module's numbered messages into text for the delta logger and looks up library and
 * family data for the update tool. Messages come from a four-entry table of native strings that is
 * built on first use and torn down by OnProcessExit. A message id is formatted with the family
 * name into a local string, handed to the tool's log or audit overload, then released. Library
 * internal ids are served from the tool's table and, on a miss, refilled from the server's list
 * for the partition. Family flags are read through a pointer kept in the map at tool+132.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using CCServerProxies.KnowledgeLibrary;
using Connectivity.Library.Common.ContentCenter.Objects;

internal partial class Module1
{
    /// <summary>
    /// Message ids map to table slots as id minus 13046; for example 13048 gives slot 2, "Health
    /// status set for {0}.". Only 13046 to 13049 have an entry.
    /// </summary>
    private const uint FirstMessageId = 13046u;

    // The module's message table: CStrings for messages 13046..13049, loaded on first use.
    private static unsafe NativeBlock* messageTable;

    internal static unsafe NativeBlock* GetFamilyKey(CFamilyProperties* family)
    {
        // The family key sits at offset 0, so the same address is reinterpreted as a string block.
        return (NativeBlock*)family;
    }

    internal static unsafe NativeBlock* GetFamilyLibraryLocation(CFamilyProperties* family)
    {
        return (NativeBlock*)((long)family + 8);
    }

    /// <summary>
    /// The delta logger holds two TextWriter GCHandles: the log at +0 and the audit at +4.
    /// </summary>
    internal static unsafe void WriteDeltaLog(void* deltaLogger, NativeBlock* str)
    {
        // The first int of the logger is the log writer's GCHandle.
        WriteDeltaLine(*(int*)deltaLogger, str);
    }

    internal static unsafe void WriteDeltaAudit(void* deltaLogger, NativeBlock* str)
    {
        WriteDeltaLine(*(int*)((long)deltaLogger + 4), str);
    }

    private static unsafe void WriteDeltaLine(int writerHandle, NativeBlock* str)
    {
        // The stored int is widened back to an IntPtr, so this only finds the writer if the handle
        // value fitted in 32 bits when it was stored.
        GCHandle handle = (GCHandle)new IntPtr(writerHandle);
        ((TextWriter)handle.Target).WriteLine(new string(GetStringChars((StringData*)str)));
    }

    internal static unsafe void ForwardDeltaLogMessage(C4UpdateTool* tool, uint id, NativeBlock* familyName)
    {
        // The message lives on this stack frame and is released right after forwarding, so the
        // callee must not keep the pointer past its return.
        NativeBlock message = FormatModuleMessage(id, familyName);
        ForwardDeltaLogMessage(tool, &message);
        ReleaseString(&message);
    }

    internal static unsafe void ForwardDeltaAuditMessage(C4UpdateTool* tool, uint id, NativeBlock* familyName)
    {
        NativeBlock message = FormatModuleMessage(id, familyName);
        ForwardDeltaAuditMessage(tool, &message);
        ReleaseString(&message);
    }

    private static unsafe NativeBlock FormatModuleMessage(uint id, NativeBlock* familyName)
    {
        if (messageTable == null)
        {
            LoadMessageTable();
        }
        // For id 13047 this picks slot 1 and string.Format puts the family name into {0}, giving
        // "Derived family link could not be updated for Hex Bolt.".
        string format = new string(GetStringChars((StringData*)&messageTable[id - FirstMessageId]));
        string text = string.Format(format, new string(GetStringChars((StringData*)familyName)));
        // Returned by value; the caller owns the string and must pass it to ReleaseString.
        NativeBlock message = default;
        fixed (char* chars = text)
        {
            AssignString(&message, chars);
        }
        return message;
    }

    private static unsafe void LoadMessageTable()
    {
        string[] messages =
        {
            "Derived family link updated for {0}.",
            "Derived family link could not be updated for {0}.",
            "Health status set for {0}.",
            "Health status could not be set for {0}.",
        };
        // One allocation holds all four blocks back to back, so OnProcessExit frees them with a
        // single delete.
        var table = (NativeBlock*)@new((uint)(messages.Length * sizeof(NativeBlock)));
        for (var i = 0; i < messages.Length; i++)
        {
            fixed (char* chars = messages[i])
            {
                AssignString(&table[i], chars);
            }
        }
        // Set only after every entry is filled, so a non-null table is always complete. The exit
        // handler is registered once for each load.
        messageTable = table;
        RegisterExitHandler();
    }

    internal static unsafe void OnProcessExit()
    {
        if (messageTable == null)
        {
            return;
        }
        // The count is fixed at 4, matching the four messages LoadMessageTable writes.
        for (var i = 0; i < 4; i++)
        {
            ReleaseString(&messageTable[i]);
        }
        delete(messageTable);
        // Clearing the field lets a later FormatModuleMessage load the table again.
        messageTable = null;
    }

    /// <summary>
    /// The library's internal id: from the table, else from the server's list of the partition's
    /// libraries, which then fills the table. Null for a library the server does not know or a key
    /// that is not a GUID.
    /// </summary>
    internal static unsafe string FindLibraryInternalName(SignInUtil signIn, NativeBlock* libraryGuid, std.LibraryIdMap* table, long partitionId)
    {
        // Guid.TryParse accepts forms such as braced or upper-case text. Keys go through
        // guid.ToString(), which gives lower-case hyphenated text, so every form of one GUID hits
        // the same entry.
        if (!Guid.TryParse(new string(GetStringChars((StringData*)libraryGuid)), out Guid guid))
        {
            return null;
        }
        var internalIds = MapOf<string>(table, true);
        if (!internalIds.TryGetValue(guid.ToString(), out string internalId))
        {
            // Every miss makes one server call and rewrites the entries for the whole partition,
            // so a GUID the server does not know costs a call on each lookup.
            foreach (var library in KnowledgeLibraryServiceMethods.GetLibraries(signIn.GetAnonymousSecurityContext(), partitionId))
            {
                internalIds[library.LibraryGuid.ToString()] = library.InternalName;
            }
            // If the refreshed list still lacks the GUID, internalId stays null.
            internalIds.TryGetValue(guid.ToString(), out internalId);
        }
        return internalId;
    }

    /// <summary>
    /// The library's numeric id; 0 when the library is unknown.
    /// </summary>
    internal static unsafe int GetLibraryNumericId(C4UpdateTool* tool, NativeBlock* library)
    {
        var info = GetLibraryInfo(tool, library);
        return info == null ? 0 : info.LibraryId;
    }

    /// <summary>
    /// The family's flags from the map at tool+132; 0 when it has none.
    /// </summary>
    internal static unsafe uint GetFamilyFlags(C4UpdateTool* tool, NativeBlock* famId)
    {
        var flags = MapOf<nint>((std.FamilyFlagsMap*)((long)tool + 132), false);
        if (flags == null || !flags.TryGetValue(new string(GetStringChars((StringData*)famId)), out nint value))
        {
            return 0;
        }
        // The map value is the address of the family's flags word, which is read as a uint.
        return *(uint*)value;
    }
}
