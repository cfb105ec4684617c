/*
 * Declares a COM dispatch interface for running a shell command and waiting for it to end, with a
 * WindowStyle enum whose integer codes do not follow declaration order.
 */
using System.Runtime.InteropServices;

namespace DBUtil
{
    public enum WindowStyle
    {
        Unknown         = 0,
        Hide            = 1,
        NormalFocus     = 4,
        MaximizedFocus  = 2,
        NormalNoFocus   = 5,
        MinimizedNoFocus= 3
    };

    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IProcessControl 
    {
        /// <summary>
        /// Because the interface is IDispatch-only, COM clients reach this method late-bound
        /// through DispId 1.
        /// </summary>
        [DispId(1)]
        void ShellAndWaitForTermination(
            int owner,
            string sShell,
            string defaultDir,
            bool pause,
            out string output,
            int style,
            out string error,
            int timeout);
    }
}
