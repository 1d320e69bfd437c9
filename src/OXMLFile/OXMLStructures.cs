/*
 * Small mutable value holders: integer sizes and rectangles, a double-precision size, and a
 * file-name wrapper that orders names with the Windows logical string comparison.
 */
using System;
using System.Runtime.InteropServices;

namespace OptiOpenXML.OXMLFile
{
    class OXMLSize
    {
        public long width;
        public long height;
        public OXMLSize() { }

        public OXMLSize(OXMLSize size)
        {
            this.width = size.width;
            this.height = size.height;
        }

        public OXMLSize(long width, long height)
        {
            this.width = width;
            this.height = height;
        }
    }


    class OXMLRect
    {
        public long left;
        public long top;
        public long right;
        public long bottom;

        /// <summary>
        /// Compares fields with null awareness, and two nulls count as equal. The class does not
        /// override instance Equals or ==, which still compare references.
        /// </summary>
        public static bool Equals(OXMLRect a, OXMLRect b)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;

            return a.left == b.left && a.top == b.top && a.right == b.right && a.bottom == b.bottom;
        }
    }

    class SizeD
    {
        public double width;
        public double height;

        public SizeD(double width, double height)
        {
            this.width = width;
            this.height = height;
        }

        public SizeD(SizeD size)
        {
            this.width = size.width;
            this.height = size.height;
        }

        /// <summary>
        /// readonly fixes only the reference; the shared instance's public fields stay writable, so
        /// writing to them would change Infinity for every user.
        /// </summary>
        public static readonly SizeD Infinity = new SizeD(double.PositiveInfinity, double.PositiveInfinity);
    }

    class FileNameText : IComparable<FileNameText>, IComparable
    {
        string text;

        public FileNameText(string filename)
        {
            this.text = filename;
        }

        public string Text { get { return text; } }

        public override string ToString()
        {
            return text;
        }

        public override bool Equals(object obj)
        {
            // Ordinal, case-sensitive string equality that matches GetHashCode; it differs from
            // CompareTo, so "A.png" and "a.png" compare as 0 but are not equal.
            return (this.text == ((FileNameText)obj).text);
        }

        public override int GetHashCode()
        {
            return this.text.GetHashCode();
        }

        int IComparable<FileNameText>.CompareTo(FileNameText other)
        {
            // StrCmpLogicalW compares digit runs as numbers, so "img2.png" sorts before
            // "img10.png".
            return SafeNativeMethods.StrCmpLogicalW(this.text, other.text);
        }

        int IComparable.CompareTo(object obj)
        {
            FileNameText other = (FileNameText)obj;
            return SafeNativeMethods.StrCmpLogicalW(this.text, other.text);
        }

        /// <summary>
        /// SuppressUnmanagedCodeSecurity skips the runtime security stack walk on each native call.
        /// </summary>
        [System.Security.SuppressUnmanagedCodeSecurity]
        static class SafeNativeMethods
        {
            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "StrCmpLogicalW")]
            public static extern int StrCmpLogicalW(string psz1, string psz2);
        }
    }

}
