/*
 * Connects the app to the caption camera. It first creates a fixed-size shared frame file whose
 * header describes 1920x1080 frames. It then loads the camera DLL and calls its start export,
 * recording the outcome in State and Problem. WriteFrame puts each output frame into the file
 * for the camera to take. Repair re-registers the DLL through an elevated
 * regsvr32. Dispose calls the stop export and releases the mapping under the lock used to create
 * it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace MelriTec.Engine;

/// <summary>
/// Starts the caption camera and shares the output frames with it through a memory-mapped file.
/// </summary>
public sealed class CaptionCamera : IDisposable
{
    public enum Kind { Off, On, NotInstalled, NotRegistered, Failed }

    public Kind State { get; private set; }
    public string Problem { get; private set; } = "";
    public bool IsOn => State == Kind.On;

    /// <summary>
    /// Bytes before the pixel data; the fields written in OpenFrames fill its first 24.
    /// </summary>
    private const int Header = 64;
    /// <summary>The camera checks this value at the start of the shared frame file.</summary>
    private const uint Magic = 0x4353_4144;

    private readonly object gate = new();
    private MemoryMappedFile? file;
    private MemoryMappedViewAccessor? view;
    private ulong sequence;
    private HResultFn? stop;

    public static string FramesPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MelriTec", "camera-frames");

    /// <summary>The first copy of the camera DLL that exists.</summary>
    private static string? DllPath
    {
        get
        {
            // Checked in order, so the shared copy wins over the one beside the app.
            foreach (var path in new[]
            {
                SharedDll,
                Path.Combine(AppContext.BaseDirectory, "BrirenixCamera.dll"),
                @"C:\Program Files\MelriTec\BrirenixCamera.dll",
                @"C:\Program Files\MelriTec Test\BrirenixCamera.dll",
            }) if (File.Exists(path)) return path;
            return null;
        }
    }

    /// <summary>The shared copy of the camera.</summary>
    public static string SharedDll => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "BRIRENIX", "BrirenixCamera.dll");

    /// <summary>Registers the camera again with regsvr32, asking for elevation.</summary>
    public static bool Repair()
    {
        var dll = File.Exists(SharedDll) ? SharedDll : DllPath;
        if (dll == null) return false;
        try
        {
            // The /s switch keeps regsvr32 silent, and the runas verb, which needs
            // UseShellExecute, raises the elevation prompt.
            var info = new ProcessStartInfo("regsvr32.exe", "/s \"" + dll + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // Declining that prompt throws Win32Exception, which is reported as a failed repair.
            using var process = Process.Start(info)!;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Win32Exception) { return false; }
    }

    public void Start()
    {
        // Any state other than On, including a failure, retries from the start.
        if (State == Kind.On) return;
        try
        {
            // The frame file is opened before the DLL is loaded, so a failure here stops Start
            // before the camera is touched.
            OpenFrames();
        }
        catch (Exception error)
        {
            Fail(Kind.Failed, "The caption camera can't get your video: " + error.Message);
            return;
        }
        var dll = DllPath;
        if (dll == null || !NativeLibrary.TryLoad(dll, out var library))
        {
            Fail(Kind.NotInstalled, "Part of the app is missing (the caption camera). Reinstall MelriTec.");
            return;
        }
        var start = Marshal.GetDelegateForFunctionPointer<HResultFn>(NativeLibrary.GetExport(library, "BrirenixCamStart"));
        stop = Marshal.GetDelegateForFunctionPointer<HResultFn>(NativeLibrary.GetExport(library, "BrirenixCamStop"));
        // A negative HRESULT means failure.
        var hr = start();
        if (hr < 0)
        {
            // REGDB_E_CLASSNOTREG: the camera's registration is gone.
            if (hr == -2147221164) Fail(Kind.NotRegistered, "Windows doesn't have the caption camera any more (removing another BRIRENIX app can do this). Click Repair camera.");
            else Fail(Kind.Failed, $"Windows didn't add the caption camera (0x{hr:X8}). It needs Windows 11.");
            return;
        }
        State = Kind.On;
        Problem = "";
    }

    internal void StageOn()
    {
        // Marks the camera on without opening the frame file or loading the DLL.
        State = Kind.On;
        Problem = "";
    }

    private void Fail(Kind kind, string message)
    {
        State = kind;
        Problem = message;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int HResultFn();

    private void OpenFrames()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FramesPath)!);
        // 64 header bytes plus 1920 * 1080 * 4 pixel bytes, 8,294,464 bytes in all; an existing
        // file of another size is resized.
        long size = Header + FrameComposer.Width * FrameComposer.Height * 4;
        var stream = new FileStream(FramesPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length != size) stream.SetLength(size);
        lock (gate)
        {
            // A mapping left from an earlier attempt goes first, with the stream it owns.
            view?.Dispose(); file?.Dispose();
            // With leaveOpen false, the mapping owns the stream and closes it when disposed.
            file = MemoryMappedFile.CreateFromFile(stream, null, size, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            view = file.CreateViewAccessor(0, size, MemoryMappedFileAccess.ReadWrite);
            // Header: magic at 0, width at 4, height at 8, row stride at 12 (1920 * 4 = 7680), and
            // a 64-bit sequence at 16.
            view.Write(0, Magic);
            view.Write(4, (uint)FrameComposer.Width);
            view.Write(8, (uint)FrameComposer.Height);
            view.Write(12, (uint)FrameComposer.Stride);
            // Resumes from the sequence already in the file, with its lowest bit cleared, instead
            // of restarting at zero.
            sequence = view.ReadUInt64(16) & ~1UL;
        }
    }

    /// <summary>
    /// Puts one 1920x1080 BGRA frame into the shared frame file. The sequence is odd while the
    /// pixels are being written and even once they are all there, so the camera never takes a
    /// half-written frame; nothing is written before the file is open.
    /// </summary>
    public void WriteFrame(byte[] bgra)
    {
        lock (gate)
        {
            if (view == null) return;
            // The barriers keep the camera's process from seeing either sequence out of order
            // with the pixels.
            view.Write(16, ++sequence);
            Interlocked.MemoryBarrier();
            view.WriteArray(Header, bgra, 0, bgra.Length);
            Interlocked.MemoryBarrier();
            view.Write(16, ++sequence);
        }
    }

    public void Dispose()
    {
        // Errors from the stop export are ignored so the mapping is still released; stop is null
        // if Start never reached the DLL.
        try { stop?.Invoke(); } catch { }
        lock (gate) { view?.Dispose(); file?.Dispose(); view = null; file = null; }
        State = Kind.Off;
    }
}
