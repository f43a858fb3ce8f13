/*
 * Holds a file name with its original and compressed sizes and a zipped flag. A comparer orders
 * attachments by compressed size, largest first.
 */
using System;
using System.Collections.Generic;
using System.Collections;


namespace EvnoVel
{
    public class Attachment
    {
        /// <summary>
        /// Empty name, zero sizes and not zipped.
        /// </summary>
        public Attachment()
            : this(String.Empty, 0, false, 0)
        {
        }

        /// <summary>
        /// The compressed size defaults to 0.
        /// </summary>
        public Attachment(string name, long size, bool zipped)
            : this(name, size, zipped, 0)

        {
        }

        public Attachment(string name, long size, bool zipped, long compressedSize)
        {
            this.FileName = name;
            this.Size = size;
            this.Zipped = zipped;
            // Left at 0 by the shorter constructors, even when zipped is true.
            this.CompressedSize = compressedSize;
        }

        public bool Zipped
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public long CompressedSize
        {
            get;
            set;
        }

        public long Size
        {
            get;
            set;
        }


        
    }

    public class AttachmentCompareClass : IComparer<Attachment>
    {
        #region IComparer<Attachment> Members

        /// <summary>
        /// Returns -1 when x has the larger compressed size, so sorting puts it first. For example,
        /// sizes 500 and 200 give -1, placing 500 ahead. Equal sizes give 0, and List.Sort then
        /// keeps no fixed order between them.
        /// </summary>
        int IComparer<Attachment>.Compare(Attachment x, Attachment y)
        {
            int rVal = 0;

            if (x.CompressedSize > y.CompressedSize)
            {
                rVal = -1;
            }
            else if (x.CompressedSize < y.CompressedSize)
            {
                rVal = 1;
            }
            else
            {
                rVal = 0;
            }

            return rVal;
        }

        #endregion
    }
}
