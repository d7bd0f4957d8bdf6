/*
 * Presents a mail client's drop of attachments as file names and in-memory streams, and leaves
 * every other format as the wrapped data object gives it. GetData parses the raw descriptor bytes
 * into names, and its "FileContents" case calls that first so that it asks GetContentFromCom for
 * one stream per name, by index. When any index fails over COM, the whole array is replaced by
 * what the wrapped object holds under "FileContents". Every other member forwards to the wrapped
 * object.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    /// <summary>
    /// Wraps the data object of a drop from a mail client. "FileGroupDescriptor" gives the names of
    /// the dropped attachments and "FileContents" one stream per name, in the same order; any other
    /// format is read from the wrapped object.
    /// </summary>
    public class OutlookDataObject : System.Windows.Forms.IDataObject
    {
        System.Windows.Forms.IDataObject underlyingDataObject;

        // A FILEDESCRIPTOR record: 72 bytes of flags, sizes and times, then the name of
        // MAX_PATH (260) characters, one byte each in the ANSI form and two in the Unicode form.
        const int FileDescriptorHeader = 72;
        /// <summary>
        /// With the header this makes a record of 332 bytes in the ANSI form and 592 bytes in the
        /// Unicode form.
        /// </summary>
        const int MaxPath = 260;

        public OutlookDataObject(System.Windows.Forms.IDataObject underlyingDataObject)
        {
            this.underlyingDataObject = underlyingDataObject;
        }

        public object GetData(string format)
        {
            switch (format)
            {
                case "FileGroupDescriptor":
                case "FileGroupDescriptorW":
                    {
                        // The Unicode form is read whenever it is offered, whichever of the two
                        // names was asked for, so both names give the same array.
                        bool unicode = underlyingDataObject.GetDataPresent("FileGroupDescriptorW");
                        MemoryStream descriptor = (MemoryStream)underlyingDataObject.GetData(unicode ? "FileGroupDescriptorW" : "FileGroupDescriptor");
                        byte[] bytes = descriptor.ToArray();
                        // The first four bytes hold the record count; the records follow with no
                        // gap.
                        int count = BitConverter.ToInt32(bytes, 0);
                        int charsize = unicode ? 2 : 1;
                        string[] filenames = new string[count];
                        for (int i = 0; i < count; i++)
                        {
                            // Skips the count, every earlier record and this record's header.
                            // Example in the Unicode form: the name of record 1 starts at 4 + 592
                            // + 72 = 668 and spans 520 bytes.
                            int start = 4 + i * (FileDescriptorHeader + MaxPath * charsize) + FileDescriptorHeader;
                            string name = unicode ? Encoding.Unicode.GetString(bytes, start, MaxPath * 2) : Encoding.Default.GetString(bytes, start, MaxPath);
                            // The name ends at its first NUL; without one, all 260 characters are
                            // kept.
                            filenames[i] = name.Substring(0, name.IndexOf('\0') < 0 ? name.Length : name.IndexOf('\0'));
                        }
                        return filenames;
                    }
                case "FileContents":
                    {
                        string[] filenames = (string[])GetData("FileGroupDescriptor");
                        MemoryStream[] contents = new MemoryStream[filenames.Length];
                        for (int i = 0; i < filenames.Length; i++)
                        {
                            contents[i] = GetContentFromCom(i);
                        }
                        if (Array.IndexOf(contents, null) >= 0)
                        {
                            // No COM data object to ask per index: the streams are those the data
                            // object holds under "FileContents".
                            object held = underlyingDataObject.GetData("FileContents");
                            // The held data may be one stream or an array; a single stream is
                            // wrapped so that the result is an array either way.
                            contents = held as MemoryStream[] ?? new MemoryStream[] { (MemoryStream)held };
                        }
                        return contents;
                    }
            }
            return underlyingDataObject.GetData(format);
        }

        /// <summary>
        /// The content of the attachment at index, asked from the COM data object of the drop;
        /// null where the drop has none or it cannot give that index.
        /// </summary>
        MemoryStream GetContentFromCom(int index)
        {
            // The cast succeeds only when the wrapped object also implements the COM data
            // interface; otherwise every index gives null and GetData uses the fallback.
            System.Runtime.InteropServices.ComTypes.IDataObject comDataObject = underlyingDataObject as System.Runtime.InteropServices.ComTypes.IDataObject;
            if (comDataObject == null) return null;
            try
            {
                FORMATETC format = new FORMATETC();
                format.cfFormat = (short)DataFormats.GetFormat("FileContents").Id;
                format.dwAspect = DVASPECT.DVASPECT_CONTENT;
                // lindex picks the attachment, numbered as in the descriptor.
                format.lindex = index;
                format.ptd = IntPtr.Zero;
                // Both storage kinds are accepted; the branches below handle whichever one the
                // source returns, and any other kind gives null.
                format.tymed = TYMED.TYMED_ISTREAM | TYMED.TYMED_HGLOBAL;
                STGMEDIUM medium;
                comDataObject.GetData(ref format, out medium);
                MemoryStream ms = new MemoryStream();
                if (medium.tymed == TYMED.TYMED_ISTREAM)
                {
                    IStream stream = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                    // GetObjectForIUnknown adds its own reference, so the pointer taken from the
                    // medium is released here and the wrapper is released after reading.
                    Marshal.Release(medium.unionmember);
                    System.Runtime.InteropServices.ComTypes.STATSTG stat;
                    stream.Stat(out stat, 0);
                    // Stat gives the stream's full size, which is read in one call into a buffer
                    // of that size.
                    byte[] buffer = new byte[stat.cbSize];
                    stream.Read(buffer, buffer.Length, IntPtr.Zero);
                    ms.Write(buffer, 0, buffer.Length);
                    Marshal.ReleaseComObject(stream);
                }
                else if (medium.tymed == TYMED.TYMED_HGLOBAL)
                {
                    IntPtr data = GlobalLock(medium.unionmember);
                    // GlobalLock gives the address of the memory block and GlobalSize its size in
                    // bytes; the block is unlocked once copied.
                    byte[] buffer = new byte[(int)GlobalSize(medium.unionmember)];
                    Marshal.Copy(data, buffer, 0, buffer.Length);
                    GlobalUnlock(medium.unionmember);
                    ms.Write(buffer, 0, buffer.Length);
                }
                else
                {
                    return null;
                }
                // Rewound so that the caller reads from the first byte.
                ms.Position = 0;
                return ms;
            }
            catch
            {
                // Any COM error, such as a format or index the source does not offer, gives null
                // and so triggers the fallback in GetData.
                return null;
            }
        }

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        static extern UIntPtr GlobalSize(IntPtr hMem);

        public object GetData(Type format)
        {
            return underlyingDataObject.GetData(format);
        }

        public object GetData(string format, bool autoConvert)
        {
            // autoConvert is dropped, so this overload also goes through the descriptor and
            // content handling above.
            return GetData(format);
        }

        public bool GetDataPresent(string format)
        {
            return underlyingDataObject.GetDataPresent(format);
        }

        public bool GetDataPresent(Type format)
        {
            return underlyingDataObject.GetDataPresent(format);
        }

        public bool GetDataPresent(string format, bool autoConvert)
        {
            return underlyingDataObject.GetDataPresent(format, autoConvert);
        }

        public string[] GetFormats()
        {
            return underlyingDataObject.GetFormats();
        }

        public string[] GetFormats(bool autoConvert)
        {
            return underlyingDataObject.GetFormats(autoConvert);
        }

        public void SetData(object data)
        {
            underlyingDataObject.SetData(data);
        }

        public void SetData(string format, object data)
        {
            underlyingDataObject.SetData(format, data);
        }

        public void SetData(Type format, object data)
        {
            underlyingDataObject.SetData(format, data);
        }

        public void SetData(string format, bool autoConvert, object data)
        {
            underlyingDataObject.SetData(format, autoConvert, data);
        }
    }
}
