/*
 * Declares the COM contracts the Office host uses to reach the add-in locally, with no interop
 * assembly. There are two connect/disconnect mode enums, the add-in lifecycle interface, and the
 * ribbon interface. The GUIDs, dispatch IDs and enum values must match what the host expects, or
 * its calls will not bind.
 */
using System;
using System.Runtime.InteropServices;

namespace PstSearch.Addin
{
    // Interfejsy COM dodatku Office, deklarowane tutaj jak w dodatkach bez PIA.

    public enum ExtConnectMode
    {
        /// <summary>
        /// The host passes these values over COM as integers, so the numbers must stay as they are.
        /// </summary>
        ext_cm_AfterStartup = 0,
        ext_cm_Startup = 1,
        ext_cm_External = 2,
        ext_cm_CommandLine = 3,
        ext_cm_Solution = 4,
        ext_cm_UISetup = 5
    }

    public enum ExtDisconnectMode
    {
        ext_dm_HostShutdown = 0,
        ext_dm_UserClosed = 1,
        ext_dm_UISetupComplete = 2,
        ext_dm_SolutionClosed = 3
    }

    [ComVisible(true)]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// The host calls through IDispatch by DispId, so the IDs, not the method names, must stay
        /// fixed.
        /// </summary>
        [DispId(1)] void OnConnection(object Application, ExtConnectMode ConnectMode, object AddInInst, ref Array custom);
        [DispId(2)] void OnDisconnection(ExtDisconnectMode RemoveMode, ref Array custom);
        [DispId(3)] void OnAddInsUpdate(ref Array custom);
        [DispId(4)] void OnStartupComplete(ref Array custom);
        [DispId(5)] void OnBeginShutdown(ref Array custom);
    }

    [ComVisible(true)]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRibbonExtensibility
    {
        /// <summary>
        /// The host passes the ribbon ID and uses the returned string as the ribbon's custom UI
        /// XML.
        /// </summary>
        [DispId(1)] string GetCustomUI(string RibbonID);
    }
}
