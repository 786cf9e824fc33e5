/*
 * Declares the native interop surface for KCOGSUtility.dll. It holds Win32 page-protection and
 * file-mapping access values, two structs of cdecl function-pointer delegates that mirror native
 * function tables, the exported factory and execute functions, and the PROCESS_INFORMATION record
 * they fill. Each factory returns an int and hands back two pointers through out parameters, and
 * every table delegate takes an IntPtr self as its first argument. Field order in the delegate
 * structs is their binary layout, so it must track the native side exactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace KCAIService
{
    /// <summary>
    /// Values equal the Win32 PAGE_* protection constants; the first eight are base protections,
    /// and PageGuard, PageNoCache and PageWriteCombine are modifiers ORed onto one of them.
    /// </summary>
    internal enum PageProtect : int
    {
        PageNoAccess = 0x01,
        PageReadonly = 0x02,
        PageReadWrite = 0x04,
        PageWriteCopy = 0x08,
        PageExecute = 0x10,
        PageExecuteRead = 0x20,
        PageExecuteReadWrite = 0x40,
        PageExecuteWriteCopy = 0x80,
        PageGuard = 0x100,
        PageNoCache = 0x200,
        PageWriteCombine = 0x400
    }

    /// <summary>
    /// Bit values equal the Win32 FILE_MAP_* access rights; FileMapAllAccess already includes the
    /// copy, write and read bits.
    /// </summary>
    internal enum FileMapAccess : int
    {
        FileMapCopy = 0x0001,
        FileMapWrite = 0x0002,
        FileMapRead = 0x0004,
        FileMapAllAccess = 0x000f001f
    }

    /// <summary>
    /// OutputStatus Interface
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct IOutputStatus
    {
        // Delegates
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int Initialize(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int ReadStatus(IntPtr self, out int status);

        /// <summary>
        /// With CharSet.Auto the StringBuilder is marshalled as a wide-character buffer on Windows
        /// NT-based systems, and its contents are copied back after the call returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public delegate int GetStatusInfo(IntPtr self, StringBuilder info, int size);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Release(IntPtr self);

        // Data Fields
        public Initialize callInitialize;
        /// <summary>
        /// Sequential layout maps fields by position, so these delegate fields must stay in the
        /// native table's order; moving or inserting one makes calls land on the wrong function.
        /// </summary>
        public ReadStatus callReadStatus;
        public GetStatusInfo callGetStatusInfo;
        public Release callRelease;
    };

    /// <summary>
    /// MemoryScript Interface
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct IMemoryScript
    {
        // Delegates
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int Initialize(IntPtr self, int protect);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SaveToMemory(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int LoadFromMemory(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int BeginAccessMemory(IntPtr self, int desiredAccess);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int EndAccessMemory(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int IsValid(IntPtr self);

        /// <summary>
        /// The bool is marshalled as a four-byte Win32 BOOL by default, and the path as a
        /// platform-default string, which is wide on NT-based systems.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SetFilePath(IntPtr self, [MarshalAs(UnmanagedType.LPTStr)] string path, bool load);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int Save(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Release(IntPtr self);

        // Data Fields
        public Initialize callInitialize;
        /// <summary>
        /// Same ordering rule as IOutputStatus: nine pointer-sized fields read by position,
        /// starting with callInitialize.
        /// </summary>
        public SaveToMemory callSaveToMemory;
        public LoadFromMemory callLoadFromMemory;
        public BeginAccessMemory callBeginAccessMemory;
        public EndAccessMemory callEndAccessMemory;
        public IsValid callIsValid;
        public SetFilePath callSetFilePath;
        public Save callSave;
        public Release callRelease;
    };

    /// <summary>
	/// Used to get access to the KCOGSUtility.dll file's CreateOutputStatus and CreateMemoryScript functions.
    /// </summary>
    static class Win32Api
    {
        /// <summary>Get access of OutputStatus interface</summary>
        [DllImport("KCOGSUtility.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int KCOGSUtilityCreateOutputStatus(out IntPtr outputStatus, out IntPtr entity);

        [DllImport("KCOGSUtility.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int KCOGSUtilityCreateMemoryScript(out IntPtr memoryScript, out IntPtr entity);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the native error code after the call;
        /// the four strings are marshalled per CharSet.Auto, and the result record comes back
        /// through the out PROCESS_INFORMATION.
        /// </summary>
        [DllImport("KCOGSUtility.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int KCOGSUtilityExecute(string userName, string domain, string passWord,
            string commandLine, out PROCESS_INFORMATION processInfor);
    }

    /// <summary>
    /// PROCESS_INFORMATION
    /// </summary>
    struct PROCESS_INFORMATION
    {
        /// <summary>Process Handle</summary>
        public IntPtr hProcess;

        /// <summary>Thread Handle</summary>
        public IntPtr hThread;

        /// <summary>Process ID</summary>
        public Int32 dwProcessId;

        /// <summary>Thread ID</summary>
        public Int32 dwThreadId;

        /// <summary>
        /// Reset
        /// </summary>
        public void Reset()
        {
            // Only zeroes the fields; handles that are still open are not closed here, so close
            // them before calling Reset.
            hProcess = IntPtr.Zero;
            hThread = IntPtr.Zero;
            dwProcessId = 0;
            dwThreadId = 0;
        }
    }
}
