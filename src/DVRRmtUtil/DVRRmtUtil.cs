/*
 * Declares static P/Invoke bindings into the native DVRRmtUtil.dll. It exposes a lookup of a
 * camera's position name into a caller-supplied StringBuilder, a check of whether the remote is
 * running, and open, close, get and set calls on integer values keyed by ID.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace DVRRmtUtil
{
    public class DVRRmtUtil
    {
        [DllImport("DVRRmtUtil.dll")]
        public static extern Boolean MCEGetPositionName(int nCameraNo, StringBuilder cameraNameBuffer, int nBufferLength);

        [DllImport("DVRRmtUtil.dll")]
        public static extern Boolean MCEIsRemoteRunning();
        
        [DllImport("DVRRmtUtil.dll")]
        public static extern Boolean MCEShareOpen();

        [DllImport("DVRRmtUtil.dll")]
        public static extern void MCEShareClose();

        [DllImport("DVRRmtUtil.dll")]
        public static extern int MCEShareGetIntValue(int nID, int nDefValue);

        [DllImport("DVRRmtUtil.dll")]
        public static extern void MCEShareSetIntValue(int nID, int nValue);
    }
}
