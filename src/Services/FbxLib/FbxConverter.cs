/*
 * Declares the entry points of the native FBXConverter.dll and the callback delegate types it
 * calls back through. All use the cdecl convention, and strings are marshalled as ANSI LPStr.
 */
using System.Runtime.InteropServices;

namespace PathRecorder.Services.FbxLib
{
    class FbxConverter
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LoggerCallback([MarshalAs(UnmanagedType.LPStr)]string msg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StreamCallback([MarshalAs(UnmanagedType.LPStr)] string output);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GetTotalTimeCallback(double totalTime);

        /// <summary>
        /// The delegates passed here must stay referenced on the managed side for as long as native
        /// code may call them, or the garbage collector can reclaim them.
        /// </summary>
        [DllImport("FBXConverter.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static void RegisterCallback(LoggerCallback logger, StreamCallback stream);

        [DllImport("FBXConverter.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static void FBXImport(GetTotalTimeCallback getTotalTime, [MarshalAs(UnmanagedType.LPStr)]string path);

        [DllImport("FBXConverter.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static void FBXStopImport();

        [DllImport("FBXConverter.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static void FBXExport([MarshalAs(UnmanagedType.LPStr)] string inPath, [MarshalAs(UnmanagedType.LPStr)] string outPath);
    }
}
