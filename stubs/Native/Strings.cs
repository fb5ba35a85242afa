// Stand-in for MFC's CString and the Windows string calls (lstrlenW, CharNextW). NativeBlock,
// StringData, StringStorage and StringHolder are one layout: a pointer to the characters on the
// heap stand-in, or null for the empty string.
using System;

internal unsafe struct NativeBlock
{
    public char* m_pszData;
}

internal unsafe struct StringData
{
    public char* m_pszData;
}

internal unsafe struct StringStorage
{
    public char* m_pszData;
}

internal unsafe struct StringHolder
{
    public char* m_pszData;
}

internal partial class Module1
{
    private static unsafe char* emptyString;

    internal static unsafe int lstrlenW(char* text)
    {
        var length = 0;
        if (text != null)
        {
            while (text[length] != '\0')
            {
                length++;
            }
        }
        return length;
    }

    /// <summary>
    /// A surrogate pair is stepped over whole; the terminator is never passed.
    /// </summary>
    internal static unsafe char* CharNextW(char* text)
    {
        if (*text == '\0')
        {
            return text;
        }
        return char.IsSurrogatePair(text[0], text[1]) ? text + 2 : text + 1;
    }

    /// <summary>
    /// Never null: an empty string reads as a shared terminator.
    /// </summary>
    internal static unsafe char* GetStringChars(StringData* str)
    {
        if (str->m_pszData != null)
        {
            return str->m_pszData;
        }
        if (emptyString == null)
        {
            emptyString = (char*)@new(2);
        }
        return emptyString;
    }

    internal static unsafe bool IsStringEmpty(StringData* str)
    {
        return lstrlenW(str->m_pszData) == 0;
    }

    /// <summary>
    /// Copies text onto the heap stand-in; the old characters are freed afterwards, so text may
    /// point into them.
    /// </summary>
    internal static unsafe void AssignString(NativeBlock* str, char* text)
    {
        var old = str->m_pszData;
        var length = (uint)lstrlenW(text);
        str->m_pszData = (char*)@new(length * 2 + 2);
        Buffer.MemoryCopy(text, str->m_pszData, length * 2, length * 2);
        free((nint)old);
    }

    internal static unsafe void ReleaseString(NativeBlock* str)
    {
        free((nint)str->m_pszData);
        str->m_pszData = null;
    }

    internal static unsafe void ReplaceChar(NativeBlock* str, char oldChar, char newChar)
    {
        for (var c = str->m_pszData; c != null && *c != '\0'; c++)
        {
            if (*c == oldChar)
            {
                *c = newChar;
            }
        }
    }

    /// <summary>
    /// Trims white space at both ends.
    /// </summary>
    internal static unsafe void NormalizeString(NativeBlock* str)
    {
        var text = new string(GetStringChars((StringData*)str)).Trim();
        fixed (char* chars = text)
        {
            AssignString(str, chars);
        }
    }

    internal static unsafe int CompareStrings(NativeBlock* str, char* other)
    {
        return string.CompareOrdinal(new string(GetStringChars((StringData*)str)), new string(other));
    }
}
