/*
 * Stand-in for the two COM interfaces of the MSHTML type library (Microsoft.mshtml interop) that
 * EvritraIDSSOEx reads a sign-in page through: IHTMLDocument3 (documentElement, getElementById)
 * and IHTMLElement (getAttribute, innerHTML). No interop assembly can be had here; these are
 * declared as dispatch interfaces with the interfaces' IIDs and DISPIDs of the Windows SDK, so on
 * Windows the WebBrowser's document answers them through IDispatch. Not checkable on Linux.
 */
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport, Guid("3050F485-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument3
    {
        [DispId(1075)]
        IHTMLElement documentElement { get; }

        [DispId(1088)]
        IHTMLElement getElementById(string v);
    }

    [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        [DispId(-2147417610)]
        object getAttribute(string strAttributeName, int lFlags = 0);

        [DispId(-2147417086)]
        string innerHTML { get; set; }
    }
}
