/*
 * Runs a synchronous shell drag-and-drop from the app to other windows. The two clipboard format
 * IDs are registered by name when the class is first used, for building the data object.
 * SHDoDragDrop hands the data object and a drop source to the shell, which polls QueryContinueDrag
 * and GiveFeedback until the drag ends. The outcome is reduced to the effect of a completed drop,
 * or to none.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace S3Lite.App.DragOut;

/// <summary>
/// 极简 OLE DoDragDrop P/Invoke 封装，用于把 S3 对象拖拽给外部资源管理器。
/// </summary>
public static class OleDragDrop
{
    // ---------------- 剪贴板格式 ----------------
    /// <summary>FILEGROUPDESCRIPTORW 剪贴板格式 ID（运行时注册）。</summary>
    public static readonly short CF_FILEDESCRIPTORW = (short)RegisterClipboardFormat("FileGroupDescriptorW");

    /// <summary>FILECONTENTS 剪贴板格式 ID（运行时注册）。</summary>
    public static readonly short CF_FILECONTENTS = (short)RegisterClipboardFormat("FileContents");

    // DROPEFFECT_* 常量
    public const int DROPEFFECT_NONE = 0;
    /// <summary>
    /// The effects are bit flags and combine, e.g. COPY | MOVE = 3 allows either.
    /// </summary>
    public const int DROPEFFECT_COPY = 1;
    public const int DROPEFFECT_MOVE = 2;
    public const int DROPEFFECT_LINK = 4;

    // OLE 返回码
    private const int DRAGDROP_S_DROP = unchecked((int)0x00040100);
    private const int DRAGDROP_S_CANCEL = unchecked((int)0x00040101);
    private const int S_OK = unchecked((int)0x00000000);

    // ---------------- IDropSource ----------------
    [ComImport]
    [Guid("00000121-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDropSource
    {
        /// <summary>
        /// PreserveSig makes the returned int the HRESULT that OLE sees, rather than mapping it to
        /// exceptions.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueryContinueDrag(int fEscapePressed, int grfKeyState);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GiveFeedback(int dwEffect);
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormatW(string lpszFormat);

    [DllImport("shell32.dll", EntryPoint = "SHDoDragDrop", CharSet = CharSet.Unicode)]
    private static extern int SHDoDragDropNative(IntPtr hwnd, [MarshalAs(UnmanagedType.Interface)] DataObject pDataObj,
        [MarshalAs(UnmanagedType.Interface)] IDropSource pDropSource, int dwEffect, out int pdwEffect);

    /// <summary>
    /// The same name yields the same ID within a session. The fields above cast it to short because
    /// FORMATETC.cfFormat is a short, and the cast keeps the bits.
    /// </summary>
    private static uint RegisterClipboardFormat(string name) => RegisterClipboardFormatW(name);

    /// <summary>
    /// 同步启动 OLE DoDragDrop（shell 封装）。
    /// 仅当返回 DRAGDROP_S_DROP 时视为“拖出发生”。
    /// </summary>
    /// <returns>DRAGDROP_S_DROP 返回 pdwEffect，其他返回 0（DROPEFFECT_NONE）。</returns>
    public static int SHDoDragDrop(IntPtr hwnd, DataObject data,
        IDropSource dropSource, int allowedEffects = DROPEFFECT_COPY)
    {
        int hr = SHDoDragDropNative(hwnd, data, dropSource, allowedEffects, out var pdw);
        // Cancel and every failing HRESULT give DROPEFFECT_NONE. For example, pressing Esc yields
        // DRAGDROP_S_CANCEL and the method returns 0.
        if (hr != DRAGDROP_S_DROP) return DROPEFFECT_NONE;
        return pdw;
    }

    /// <summary>
    /// 标准 IDropSource：按 Esc 取消，左右键都松开时触发 Drop，默认光标反馈。
    /// </summary>
    public sealed class DefaultDropSource : IDropSource
    {
        private const int MK_LBUTTON = 0x0001;
        private const int MK_RBUTTON = 0x0002;
        private const int DRAGDROP_S_USEDEFAULTCURSORS = unchecked((int)0x00040102);

        public int QueryContinueDrag(int fEscapePressed, int grfKeyState)
        {
            // Escape is checked first, so it cancels even when the buttons are already released.
            if (fEscapePressed != 0) return DRAGDROP_S_CANCEL;
            // With neither button held, the drop happens. For example, grfKeyState 0x0001 (left
            // still down) returns S_OK and the drag continues.
            if ((grfKeyState & (MK_LBUTTON | MK_RBUTTON)) == 0) return DRAGDROP_S_DROP;
            return S_OK;
        }

        public int GiveFeedback(int dwEffect) => DRAGDROP_S_USEDEFAULTCURSORS;
    }
}
