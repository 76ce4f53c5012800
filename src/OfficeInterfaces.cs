using System;
using System.Runtime.InteropServices;

namespace CyriVex.ERechnung.OutlookAddin
{
    // The two Office COM interfaces through which Outlook calls the add-in, declared here with
    // their Office interface IDs and dispatch IDs, since no Office interop package is used.
    [ComImport, Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        [DispId(1)] void OnConnection([MarshalAs(UnmanagedType.IDispatch)] object Application, int ConnectMode,
            [MarshalAs(UnmanagedType.IDispatch)] object AddInInst, ref Array custom);
        [DispId(2)] void OnDisconnection(int RemoveMode, ref Array custom);
        [DispId(3)] void OnAddInsUpdate(ref Array custom);
        [DispId(4)] void OnStartupComplete(ref Array custom);
        [DispId(5)] void OnBeginShutdown(ref Array custom);
    }

    [ComImport, Guid("000C0396-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRibbonExtensibility
    {
        [DispId(1)] string GetCustomUI(string RibbonID);
    }
}
