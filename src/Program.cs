/*
 * Starts a managed application by hosting the .NET runtime from inside a small launcher process.
 * UnsafeMain works out which application DLL to run, picks the highest-versioned hostfxr.dll under
 * Program Files\dotnet, loads it and binds three of its exports to delegates. It then creates a
 * host context from the argument list, runs the application, closes the context and returns the
 * application's exit code. Main wraps all of this, turning exceptions into HRESULT exit codes and
 * printing any error chain in red to standard error.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CoreHost
{
    public static class Program
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", SetLastError = true, CharSet = CharSet.Ansi, ThrowOnUnmappableChar = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [STAThread]
        public static int Main(params string[] args)
        {
            try
            {
                return UnsafeMain(args);
            }
            catch (OperationCanceledException exc)
            {
                // Cancellation exits with its HRESULT and prints nothing.
                return Marshal.GetHRForException(exc.GetBaseException());
            }
            catch (Exception exc)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                // Walks the whole InnerException chain so each layer's message is shown together
                // with its own HRESULT.
                for (var inner = exc; inner != null; inner = inner.InnerException)
                    Console.Error.WriteLine("{0} (0x{1:X})", inner.Message, Marshal.GetHRForException(inner));
                // The process exit code is the HRESULT of the innermost exception, not of the
                // outer wrapper.
                return Marshal.GetHRForException(exc.GetBaseException());
            }
            finally
            {
                // Runs on every path, including success, so the colour set for errors never
                // outlives the process.
                Console.ResetColor();
            }
        }

        public static int UnsafeMain(params string[] args)
        {
            // Index 0 holds the launcher's own path and the rest are the user's arguments.
            // Changing the extension turns C:\apps\tool.exe into C:\apps\tool.dll, and every other
            // argument passes through unchanged.
            var mainargs = Environment.GetCommandLineArgs();
            mainargs[0] = Path.ChangeExtension(mainargs[0], "dll");
            if (!File.Exists(mainargs[0]))
            {
                mainargs[0] = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, "dll");
            }
            if (!File.Exists(mainargs[0]))
            {
                // Main's args exclude the program name, so here the caller's first argument must
                // itself be the application DLL.
                mainargs = args;
                if (mainargs == null || mainargs.Length == 0 || !File.Exists(mainargs[0]))
                    throw new FileNotFoundException("Missing application DLL");
            }

            // host_path is the application's directory. dotnet_root is always Program
            // Files\dotnet, because nothing else is consulted for the runtime location.
            hostfxr_initialize_parameters parameters = new hostfxr_initialize_parameters(Path.GetDirectoryName(mainargs[0]),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"));

            var fxr_host_dir = Path.Combine(parameters.dotnet_root, "host", "fxr");
            if (!Directory.Exists(fxr_host_dir))
                throw new FileNotFoundException(".NET Runtime not installed. Download from https://dotnet.microsoft.com/download/dotnet");
            // Keeps only three-part subdirectories that contain hostfxr.dll and parses their names
            // as Version, dropping names that fail to parse. Comparing Version values ranks 8.0.10
            // above 8.0.9, whereas comparing the strings would not.
            var largest_version = Directory.EnumerateDirectories(fxr_host_dir, "*.*.*", SearchOption.TopDirectoryOnly)
                .Where(dir => File.Exists(Path.Combine(dir, "hostfxr.dll")))
                .Select(dir => {
                    Version.TryParse(Path.GetFileName(dir), out var version);
                    return version;
                 })
                .Where(version => version != null)
                .OrderBy(version => version).LastOrDefault();
            if (largest_version == null)
                throw new FileNotFoundException(".NET Runtime not installed. Download from https://dotnet.microsoft.com/download/dotnet");
            // The path is rebuilt from Version.ToString, so a folder named 08.0.1 becomes 8.0.1
            // and fails the check below.
            var hostfxr_host_file = Path.Combine(fxr_host_dir, largest_version.ToString(), "hostfxr.dll");
            if (!File.Exists(hostfxr_host_file))
                throw new FileNotFoundException("Missing host DLL", hostfxr_host_file);

            var module = LoadLibrary(hostfxr_host_file);
            if (module == IntPtr.Zero)
                throw new Exception("Error loading '" + hostfxr_host_file + "'", new Win32Exception());

            // Export names are marshalled as ANSI. ThrowOnUnmappableChar makes any character that
            // cannot be mapped throw rather than be silently replaced.
            var fp_init = GetProcAddress(module, "hostfxr_initialize_for_dotnet_command_line");
            var fp_run = GetProcAddress(module, "hostfxr_run_app");
            var fp_close = GetProcAddress(module, "hostfxr_close");
            if (fp_init == IntPtr.Zero || fp_run == IntPtr.Zero || fp_close == IntPtr.Zero)
                throw new Exception("Missing functions in host DLL '" + hostfxr_host_file + "'", new Win32Exception());

            var fn_init = Marshal.GetDelegateForFunctionPointer(fp_init, typeof(hostfxr_initialize_for_dotnet_command_line_fn)) as hostfxr_initialize_for_dotnet_command_line_fn;
            var fn_run = Marshal.GetDelegateForFunctionPointer(fp_run, typeof(hostfxr_run_app_fn)) as hostfxr_run_app_fn;
            var fn_close = Marshal.GetDelegateForFunctionPointer(fp_close, typeof(hostfxr_close_fn)) as hostfxr_close_fn;

            IntPtr ctxHandle;
            // argv keeps the application path at index 0, which is the form a dotnet command line
            // uses.
            var result = fn_init(mainargs.Length, mainargs, parameters, out ctxHandle);
            // Any nonzero status, or a null handle, is treated as failure and wrapped as an
            // exception built from that status.
            if (result != 0 || ctxHandle == IntPtr.Zero)
                throw new Exception("Error initializing runtime with application '" + mainargs[0] + "'", Marshal.GetExceptionForHR(result));

            result = fn_run(ctxHandle);
            // The context is closed before the run result is examined, and the application's exit
            // code is returned only if closing succeeds.
            var close_result = fn_close(ctxHandle);

            if (close_result != 0)
                throw new Exception("Error closing runtime after application '" + mainargs[0] + "'", Marshal.GetExceptionForHR(close_result));

            return result;
        }

        /// <summary>
        /// Marshalled as a pointer to a sequential struct of size, host_path and dotnet_root in
        /// that order. size counts those three pointer-sized fields, which gives 24 on 64-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private sealed class hostfxr_initialize_parameters
        {
            public IntPtr size { get; } = new IntPtr(3 * IntPtr.Size);
            public hostfxr_initialize_parameters(string host_path, string dotnet_root)
            {
                this.host_path = host_path;
                this.dotnet_root = dotnet_root;
            }
            /// <summary>
            /// The field: target puts the attribute on the backing field, so each string is passed
            /// as a UTF-16 pointer.
            /// </summary>
            [field: MarshalAs(UnmanagedType.LPWStr)] public string host_path { get; set; }
            [field: MarshalAs(UnmanagedType.LPWStr)] public string dotnet_root { get; set; }
        }

        public enum hostfxr_delegate_type
        {
            hdt_com_activation,
            hdt_load_in_memory_assembly,
            hdt_winrt_activation,
            hdt_com_register,
            hdt_com_unregister,
            hdt_load_assembly_and_get_function_pointer,
            hdt_get_function_pointer
        }

        /// <summary>
        /// Every export is bound with the Cdecl convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int hostfxr_initialize_for_dotnet_command_line_fn(int argc, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] argv, [In] hostfxr_initialize_parameters parameters, out IntPtr host_context_handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int hostfxr_run_app_fn(IntPtr host_context_handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int hostfxr_close_fn(IntPtr hostfxr_handle);
    }
}
