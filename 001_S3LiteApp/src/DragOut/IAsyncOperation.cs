using System;
using System.Runtime.InteropServices;

namespace S3Lite.App.DragOut;

/// <summary>
/// OLE shell asynchronous data-transfer interface.
///
/// When Explorer receives a data object, it checks whether the data object supports
/// asynchronous mode. If it does, the transfer can run in background mode instead of
/// blocking the drop.
/// </summary>
[ComImport]
[Guid("3D8B0590-F691-11D2-8EA9-006097DF5BD4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAsyncOperation
{
    /// <summary>
    /// Members follow the COM vtable order, so they must stay in this sequence; reordering would
    /// call the wrong slot.
    /// </summary>
    [PreserveSig] int SetAsyncMode(int fDoOpAsync);
    [PreserveSig] int GetAsyncMode(out int pfDoOpAsync);
    /// <summary>
    /// PreserveSig returns the raw HRESULT instead of throwing, so callers must check the int
    /// themselves.
    /// </summary>
    [PreserveSig] int StartOperation(IntPtr pbcReserved);
    [PreserveSig] int InOperation(out int pfInAsyncOp);
    [PreserveSig] int EndOperation(int hResult, IntPtr pbcReserved, int dwEffects);
}

/// <summary>
/// Asynchronous-capability interface queried on the <c>IDataObject</c>.
/// </summary>
[ComImport]
[Guid("3d8b0590-0a7f-4c2a-90ec-07f3f06893b4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDataObjectAsyncCapability
{
    /// <summary>
    /// Same vtable layout as IAsyncOperation; keep the order identical, since only the GUID
    /// differs.
    /// </summary>
    [PreserveSig] int SetAsyncMode(int fDoOpAsync);
    [PreserveSig] int GetAsyncMode(out int pfDoOpAsync);
    [PreserveSig] int StartOperation(IntPtr pbcReserved);
    [PreserveSig] int InOperation(out int pfInAsyncOp);
    [PreserveSig] int EndOperation(int hResult, IntPtr pbcReserved, int dwEffects);
}
