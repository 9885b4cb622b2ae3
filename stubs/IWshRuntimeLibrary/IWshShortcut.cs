// Stand-in for the Windows Script Host COM interop assembly (IWshRuntimeLibrary), not the
// real one: only the IWshShortcut members the updater uses. On Windows the shell's shortcut
// object is cast to this interface and called late-bound through IDispatch by these DispIds.

using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(1005)]
        string TargetPath { get; set; }

        [DispId(1007)]
        string WorkingDirectory { get; set; }

        [DispId(2001)]
        void Save();
    }
}
