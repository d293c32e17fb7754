/*
 * Implements the COM IDataObject that a Windows drag of virtual files needs, serving two clipboard
 * formats. The first is a file group descriptor block listing each name and size, built on request
 * in global memory. The second is a per-file IStream that wraps the stream from that file's
 * ContentProvider. The IAsyncOperation members only store two flags for the drop target. The
 * lindex of a contents request is the file's position in the list passed to the constructor, so
 * descriptor order and content order must match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace S3Lite.App.DragOut
{
    /// <summary>
    /// Windows IDataObject carrying virtual files via the standard shell-paste
    /// formats: CFSTR_FILEDESCRIPTORW (name/size metadata) and CFSTR_FILECONTENTS
    /// (lazy content per file, pulled only when the drop target reads it).
    /// This lets S3 objects be dragged out to Explorer as plain files.
    /// </summary>
    public sealed class VirtualFileDataObject : IDataObject, IDataObjectAsyncCapability, IAsyncOperation
    {
        /// <summary>
        /// List order defines the index that drop targets use in CF_FILECONTENTS requests.
        /// </summary>
        private readonly IReadOnlyList<VirtualFile> _files;
        /// <summary>
        /// Stores VARIANT_TRUE or VARIANT_FALSE as set by the drop target, not the raw argument.
        /// </summary>
        private int _asyncMode;
        private int _inAsyncOperation;

        /// <summary>
        /// Any non-zero argument is normalised to VARIANT_TRUE (-1).
        /// </summary>
        public int SetAsyncMode(int fDoOpAsync) { _asyncMode = fDoOpAsync != 0 ? VARIANT_TRUE : VARIANT_FALSE; return S_OK; }
        public int GetAsyncMode(out int pfDoOpAsync) { pfDoOpAsync = _asyncMode; return S_OK; }
        public int StartOperation(IntPtr pbcReserved) { _inAsyncOperation = VARIANT_TRUE; return S_OK; }
        public int InOperation(out int pfInAsyncOp) { pfInAsyncOp = _inAsyncOperation; return S_OK; }
        public int EndOperation(int hResult, IntPtr pbcReserved, int dwEffects) { _inAsyncOperation = VARIANT_FALSE; return S_OK; }

        /// <summary>
        /// The explicit interface members forward to the public ones, so a call through either path
        /// updates the same fields.
        /// </summary>
        int IAsyncOperation.SetAsyncMode(int fDoOpAsync) => SetAsyncMode(fDoOpAsync);
        int IAsyncOperation.GetAsyncMode(out int pfDoOpAsync) => GetAsyncMode(out pfDoOpAsync);
        int IAsyncOperation.StartOperation(IntPtr pbcReserved) => StartOperation(pbcReserved);
        int IAsyncOperation.InOperation(out int pfInAsyncOp) => InOperation(out pfInAsyncOp);
        int IAsyncOperation.EndOperation(int hResult, IntPtr pbcReserved, int dwEffects) => EndOperation(hResult, pbcReserved, dwEffects);

        public VirtualFileDataObject(IReadOnlyList<VirtualFile> files) => _files = files;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        private const uint GMEM_MOVEABLE = 0x0002;
        private const uint GMEM_ZEROINIT = 0x0040;

        private const uint FD_ATTRIBUTES = 0x00000002;
        private const uint FD_FILESIZE = 0x00000004;
        private const uint FD_PROGRESSUI = 0x00000020;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        private const int S_OK = 0;
        private const int VARIANT_FALSE = 0;
        private const int VARIANT_TRUE = -1;

        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int DV_E_LINDEX = unchecked((int)0x80040065);
        private const int DV_E_TYMED = unchecked((int)0x80040069);
        private const int DV_E_CLIPFORMAT = unchecked((int)0x8004006A);
        private const int DV_E_DVASPECT = unchecked((int)0x8004006B);
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int E_INVALIDARG = unchecked((int)0x80070057);

        /// <summary>
        /// Marshal.ThrowExceptionForHR throws for a failure HRESULT. The interop layer then hands
        /// that HRESULT back to the COM caller of a void method.
        /// </summary>
        private static void Throw(int hr) => Marshal.ThrowExceptionForHR(hr);

        public void GetData(ref FORMATETC pformatetcIn, out STGMEDIUM pmedium)
        {
            pmedium = default;

            // Only the content aspect is served; thumbnail, icon and print aspects are refused.
            if ((pformatetcIn.dwAspect & DVASPECT.DVASPECT_CONTENT) == 0)
            {
                Throw(DV_E_DVASPECT);
            }

            if (pformatetcIn.cfFormat == OleDragDrop.CF_FILEDESCRIPTORW)
            {
                if ((pformatetcIn.tymed & TYMED.TYMED_HGLOBAL) == 0) Throw(DV_E_TYMED);
                pmedium = FileGroupDescriptorMedium();
                return;
            }

            if (pformatetcIn.cfFormat == OleDragDrop.CF_FILECONTENTS)
            {
                if ((pformatetcIn.tymed & TYMED.TYMED_ISTREAM) == 0) Throw(DV_E_TYMED);
                // lindex must be a valid list index. For example, with 3 files, lindex 3 or -1 is
                // rejected with DV_E_LINDEX.
                if (pformatetcIn.lindex < 0 || pformatetcIn.lindex >= _files.Count) Throw(DV_E_LINDEX);

                // ContentProvider is called here, once per request, so file content is produced
                // only when a target asks for that particular file.
                var stream = new ComStream(_files[pformatetcIn.lindex].ContentProvider());
                // GetComInterfaceForObject returns an interface pointer the receiver owns. With
                // pUnkForRelease set to zero, the receiver releases the medium itself.
                pmedium = new STGMEDIUM
                {
                    tymed = TYMED.TYMED_ISTREAM,
                    unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream)),
                    pUnkForRelease = IntPtr.Zero
                };
                return;
            }

            Throw(DV_E_CLIPFORMAT);
        }

        /// <summary>
        /// Serialises the descriptor block in the native little-endian layout. Each entry is 4
        /// flags + 16 clsid + 8 sizel + 8 pointl + 4 attributes + 24 times + 8 size + 520 name
        /// bytes, which is 592.
        /// </summary>
        private STGMEDIUM FileGroupDescriptorMedium()
        {
            // FILEGROUPDESCRIPTORW: uint cItems + FILEDESCRIPTORW[] cItems (592 bytes each).
            var buffer = new MemoryStream();
            // These helpers write bytes least significant first, matching the x86/x64 layout of
            // the native struct.
            void WriteU32(uint v) => buffer.Write(new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) }, 0, 4);
            void WriteI32(int v) => WriteU32((uint)v);
            void WriteU64(long v) { WriteU32((uint)(v & 0xFFFFFFFF)); WriteU32((uint)((ulong)v >> 32)); }
            void WriteBytes(byte[] l) => buffer.Write(l, 0, l.Length);

            WriteU32((uint)_files.Count);
            foreach (var f in _files)
            {
                // The flags tell the shell to honour the attributes and size fields and to show a
                // progress dialog while copying.
                WriteU32(FD_ATTRIBUTES | FD_FILESIZE | FD_PROGRESSUI); // dwFlags
                WriteBytes(Guid.Empty.ToByteArray());  // clsid
                WriteI32(0); WriteI32(0);          // sizel
                WriteI32(0); WriteI32(0);          // pointl
                WriteU32(FILE_ATTRIBUTE_NORMAL);   // dwFileAttributes
                WriteU64(0); WriteU64(0); WriteU64(0); // ftCreation / ftLastAccess / ftLastWrite
                // Splits the 64-bit size into two halves. For example, a size of 5,000,000,000
                // gives high 1 and low 705,032,704.
                WriteU32((uint)(f.Size >> 32));    // nFileSizeHigh
                WriteU32((uint)(f.Size & 0xFFFFFFFF)); // nFileSizeLow
                var name = System.Text.Encoding.Unicode.GetBytes(f.Name);
                WriteBytes(name);                  // cFileName (UTF-16)
                // Pads the UTF-16 name to 260 characters. Because the buffer is zero-filled, the
                // name is always null-terminated when it is shorter than that.
                WriteBytes(new byte[260 * 2 - name.Length]); // zero-fill to MAX_PATH
            }

            var bytes = buffer.ToArray();
            // The global block's handle goes to the caller through the STGMEDIUM, so this method
            // does not free it.
            var hGlobal = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (nuint)bytes.Length);
            var ptr = GlobalLock(hGlobal);
            if (ptr != IntPtr.Zero)
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                GlobalUnlock(hGlobal);
            }

            return new STGMEDIUM
            {
                tymed = TYMED.TYMED_HGLOBAL,
                unionmember = hGlobal,
                pUnkForRelease = IntPtr.Zero
            };
        }

        public void GetDataHere(ref FORMATETC pformatetc, ref STGMEDIUM pmedium)
        {
            // Caller-allocated medium is not supported; the standard shell uses GetData.
            Throw(DV_E_FORMATETC);
        }

        /// <summary>
        /// No canonical format is offered; the out value simply echoes the input alongside the
        /// error.
        /// </summary>
        public int GetCanonicalFormatEtc(ref FORMATETC pformatectIn, out FORMATETC pformatetcOut)
        {
            pformatetcOut = pformatectIn;
            return DV_E_FORMATETC;
        }

        public void SetData(ref FORMATETC pformatetc, ref STGMEDIUM pmedium, bool fRelease)
        {
            Throw(E_NOTIMPL);
        }

        /// <summary>
        /// Applies the same aspect, format and medium checks as GetData without building anything.
        /// It does not check lindex.
        /// </summary>
        public int QueryGetData(ref FORMATETC pformatetc)
        {
            if ((pformatetc.dwAspect & DVASPECT.DVASPECT_CONTENT) == 0) return DV_E_DVASPECT;

            if (pformatetc.cfFormat == OleDragDrop.CF_FILEDESCRIPTORW)
            {
                if ((pformatetc.tymed & TYMED.TYMED_HGLOBAL) == 0) return DV_E_TYMED;
                return S_OK;
            }

            if (pformatetc.cfFormat == OleDragDrop.CF_FILECONTENTS)
            {
                if ((pformatetc.tymed & TYMED.TYMED_ISTREAM) == 0) return DV_E_TYMED;
                return S_OK;
            }

            return DV_E_CLIPFORMAT;
        }

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            // Advertises both formats with lindex -1, meaning the whole data rather than one item.
            return new FormatEtcEnum(new[]
            {
                new FORMATETC
                {
                    cfFormat = OleDragDrop.CF_FILEDESCRIPTORW,
                    ptd = IntPtr.Zero,
                    dwAspect = DVASPECT.DVASPECT_CONTENT,
                    lindex = -1,
                    tymed = TYMED.TYMED_HGLOBAL
                },
                new FORMATETC
                {
                    cfFormat = OleDragDrop.CF_FILECONTENTS,
                    ptd = IntPtr.Zero,
                    dwAspect = DVASPECT.DVASPECT_CONTENT,
                    lindex = -1,
                    tymed = TYMED.TYMED_ISTREAM
                }
            });
        }

        public int DAdvise(ref FORMATETC pformatetc, ADVF advf, IAdviseSink adviseSink, out int pdwConnection)
        {
            pdwConnection = 0;
            return E_NOTIMPL; // this data object does not support connection notification
        }

        /// <summary>
        /// Connection notification is not supported, so this member throws instead of returning an
        /// HRESULT.
        /// </summary>
        public void DUnadvise(int dwConnection) => Throw(E_NOTIMPL);

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null!;
            return E_NOTIMPL;
        }

        // Simple static enumerator over the fixed two FORMATETC entries.
        private sealed class FormatEtcEnum : IEnumFORMATETC
        {
            private readonly FORMATETC[] _items;
            /// <summary>
            /// The cursor is shared by Next and Skip, and Reset returns it to 0.
            /// </summary>
            private int _pos;

            public FormatEtcEnum(IEnumerable<FORMATETC> items) => _items = items.ToArray();

            public int Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
            {
                // Returns as many items as remain. For example, asking for 3 when 2 remain copies
                // 2 items and returns 1 (S_FALSE).
                int fetched = Math.Min(celt, _items.Length - _pos);
                for (int i = 0; i < fetched; i++) rgelt[i] = _items[_pos + i];
                _pos += fetched;
                if (pceltFetched != null) pceltFetched[0] = fetched;
                return fetched == celt ? 0 : 1; // S_OK or S_FALSE
            }

            public int Skip(int celt)
            {
                int skipped = Math.Min(celt, _items.Length - _pos);
                _pos += skipped;
                // Returns S_FALSE only when fewer than celt items were left to skip.
                return skipped == celt ? 0 : 1;
            }

            public int Reset() { _pos = 0; return 0; }

            public void Clone(out IEnumFORMATETC ppenum)
            {
                // The clone starts at the same position but moves independently, because its
                // constructor copies the items into a new array.
                var clone = new FormatEtcEnum(_items) { _pos = _pos };
                ppenum = clone;
            }
        }
    }
}
