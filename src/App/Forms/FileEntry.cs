/*
 * Declares FileEntry, a RecordSnapshot subclass that carries name and owner texts, a comment,
 * integer flags and a list of Extent runs. It also declares Extent, an offset and length pair
 * whose ToString joins the two numbers with a StringTable separator.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using App;
using App.Forms;
using App.Resources;
using Core;

namespace App.Forms
{
    public class FileEntry : RecordSnapshot
    {
        public string Name;
        public string DisplayName;
        public string Owner;
        public string OwnerName;
        public string Comment;
        public int Flags;
        public List<Extent> Extents = new List<Extent>();

        public FileEntry(FormatDefinition parent, Int64 startOffset)
            : base(parent, startOffset)
        {
		}
    }
}

namespace Core
{
    public struct Extent
    {
        public Int64 Offset;
        public int Length;

        public override string ToString()
        {
            return this.Offset.ToString() + StringTable.CachedText16() + Length.ToString();
        }
    }
}
