/*
 * Launches an executable inside a Windows AppContainer with no capabilities and returns its
 * process handle plus three piped standard streams. Start gets the container SID, makes three
 * pipes whose child ends alone are inheritable, builds a two-entry attribute list (security
 * capabilities and an explicit handle list), gives the child its own TEMP under the container
 * folder, and calls CreateProcessW. The child's pipe ends, the attribute memory and the SID are
 * released in finally, whether or not the launch succeeds. AllowRead turns the same SID into a
 * string to grant folder access through icacls. The returned object owns the process handle and
 * the parent's pipe ends until Dispose.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelriTec.Engine;

/// <summary>
/// Starts the tracker inside an AppContainer: an OS sandbox that runs the process with
/// no network capability, and no rights to user files other than the app's own sandbox folder.
/// </summary>
public sealed class AppContainerProcess : IDisposable {
	/// <summary>The container's name, under which Windows stores its permissions. Keep this stable.</summary>
	public const string ContainerName = "MelriTec.Tracker";

	// PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES and PROC_THREAD_ATTRIBUTE_HANDLE_LIST,
	// spelled out as Windows defines them so they're usable as the `attribute` argument to
	// UpdateProcThreadAttribute (as nint, not as preprocessor macros C# can see).
	private static readonly IntPtr PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES =
		new(((9 & 0xFFFF) | 0x00020000)); // ProcThreadAttributeValue(9, Thread = FALSE, Process = TRUE, Input = TRUE)
	private static readonly IntPtr PROC_THREAD_ATTRIBUTE_HANDLE_LIST =
		new(((2 & 0xFFFF) | 0x00020000)); // ProcThreadAttributeValue(2, ...)

	/// <summary>
	/// The profile functions return HRESULTs instead of setting the last error, so their callers
	/// pass the result to Marshal.ThrowExceptionForHR.
	/// </summary>
	[DllImport("userenv.dll", CharSet = CharSet.Unicode)]
	private static extern int CreateAppContainerProfile(string name, string display, string description, IntPtr capabilities, uint count, out IntPtr sid);

	[DllImport("userenv.dll", CharSet = CharSet.Unicode)]
	private static extern int DeriveAppContainerSidFromAppContainerName(string name, out IntPtr sid);

	[DllImport("userenv.dll", CharSet = CharSet.Unicode)]
	private static extern int GetAppContainerFolderPath(string sid, out IntPtr path);

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool ConvertSidToStringSidW(IntPtr sid, out IntPtr s);

	[DllImport("advapi32.dll")]
	private static extern IntPtr FreeSid(IntPtr sid);

	[DllImport("kernel32.dll")]
	private static extern IntPtr LocalFree(IntPtr p);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref SECURITY_ATTRIBUTES sa, int size);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool SetHandleInformation(IntPtr h, uint mask, uint flags);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);

	[DllImport("kernel32.dll")]
	private static extern void DeleteProcThreadAttributeList(IntPtr list);

	/// <summary>
	/// The command line goes in a StringBuilder because CreateProcessW may write into that buffer.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, string env, string dir, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);

	[DllImport("kernel32.dll")]
	private static extern bool CloseHandle(IntPtr h);

	[DllImport("kernel32.dll")]
	private static extern uint WaitForSingleObject(SafeProcessHandle h, uint ms);

	[DllImport("kernel32.dll")]
	private static extern bool GetExitCodeProcess(SafeProcessHandle h, out uint code);

	[DllImport("kernel32.dll")]
	private static extern bool TerminateProcess(SafeProcessHandle h, uint code);

	/// <summary>
	/// Fields follow the Windows structure in order, with strings marshalled as UTF-16, so
	/// reordering them breaks the layout CreateProcessW reads.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct STARTUPINFO {
		public int cb;
		public string? lpReserved, lpDesktop, lpTitle;
		public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
		public uint dwFlags;
		public short wShowWindow, cbReserved2;
		public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
	}

	// Same as STARTUPINFO with the lpAttributeList tagged on.
	private struct STARTUPINFOEX {
		/// <summary>
		/// StartupInfo must stay first, so that a pointer to the extended struct is also a valid
		/// STARTUPINFO.
		/// </summary>
		public STARTUPINFO StartupInfo;
		public IntPtr lpAttributeList;
	}

	private struct PROCESS_INFORMATION {
		public IntPtr hProcess, hThread;
		public int dwProcessId, dwThreadId;
	}

	/// <summary>
	/// The bool marshals as a 4-byte Win32 BOOL by default, which matches the native field.
	/// </summary>
	private struct SECURITY_ATTRIBUTES {
		public int nLength;
		public IntPtr lpSecurityDescriptor;
		public bool bInheritHandle;
	}

	private struct SECURITY_CAPABILITIES {
		public IntPtr AppContainerSid;
		public IntPtr Capabilities;
		public uint CapabilityCount; // must be 0: no capability at all, which is the point
		public uint Reserved;
	}

	private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
	private const uint CREATE_NO_WINDOW = 0x08000000;
	private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
	private const uint STARTF_USESTDHANDLES = 0x00000100;
	private const uint HANDLE_FLAG_INHERIT = 0x1;

	/// <summary>
	/// The only handle to the child process; it is released in Dispose.
	/// </summary>
	private readonly SafeProcessHandle process;

	public Stream StandardInput { get; }
	public Stream StandardOutput { get; }
	public Stream StandardError { get; }
	public int ProcessId { get; }

	private AppContainerProcess(SafeProcessHandle process, int pid, Stream stdin, Stream stdout, Stream stderr) {
		this.process = process;
		ProcessId = pid;
		StandardInput = stdin;
		StandardOutput = stdout;
		StandardError = stderr;
	}

	/// <summary>
	/// A zero timeout polls without blocking, and a result of 0 (WAIT_OBJECT_0) means the process
	/// has signalled, that is, exited.
	/// </summary>
	public bool HasExited => WaitForSingleObject(process, 0) == 0;

	/// <summary>
	/// Null while the process is running or when its code can't be read; the unsigned code is cast,
	/// so codes at or above 2^31 come out negative.
	/// </summary>
	public int? ExitCode => HasExited && GetExitCodeProcess(process, out var c) ? (int)c : null;

	/// <summary>
	/// uint.MaxValue is INFINITE, so this blocks until the process ends.
	/// </summary>
	public void WaitForExit() => WaitForSingleObject(process, uint.MaxValue);

	public bool WaitForExit(int ms) => WaitForSingleObject(process, (uint)ms) == 0;

	public void Kill() {
		// A killed process reports exit code 1.
		if (!HasExited)
			TerminateProcess(process, 1);
	}

	public void Dispose() {
		// Closing our stdin write end gives the child end-of-file on its input.
		StandardInput.Dispose();
		StandardOutput.Dispose();
		StandardError.Dispose();
		process.Dispose();
	}

	/// <summary>
	/// The SID of the container, as a string. Creates (or re-derives) the profile first.
	/// </summary>
	public static string ContainerSid() {
		// The SID from ContainerSidPointer needs FreeSid, which runs even when the conversion
		// throws.
		var p = ContainerSidPointer();
		try {
			return SidToString(p);
		}
		finally {
			FreeSid(p);
		}
	}

	/// <summary>Grant this container read access to a folder and everything below it.</summary>
	public static void AllowRead(string folder) {
		var sid = ContainerSid();
		var grant = new System.Diagnostics.ProcessStartInfo("icacls.exe") {
			UseShellExecute = false,
			CreateNoWindow = true
		};
		grant.ArgumentList.Add(folder);
		grant.ArgumentList.Add("/grant");
		// The * prefix tells icacls the name is a SID. (OI)(CI)RX grants read and execute that
		// files and subfolders inherit, /T applies it to what already exists below, and /Q
		// suppresses success messages.
		grant.ArgumentList.Add($"*{sid}:(OI)(CI)RX");
		grant.ArgumentList.Add("/T");
		grant.ArgumentList.Add("/Q");
		using var p = Process.Start(grant)!;
		p.WaitForExit();
		// Any nonzero icacls exit becomes an exception that carries the code.
		if (p.ExitCode != 0)
			throw new InvalidOperationException($"icacls failed ({p.ExitCode})");
	}

	/// <summary>
	/// Start a process inside the container. Throws on failure; the caller decides whether
	/// that's an error to show or a signal to fall back to an unsandboxed Process.Start.
	/// </summary>
	public static AppContainerProcess Start(string exe, string arguments = "") {
		var sid = ContainerSidPointer();
		IntPtr list = IntPtr.Zero, security = IntPtr.Zero, handles = IntPtr.Zero;
		// Holds exactly the three child ends in stdin, stdout, stderr order; the handle-list loop
		// reads indices 0 to 2 from it, so its count and order must stay in step with that loop.
		var handlesToClose = new List<IntPtr>();
		// Our own ends, closed only when the launch fails; otherwise the returned streams own them.
		var ourEnds = new List<IntPtr>();
		try {
			// Our end is non-inheritable; the child's end is, and goes on the handle list.
			var (childStdinRead, ourStdinWrite) = Pipe(childReads: true);
			var (ourStdoutRead, childStdoutWrite) = Pipe(childReads: false);
			var (ourStderrRead, childStderrWrite) = Pipe(childReads: false);
			handlesToClose.AddRange([childStdinRead, childStdoutWrite, childStderrWrite]);
			ourEnds.AddRange([ourStdinWrite, ourStdoutRead, ourStderrRead]);

			var size = IntPtr.Zero;
			// The first call has no buffer and only reports the size needed for two attributes;
			// its failure is expected and ignored.
			InitializeProcThreadAttributeList(IntPtr.Zero, 2, 0, ref size);
			list = Marshal.AllocHGlobal(size);
			if (!InitializeProcThreadAttributeList(list, 2, 0, ref size))
				throw new Win32Exception();

			// First attribute: run as this container, with no capabilities at all.
			var capabilities = new SECURITY_CAPABILITIES { AppContainerSid = sid };
			security = Marshal.AllocHGlobal(Marshal.SizeOf<SECURITY_CAPABILITIES>());
			Marshal.StructureToPtr(capabilities, security, false);
			if (!UpdateProcThreadAttribute(list, 0, PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES,
					security, Marshal.SizeOf<SECURITY_CAPABILITIES>(), IntPtr.Zero, IntPtr.Zero))
				throw new Win32Exception();

			// Second attribute: the handle list. This must be explicit, or the OS would let
			// the child inherit every handle flagged inheritable in the whole process tree,
			// not just these three.
			handles = Marshal.AllocHGlobal(IntPtr.Size * 3);
			for (int i = 0; i < 3; i++)
				Marshal.WriteIntPtr(handles, i * IntPtr.Size, handlesToClose[i]);
			if (!UpdateProcThreadAttribute(list, 0, PROC_THREAD_ATTRIBUTE_HANDLE_LIST,
					handles, IntPtr.Size * 3, IntPtr.Zero, IntPtr.Zero))
				throw new Win32Exception();

			// A cb of the extended size, together with EXTENDED_STARTUPINFO_PRESENT, is what makes
			// CreateProcessW read lpAttributeList.
			var si = new STARTUPINFOEX();
			si.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
			si.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
			si.StartupInfo.hStdInput = childStdinRead;
			si.StartupInfo.hStdOutput = childStdoutWrite;
			si.StartupInfo.hStdError = childStderrWrite;
			si.lpAttributeList = list;

			// A child of an AppContainer can't reliably use the user's own TEMP folder
			// (whatever the app wrote it as), which is enough to make the .NET single-file
			// host and CLR fail at startup with nothing more useful than an access violation.
			// Give the container a TEMP of its own, under its sandbox folder.
			var environment = Environment.GetEnvironmentVariables();
			var containerTemp = Path.Combine(ContainerFolder(sid), "Temp");
			Directory.CreateDirectory(containerTemp);
			environment["TEMP"] = containerTemp;
			environment["TMP"] = containerTemp;

			var envBlock = new StringBuilder();
			// The block is sorted case-insensitively, each entry ends in NUL and one more NUL
			// closes it, for example "TEMP=…\0TMP=…\0\0". CREATE_UNICODE_ENVIRONMENT marks it as
			// UTF-16, which matches the Unicode marshalling.
			foreach (var key in ((IEnumerable)environment.Keys).Cast<string>().Order(StringComparer.OrdinalIgnoreCase))
				envBlock.Append(key).Append('=').Append(environment[key]).Append('\0');
			envBlock.Append('\0');

			// Quoting keeps a path with spaces as one token; TrimEnd drops the trailing space left
			// when arguments is empty.
			var cmd = new StringBuilder($"\"{exe}\" {arguments}".TrimEnd());
			// Inheritance must be on for the handle list to pass the pipe ends at all; the child
			// starts in the executable's own folder.
			if (!CreateProcessW(null, cmd, IntPtr.Zero, IntPtr.Zero, true,
					EXTENDED_STARTUPINFO_PRESENT | CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT,
					envBlock.ToString(), Path.GetDirectoryName(exe), ref si, out var pi))
				throw new Win32Exception();

			// Only the process handle is kept; the thread handle is closed at once.
			CloseHandle(pi.hThread);

			// The SafeHandles take ownership of our pipe ends and the process handle, and a buffer
			// size of 0 leaves the FileStreams unbuffered, so writes reach the pipe immediately.
			return new AppContainerProcess(
				new SafeProcessHandle(pi.hProcess, true),
				pi.dwProcessId,
				new FileStream(new SafeFileHandle(ourStdinWrite, true), FileAccess.Write, 0),
				new FileStream(new SafeFileHandle(ourStdoutRead, true), FileAccess.Read, 0),
				new FileStream(new SafeFileHandle(ourStderrRead, true), FileAccess.Read, 0));
		}
		catch {
			foreach (var h in ourEnds)
				CloseHandle(h);
			throw;
		}
		finally {
			// The parent must drop its copies of the child's ends, or reads from stdout would
			// never see end-of-file after the child exits.
			foreach (var h in handlesToClose)
				CloseHandle(h);
			if (list != IntPtr.Zero) {
				DeleteProcThreadAttributeList(list);
				Marshal.FreeHGlobal(list);
			}
			if (security != IntPtr.Zero)
				Marshal.FreeHGlobal(security);
			if (handles != IntPtr.Zero)
				Marshal.FreeHGlobal(handles);
			FreeSid(sid);
		}
	}

	// The profile is created the first time ICACLS or Start needs it; Windows caches the
	// SID under this name, so the same id comes back on every run afterwards.
	private static IntPtr ContainerSidPointer() {
		// The profile is created with no capability list (null, count 0).
		var hr = CreateAppContainerProfile(ContainerName, "MelriTec tracker",
			"Runs the sign tracker without network access.", IntPtr.Zero, 0, out var sid);
		if (hr == unchecked((int)0x800700B7)) // HRESULT_FROM_WIN32(ERROR_ALREADY_EXISTS)
			hr = DeriveAppContainerSidFromAppContainerName(ContainerName, out sid);
		// Success HRESULTs pass through; any other result throws.
		Marshal.ThrowExceptionForHR(hr);
		return sid;
	}

	// Windows itself knows where this container's private folder lives (under
	// %LOCALAPPDATA%\Packages\...), rather than a path the OS may relocate behind our back.
	private static string ContainerFolder(IntPtr sid) {
		// The path string is allocated by the system, so it is freed with FreeCoTaskMem after
		// being copied.
		Marshal.ThrowExceptionForHR(GetAppContainerFolderPath(SidToString(sid), out var path));
		try {
			return Marshal.PtrToStringUni(path)!;
		}
		finally {
			Marshal.FreeCoTaskMem(path);
		}
	}

	private static string SidToString(IntPtr sid) {
		if (!ConvertSidToStringSidW(sid, out var s))
			throw new Win32Exception();
		try {
			return Marshal.PtrToStringUni(s)!;
		}
		finally {
			LocalFree(s);
		}
	}

	private static (IntPtr read, IntPtr write) Pipe(bool childReads) {
		// Both ends start inheritable; the 1 MiB size is passed as the pipe's buffer size.
		var sa = new SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(), bInheritHandle = true };
		if (!CreatePipe(out var read, out var write, ref sa, 1024 * 1024))
			throw new Win32Exception();
		// Non-inheritable the end the parent keeps, so only the child's end is on its handle list.
		if (!SetHandleInformation(childReads ? write : read, HANDLE_FLAG_INHERIT, 0))
			throw new Win32Exception();
		return (read, write);
	}
}
