// Stand-in for the three MSHTML ("Microsoft HTML Object Library") COM interfaces that FindTextPanel
// casts a WebBrowser's DomDocument to. On Windows the real interop assembly is used; here only the
// members FindTextPanel calls are declared, with the COM identities of the originals; members are bound by name.
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport, Guid("332C4425-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2
    {
        IHTMLSelectionObject selection { get; }
    }

    [ComImport, Guid("3050F25A-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLSelectionObject
    {
        object createRange();
        void empty();
    }

    [ComImport, Guid("3050F220-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLTxtRange
    {
        string htmlText { get; }
        void collapse(bool Start = true);
        void select();
        void pasteHTML(string html);
        bool findText(string String, int count = 1073741824, int Flags = 0);
    }
}
