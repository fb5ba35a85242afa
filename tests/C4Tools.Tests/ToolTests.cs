/*
 * Unit tests that reach into native tool and template-backup memory through raw pointers. They
 * check three things: family flag clearing, lazy label caching, and delta message forwarding to
 * log and audit writers. Each test builds fresh native objects, so no state is shared between
 * facts.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class ToolStateTests
{
    [Fact]
    public void ClearingTheFamilyFlagKeepsTheOtherBits()
    {
        var tool = Native.NewTool();
        // Writes go straight into the flags map at offset 132, so the clear calls below act on
        // values set without the module's setters.
        var flags = (std.FamilyFlagsMap*)((long)tool + 132);
        *Module1.GetFamilyFlagsSlot(flags, Native.Str("F1")) = 7;
        *Module1.GetFamilyFlagsSlot(flags, Native.Str("F2")) = 3;

        // The expected results show 7 becoming 3, so clearing drops the 4 bit and leaves the
        // others; F2 already holds 3 and is unchanged.
        Module1.ClearFamilyFlag(tool, Native.Str("F1"));
        Module1.ClearFamilyFlag(tool, Native.Str("F2"));
        Module1.ClearFamilyFlag(tool, Native.Str("F3"));

        Assert.Equal(3u, Module1.GetFamilyFlags(tool, Native.Str("F1")));
        Assert.Equal(3u, Module1.GetFamilyFlags(tool, Native.Str("F2")));
        // F3 was never set and still reads 0 after being cleared.
        Assert.Equal(0u, Module1.GetFamilyFlags(tool, Native.Str("F3")));
    }

    [Fact]
    public void LabelsAreMadeOnceThenCached()
    {
        var tool = Native.NewTool();
        Func<string[]> labels = () => new[]
        {
            Module1.GetCategoryLabel(tool), Module1.GetFamilyStringsLabel(tool), Module1.GetXmlLangLabel(tool),
            Module1.GetCategoriesLabel(tool), Module1.GetDomainNameLabel(tool),
        };
        Assert.Equal(new[] { "Category", "FamilyStrings", "xml:lang", "Categories", "DomainName" }, labels());

        // Five 4-byte slots at 0x48, 0x4C, 0x50, 0x54 and 0x58 are overwritten, one for each label
        // getter. The second call then returns "cached" from each slot instead of building a new
        // label.
        for (var offset = 0x48; offset <= 0x58; offset += 4)
        {
            var slot = GCHandle.FromIntPtr((IntPtr)(*(int*)((long)tool + offset)));
            slot.Target = "cached";
        }
        Assert.All(labels(), label => Assert.Equal("cached", label));
        Assert.Equal("tester", Module1.GetSignInUtilFromHandle(tool).GetSecurityContext().UserName);
    }

    [Fact]
    public void DeltaMessagesNameTheFamilyAndNeedALogger()
    {
        var log = new StringWriter();
        var audit = new StringWriter();
        Module1.ForwardDeltaLogMessage(Native.NewTool(log, audit), 13048u, Native.Str("Nut"));
        Module1.ForwardDeltaAuditMessage(Native.NewTool(log, audit), 13049u, Native.Str("Nut"));
        Module1.OnProcessExit();
        Module1.ForwardDeltaLogMessage(Native.NewTool(log, audit), 13046u, Native.Str("Pin"));

        // Tools made without writers add no text; only three lines in all are expected across both
        // writers.
        Module1.ForwardDeltaLogMessage(Native.NewTool(), 13046u, Native.Str("Nut"));
        Module1.ForwardDeltaAuditMessage(Native.NewTool(), 13047u, Native.Str("Nut"));

        Assert.Equal("Health status set for Nut.\nDerived family link updated for Pin.\n".Replace("\n", Environment.NewLine), log.ToString());
        Assert.Equal("Health status could not be set for Nut." + Environment.NewLine, audit.ToString());
    }
}

public unsafe class TemplateBackupTests
{
    [Fact]
    public void BackupNamesAreSanitized()
    {
        var backup = (C4TemplateBackup*)Module1.@new((uint)sizeof(C4TemplateBackup));
        *(NativeBlock*)((long)backup + 8) = *Native.Str("/backups/Bolt.ipt");
        var name = Native.Str("  a/b:c?\\<>*|$ ");

        // Spaces are trimmed at both ends, and each of the seven characters ?\<>*|$ after "c"
        // becomes its own underscore, as do / and :.
        Module1.SanitizeFileName(backup, name);

        Assert.Equal("a_b_c_______", Native.Text(name));
        // Sanitizing the name leaves the stored backup path untouched.
        Assert.Equal("/backups/Bolt.ipt", new string(Module1.GetBackupPath(backup)));
        fixed (char* guid = "{00000000-0000-0000-0000-000000000000}")
        {
            Assert.False(Module1.IsPackageFamilyMatch(backup, Native.Family(Guid.Empty), guid));
        }
    }
}
