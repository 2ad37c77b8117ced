/*
 * Wraps a native Sony camera bridge DLL behind static methods that return an int status and a
 * user-facing message, with 0 meaning success and BridgeUnavailable covering any managed
 * exception. The static constructor registers DLL search paths, a P/Invoke resolver and pinned
 * modules before the first native call is bound. Every native call except IsNativeConnected and
 * AbortCapture is serialized on _nativeCallLock. CaptureStill marks an exclusive capture session,
 * and until a cooldown after it ends, Ping and GetLiveViewFrame return early instead of touching
 * the camera. Raw bridge messages are trimmed and turned into Vietnamese guidance by
 * NormalizeMessage and LocalizeMessage. The Parse*ToSony helpers turn typed setting text into the
 * ulong codes that SetDeviceProperty sends.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LandaLor.Services;

/// <summary>
/// Minimal native bridge boundary to the Sony camera bridge DLL on Windows.
/// </summary>
internal static class NativeSonyCameraBridge
{
    /// <summary>
    /// Library name used by every bridge DllImport below. ResolveDll matches it with or without the
    /// ".dll" suffix.
    /// </summary>
    private const string DllName = "DranoZoBridge";
    private const int MessageCapacity = 2048;
    private const int PathCapacity = 1024;
    private const int CameraNameCapacity = 512;
    private const int LiveViewBufferSize = 4 * 1024 * 1024;
    /// <summary>
    /// Status returned whenever a managed exception is caught around a native call. This includes
    /// load failures and failures raised by the marshalled call itself.
    /// </summary>
    private const int BridgeUnavailable = -9001;
    /// <summary>
    /// Read and written only under _initLock, so directory and resolver setup runs at most once per
    /// process.
    /// </summary>
    private static bool _nativeInitialized;
    private static readonly object _initLock = new();
    /// <summary>
    /// Serializes calls into the bridge. GetLiveViewFrame only tries to take it and skips the frame
    /// if it is held, while the other wrappers block until it is free.
    /// </summary>
    private static readonly object _nativeCallLock = new();
    /// <summary>
    /// Holds 1 while CaptureStill is running and 0 otherwise. It is read atomically through
    /// Interlocked.CompareExchange with equal arguments.
    /// </summary>
    private static int _exclusiveCaptureLock = 0;
    /// <summary>
    /// UTC ticks until which IsCaptureSessionBusy still reports busy after a capture ends.
    /// </summary>
    private static long _captureCooldownUntilUtcTicks;
    /// <summary>
    /// Reused for every live view frame so the 4 MiB native buffer is not reallocated per poll.
    /// Each frame is copied out into a fresh array of the exact length before returning.
    /// </summary>
    private static readonly byte[] _sharedLiveViewBuffer = new byte[LiveViewBufferSize];
    private static readonly object _liveViewBufferLock = new();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string? lpPathName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryEx(
        string lpLibFileName, nint hFile, uint dwFlags);

    /// <summary>
    /// Makes LoadLibraryEx resolve a DLL's dependencies from that DLL's own folder first.
    /// </summary>
    private const uint LoadWithAlteredSearchPath = 0x00000008;
    /// <summary>
    /// These two flags are combined in PinSonyNativeModules. They treat the module handle as an
    /// address inside the module and pin it, so it stays loaded for the life of the process.
    /// </summary>
    private const uint GetModuleHandleExFlagPin = 0x00000001;
    private const uint GetModuleHandleExFlagFromAddress = 0x00000004;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetModuleHandleEx(
        uint dwFlags, nint lpModuleName, out nint phModule);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_PrepareCapture(
        string directory, int shot, StringBuilder message, int capacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_CancelPreparedCapture(StringBuilder message, int capacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_Initialize(StringBuilder message, int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_ConnectFirstCamera(StringBuilder message, int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_GetConnectedCameraName(
        StringBuilder cameraName, int cameraNameCapacity, StringBuilder message, int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_Disconnect(StringBuilder message, int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_StartLiveView(StringBuilder message, int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_StopLiveView(StringBuilder message, int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_CaptureStill(
        string? outputDirectory,
        int shotNumber,
        StringBuilder savedPath,
        int savedPathCapacity,
        StringBuilder message,
        int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_GetLiveViewJpeg(
        [Out] byte[] buffer,
        int bufferCapacity,
        out int bytesWritten,
        StringBuilder message,
        int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_SetDeviceProperty(
        uint propertyCode,
        ulong value,
        StringBuilder message,
        int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_GetDeviceProperty(
        uint propertyCode,
        out ulong value,
        StringBuilder message,
        int messageCapacity);

    /// <summary>
    /// Codes passed to SetDeviceProperty and GetDeviceProperty. The matching Parse*ToSony helpers
    /// below produce the values sent with them.
    /// </summary>
    public const uint CrDeviceProperty_FNumber = 0x00000100;
    public const uint CrDeviceProperty_ExposureBiasCompensation = 0x00000101;
    public const uint CrDeviceProperty_ShutterSpeed = 0x00000103;
    public const uint CrDeviceProperty_IsoSensitivity = 0x00000104;
    public const uint CrDeviceProperty_WhiteBalance = 0x00000107;
    public const uint CrDeviceProperty_FocusMode = 0x00000108;

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_ResetConnection(StringBuilder message, int messageCapacity);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_IsConnected();

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_Ping(StringBuilder message, int messageCapacity);

    [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int DranoZo_AbortCapture(StringBuilder message, int messageCapacity);

    public static void BeginExclusiveCaptureSession() => Interlocked.Exchange(ref _exclusiveCaptureLock, 1);
    /// <summary>
    /// The cooldown is stored before the flag is cleared, so there is no moment where
    /// IsCaptureSessionBusy sees neither the flag nor the cooldown. With the default 400 ms, a
    /// capture ending at time T keeps live view and Ping backed off until T plus 400 ms.
    /// </summary>
    public static void EndExclusiveCaptureSession(int cooldownMilliseconds = 400) {
        Interlocked.Exchange(ref _captureCooldownUntilUtcTicks, DateTime.UtcNow.AddMilliseconds(cooldownMilliseconds).Ticks);
        Interlocked.Exchange(ref _exclusiveCaptureLock, 0);
    }

    public static bool IsCaptureSessionBusy() {
        if (Interlocked.CompareExchange(ref _exclusiveCaptureLock, 0, 0) == 1) {
            return true;
        }
        long until = Interlocked.Read(ref _captureCooldownUntilUtcTicks);
        return DateTime.UtcNow.Ticks < until;
    }

    /// <summary>
    /// Static constructor, so the resolver and search paths are in place before the first bridge
    /// P/Invoke is bound, because any such call first triggers this type's initialization.
    /// </summary>
    static NativeSonyCameraBridge() {
        EnsureNativeDirectoriesRegistered();
    }

    /// <summary>
    /// Ensures native DLL directories are in the search path and registers
    /// the P/Invoke resolver for <c>DranoZoBridge</c>. Runs only once.
    /// </summary>
    public static void EnsureNativeDirectoriesRegistered()
    {
        lock (_initLock)
        {
            if (_nativeInitialized) return;
            try
            {
                // SetDllDirectory and the PATH prefix let the bridge's own dependencies load from
                // the app folder and its CrAdapter subfolder. PATH is changed only when it does
                // not already contain the base directory, so a repeat in the same process does not
                // stack entries.
                var baseDir = AppContext.BaseDirectory;
        SetDllDirectory(baseDir);
        var crAdapterDir = Path.Combine(baseDir, "CrAdapter");
        var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!pathEnv.Contains(baseDir, StringComparison.OrdinalIgnoreCase))
        {
            Environment.SetEnvironmentVariable("PATH", $"{baseDir};{crAdapterDir};{pathEnv}");
        }
        // After this, bridge imports go through ResolveDll, and other libraries in this assembly
        // fall back to default probing.
        NativeLibrary.SetDllImportResolver(typeof(NativeSonyCameraBridge).Assembly, ResolveDll);
                PinSonyNativeModules(baseDir, crAdapterDir);
            }
            catch
            {
                // Setup failures are ignored; initialisation is still marked done.
            }
            finally
            {
                _nativeInitialized = true;
            }
        }
    }

    /// <summary>
    /// Nạp sẵn các DLL native của Sony (USB và PTP/IP) và ghim chúng để tiến trình giữ handle.
    /// </summary>
    private static void PinSonyNativeModules(string baseDir, string crAdapterDir)
    {
        // Order is the load order. Entries whose file is missing are skipped, and a failure on one
        // file does not stop the rest.
        var candidates = new[]
        {
            Path.Combine(baseDir, "monitor_protocol_pf.dll"),
            Path.Combine(baseDir, "monitor_protocol.dll"),
            Path.Combine(crAdapterDir, "Cr_PTP_USB.dll"),
            Path.Combine(crAdapterDir, "Cr_PTP_IP.dll"),
            Path.Combine(baseDir, "Cr_Core.dll"),
            Path.Combine(baseDir, "DranoZoBridge.dll")
        };
        foreach (var path in candidates)
        {
            try
            {
                if (!File.Exists(path)) continue;
                var mod = LoadLibraryEx(path, IntPtr.Zero, LoadWithAlteredSearchPath);
                if (mod != IntPtr.Zero)
                {
                    // Pins the module just loaded, so later unloads cannot release it. The pinned
                    // handle is discarded.
                    GetModuleHandleEx(GetModuleHandleExFlagPin | GetModuleHandleExFlagFromAddress, mod, out _);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Loads the bridge only from the app base directory. Returning IntPtr.Zero for other names, or
    /// when the file is missing or fails to load, leaves the runtime to its default search.
    /// </summary>
    private static IntPtr ResolveDll(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (libraryName.Equals(DllName, StringComparison.OrdinalIgnoreCase)
            || libraryName.Equals($"{DllName}.dll", StringComparison.OrdinalIgnoreCase))
        {
            // Load DranoZoBridge.dll from the application directory
            var dllPath = Path.Combine(AppContext.BaseDirectory, "DranoZoBridge.dll");
            if (File.Exists(dllPath) && NativeLibrary.TryLoad(dllPath, out var handle))
            {
                return handle;
            }
        }
        return IntPtr.Zero;
    }

    public static bool IsBridgeFileAvailable => File.Exists(GetBridgePath());

    public static string GetBridgePath()
    {
        return Path.Combine(AppContext.BaseDirectory, "DranoZoBridge.dll");
    }

    public static int Initialize(out string message)
    {
        return CallWithMessage(DranoZo_Initialize, out message);
    }

    public static int ConnectFirstCamera(out string message)
    {
        return CallWithMessage(DranoZo_ConnectFirstCamera, out message);
    }

    /// <summary>
    /// Uses the same pattern as CallWithMessage, with an extra name buffer. cameraName is trimmed,
    /// and it stays empty if the native call throws.
    /// </summary>
    public static int GetConnectedCameraName(out string cameraName, out string message)
    {
        var nameBuilder = new StringBuilder(CameraNameCapacity);
        var messageBuilder = new StringBuilder(MessageCapacity);
        cameraName = "";
        try
        {
            lock (_nativeCallLock)
            {
                int result = DranoZo_GetConnectedCameraName(nameBuilder, nameBuilder.Capacity, messageBuilder, messageBuilder.Capacity);
                cameraName = nameBuilder.ToString().Trim();
                message = NormalizeMessage(messageBuilder.ToString(), result);
                return result;
            }
        }
        catch (Exception ex)
        {
            message = IsNativeLoadException(ex) ? BuildBridgeErrorMessage(ex) : $"Lỗi giao tiếp máy ảnh: {ex.Message}";
            return BridgeUnavailable;
        }
    }

    public static int Disconnect(out string message)
    {
        return CallWithMessage(DranoZo_Disconnect, out message);
    }

    public static int ResetConnection(out string message)
    {
        return CallWithMessage(DranoZo_ResetConnection, out message);
    }

    /// <summary>
    /// Does not take _nativeCallLock. Any exception, including a missing DLL, is reported as not
    /// connected.
    /// </summary>
    public static bool IsNativeConnected()
    {
        try
        {
            return DranoZo_IsConnected() == 1;
        }
        catch
        {
            return false;
        }
    }

    public static int Ping(out string message)
    {
        // During a capture or its cooldown this returns 0 with a busy message, so callers see a
        // healthy result without the bridge being called.
        if (IsCaptureSessionBusy()) { message = "Máy ảnh đang bận phiên chụp."; return 0; }
        return CallWithMessage(DranoZo_Ping, out message);
    }

    public static int StartLiveView(out string message)
    {
        return CallWithMessage(DranoZo_StartLiveView, out message);
    }

    public static int StopLiveView(out string message)
    {
        return CallWithMessage(DranoZo_StopLiveView, out message);
    }

    /// <summary>
    /// Throws InvalidOperationException rather than returning a status. A nonzero native result
    /// uses the raw bridge message, which is not normalized. Other exceptions are wrapped with a
    /// Vietnamese prefix and keep the original as inner exception.
    /// </summary>
    public static void PrepareCapture(string directory, int shot)
    {
        try
        {
            var msgBuf = new StringBuilder(MessageCapacity);
            lock (_nativeCallLock)
            {
                if (DranoZo_PrepareCapture(directory, shot, msgBuf, msgBuf.Capacity) != 0)
                {
                    throw new InvalidOperationException(msgBuf.ToString());
                }
            }
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Lỗi chuẩn bị chụp: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Best effort: the native result and any exception are both ignored.
    /// </summary>
    public static void CancelPreparedCapture()
    {
        try
        {
            var msgBuf = new StringBuilder(MessageCapacity);
            lock (_nativeCallLock)
            {
                DranoZo_CancelPreparedCapture(msgBuf, msgBuf.Capacity);
            }
        }
        catch
        {
        }
    }

    public static int CaptureStill(string? outputDirectory, int shotNumber, out string savedPath, out string message)
    {
        var pathBuilder = new StringBuilder(PathCapacity);
        var messageBuilder = new StringBuilder(MessageCapacity);
        savedPath = "";
        // Marked busy before waiting for the lock, so live view polls back off at once even while
        // an earlier call still holds it. The finally block ends the session and starts the
        // cooldown on success and on failure.
        BeginExclusiveCaptureSession();
        try
        {
            lock (_nativeCallLock)
            {
                int result = DranoZo_CaptureStill(outputDirectory, shotNumber, pathBuilder, pathBuilder.Capacity, messageBuilder, messageBuilder.Capacity);
                // savedPath is whatever the bridge wrote into the buffer, up to PathCapacity, and
                // is empty if nothing was written.
                savedPath = pathBuilder.ToString();
                message = NormalizeMessage(messageBuilder.ToString(), result);
                return result;
            }
        }
        catch (Exception ex)
        {
            message = IsNativeLoadException(ex) ? BuildBridgeErrorMessage(ex) : $"Lỗi chụp ảnh: {ex.Message}";
            return BridgeUnavailable;
        }
        finally
        {
            EndExclusiveCaptureSession();
        }
    }

    /// <summary>
    /// A return of 0 does not guarantee a frame. When a capture is busy, the lock is held, or the
    /// bridge writes no bytes, imageBytes is empty, so callers must check its length.
    /// </summary>
    public static int GetLiveViewFrame(out byte[] imageBytes, out string message)
    {
        var messageBuilder = new StringBuilder(MessageCapacity);
        imageBytes = Array.Empty<byte>();
        message = "";
        if (IsCaptureSessionBusy()) return 0;
        // Entered outside the try, so the finally block's Monitor.Exit runs only when the lock was
        // actually taken.
        if (!Monitor.TryEnter(_nativeCallLock)) return 0;
        try
        {
            // Lock order is _nativeCallLock, then _liveViewBufferLock.
            lock (_liveViewBufferLock)
            {
                int result = DranoZo_GetLiveViewJpeg(_sharedLiveViewBuffer, _sharedLiveViewBuffer.Length, out int bytesWritten, messageBuilder, messageBuilder.Capacity);
                message = NormalizeMessage(messageBuilder.ToString(), result);
                if (result == 0 && bytesWritten > 0)
                {
                    // Caps the copy at the buffer size in case bytesWritten reports more than the
                    // buffer holds.
                    int length = Math.Min(bytesWritten, _sharedLiveViewBuffer.Length);
                    imageBytes = new byte[length];
                    Buffer.BlockCopy(_sharedLiveViewBuffer, 0, imageBytes, 0, length);
                }
                return result;
            }
        }
        catch (Exception ex)
        {
            message = IsNativeLoadException(ex) ? BuildBridgeErrorMessage(ex) : ex.Message;
            return BridgeUnavailable;
        }
        finally
        {
            Monitor.Exit(_nativeCallLock);
        }
    }

    /// <summary>
    /// Shared body for bridge calls whose only output is a message. The builder's capacity is
    /// passed as the buffer size, and the result is returned unchanged.
    /// </summary>
    private static int CallWithMessage(Func<StringBuilder, int, int> nativeCall, out string message)
    {
        var messageBuilder = new StringBuilder(MessageCapacity);
        try
        {
            lock (_nativeCallLock)
            {
                int result = nativeCall(messageBuilder, messageBuilder.Capacity);
                message = NormalizeMessage(messageBuilder.ToString(), result);
                return result;
            }
        }
        catch (System.Exception ex)
        {
            message = IsNativeLoadException(ex)
                ? BuildBridgeErrorMessage(ex)
                : $"Lỗi giao tiếp máy ảnh: {ex.Message}";
            return BridgeUnavailable;
        }
    }

    /// <summary>
    /// A non-blank bridge message always wins, even with result 0. With a blank message, result -5
    /// gives the generic text ending in error code -5, and result 0 gives "OK".
    /// </summary>
    private static string NormalizeMessage(string message, int result)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            return LocalizeMessage(message.Trim());
        }

        if (result != 0)
        {
            return $"Sony bridge trả về lỗi mã {result}.";
        }

        return "OK";
    }

    /// <summary>
    /// Case-insensitive substring checks in order, first match wins. Text matching none of them is
    /// returned unchanged in the bridge's own wording.
    /// </summary>
    private static string LocalizeMessage(string message)
    {
        if (message.Contains("no JPG was downloaded", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("no downloaded image", StringComparison.OrdinalIgnoreCase))
        {
            return "Đã gửi lệnh chụp nhưng chưa thấy file JPG tải về máy tính. Trên máy Sony hãy kiểm tra: USB Connection/PC Remote đang bật, Still Img Save Dest = PC hoặc PC+Camera, File Format = JPEG hoặc RAW+JPEG. Nếu máy chỉ lấy nét mà chưa bắn ảnh, kiểm tra AF-S/AF-C hoặc lấy nét thủ công trước khi chụp lại.";
        }

        if (message.Contains("Focus was not confirmed", StringComparison.OrdinalIgnoreCase))
        {
            return "Máy ảnh chưa xác nhận lấy nét trước khi chụp. Hãy kiểm tra chế độ AF-S/AF-C, vùng lấy nét, ánh sáng hoặc chuyển sang MF/lấy nét sẵn rồi thử lại.";
        }

        if (message.Contains("No Sony camera found", StringComparison.OrdinalIgnoreCase))
        {
            return "Chưa kết nối được máy ảnh Sony qua USB PC Remote. Vui lòng kiểm tra:\n1. Cài đặt máy ảnh: TẮT [Kết nối Smartphone / Ctrl w/ Smartphone] (bắt buộc tắt mới cho phép kết nối PC).\n2. BẬT [PC Remote / Điều khiển từ xa qua USB] và chọn Phương thức: USB.\n3. Chế độ kết nối USB: Đặt là [PC Remote / Remote Shooting].\n4. Nhấn nút 'Cài đặt Driver Sony' trong phần Cài đặt máy ảnh nếu máy tính/laptop chưa cài driver.";
        }

        if (message.Contains("Sony camera is not connected", StringComparison.OrdinalIgnoreCase))
        {
            return "Chưa kết nối máy ảnh Sony qua SDK.";
        }

        if (message.Contains("disconnected while waiting", StringComparison.OrdinalIgnoreCase))
        {
            return "Máy ảnh Sony bị ngắt kết nối trong lúc chờ file ảnh tải về.";
        }

        return message;
    }

    private static bool IsNativeLoadException(System.Exception ex)
    {
        return ex is System.DllNotFoundException
            || ex is System.EntryPointNotFoundException
            || ex is System.BadImageFormatException
            || ex is System.IO.FileNotFoundException
            || ex is System.IO.FileLoadException;
    }

    /// <summary>
    /// Checks in order for a missing bridge file, then a missing Cr_Core.dll, and otherwise gives a
    /// general load message that includes the exception text.
    /// </summary>
    private static string BuildBridgeErrorMessage(System.Exception ex)
    {
        var path = GetBridgePath();
        if (!System.IO.File.Exists(path))
        {
            return "Không tìm thấy DranoZoBridge.dll trong thư mục chạy app. Vui lòng đảm bảo các file native đi kèm đã được giải nén.";
        }

        var crAdapterDllPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Cr_Core.dll");
        if (!System.IO.File.Exists(crAdapterDllPath))
        {
            return "Không tìm thấy Cr_Core.dll trong thư mục chạy app. Vui lòng đảm bảo các file native đi kèm đã được giải nén.";
        }

        return $"Không tải được thư viện Sony SDK: {ex.Message} Kiểm tra DranoZoBridge.dll, Cr_Core.dll, thư mục CrAdapter và bộ Visual C++ x64 trong gói phần mềm.";
    }


    public static int SetDeviceProperty(uint propertyCode, ulong value, out string message)
    {
        var messageBuilder = new StringBuilder(MessageCapacity);
        try
        {
            lock (_nativeCallLock)
            {
                int result = DranoZo_SetDeviceProperty(propertyCode, value, messageBuilder, messageBuilder.Capacity);
                message = NormalizeMessage(messageBuilder.ToString(), result);
                return result;
            }
        }
        catch (Exception ex)
        {
            message = IsNativeLoadException(ex) ? BuildBridgeErrorMessage(ex) : $"Lỗi cài đặt thông số: {ex.Message}";
            return BridgeUnavailable;
        }
    }

    /// <summary>
    /// value is set to 0 up front and stays 0 if the call throws.
    /// </summary>
    public static int GetDeviceProperty(uint propertyCode, out ulong value, out string message)
    {
        var messageBuilder = new StringBuilder(MessageCapacity);
        value = 0;
        try
        {
            lock (_nativeCallLock)
            {
                int result = DranoZo_GetDeviceProperty(propertyCode, out value, messageBuilder, messageBuilder.Capacity);
                message = NormalizeMessage(messageBuilder.ToString(), result);
                return result;
            }
        }
        catch (Exception ex)
        {
            message = IsNativeLoadException(ex) ? BuildBridgeErrorMessage(ex) : $"Lỗi đọc thông số: {ex.Message}";
            return BridgeUnavailable;
        }
    }

    /// <summary>
    /// Packs numerator and denominator into one value as (n &lt;&lt; 16) | d. For example, "1/250s"
    /// becomes "1/250", which gives 0x000100FA. Whole seconds use denominator 1: "2s" gives (2
    /// &lt;&lt; 16) | 1. Values under 1 second become 1/round(1/x): "0.5" gives 0x00010002. Input
    /// that cannot be parsed, such as "1/3.2", falls back to the default.
    /// </summary>
    public static ulong ParseShutterSpeedToSony(string shutter)
    {
        if (string.IsNullOrWhiteSpace(shutter)) return 0x000100A0;
        // Removes every 's', in either case, which makes "1/250s" and "1/250" parse the same way.
        var val = shutter.Trim().Replace("s", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (val.Equals("Bulb", StringComparison.OrdinalIgnoreCase)) return 0x00000000;
        if (val.Contains('/'))
        {
            var parts = val.Split('/');
            if (parts.Length == 2 && uint.TryParse(parts[0], out var n) && uint.TryParse(parts[1], out var d))
            {
                return (n << 16) | d;
            }
        }
        if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
        {
            // Seconds.
            if (num >= 1.0)
            {
                // The cast truncates, so "2.5" is sent the same as "2".
                return ((uint)num << 16) | 1u;
            }
            else
            {
                var den = (uint)Math.Round(1.0 / num);
                return 0x00010000 | den;
            }
        }
        return 0x000100A0; // Default 1/160s
    }

    /// <summary>
    /// Sends the f-number times 100, rounded: "f/2.8" gives 280 and "F5.6" gives 560. Unparsable
    /// text gives 800.
    /// </summary>
    public static ulong ParseApertureToSony(string aperture)
    {
        if (string.IsNullOrWhiteSpace(aperture)) return 800; // Default f/8.0
        var val = aperture.Trim().Replace("f/", "", StringComparison.OrdinalIgnoreCase).Replace("F/", "", StringComparison.OrdinalIgnoreCase).Replace("f", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
        {
            return (ulong)Math.Round(num * 100.0);
        }
        return 800;
    }

    /// <summary>
    /// Strips an "ISO" prefix in any case, so "ISO 400" gives 400. "Auto" maps to a fixed code, and
    /// any other non-numeric text gives 100.
    /// </summary>
    public static ulong ParseIsoToSony(string iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return 100;
        var val = iso.Trim().Replace("ISO", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (val.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return 0x00FFFFFF;
        if (ulong.TryParse(val, out var num)) return num;
        return 100;
    }

    /// <summary>
    /// Case-insensitive keyword match on the whole label, first match wins, so a label containing
    /// both "auto" and another keyword maps to the auto code 0. Empty or unrecognized labels get
    /// the same code as flash.
    /// </summary>
    public static ulong ParseWhiteBalanceToSony(string wb)
    {
        if (string.IsNullOrWhiteSpace(wb)) return 48; // Flash
        var val = wb.ToLowerInvariant();
        if (val.Contains("auto") || val.Contains("awb")) return 0;
        if (val.Contains("daylight")) return 17;
        if (val.Contains("shadow")) return 18;
        if (val.Contains("cloudy")) return 19;
        if (val.Contains("tungsten")) return 20;
        if (val.Contains("flash")) return 48;
        if (val.Contains("fluorescent")) return 32;
        return 48;
    }

    /// <summary>
    /// Order matters: "dmf" is tested before "mf" because "dmf" contains "mf". Vietnamese labels
    /// are accepted alongside the English abbreviations, and anything unmatched falls back to 1.
    /// </summary>
    public static ulong ParseFocusModeToSony(string focus)
    {
        if (string.IsNullOrWhiteSpace(focus)) return 1; // MF
        var val = focus.ToLowerInvariant();
        if (val.Contains("af-c") || val.Contains("liên tục")) return 3;
        if (val.Contains("af-s") || val.Contains("tự động") || val.Contains("đơn")) return 2;
        if (val.Contains("dmf")) return 6;
        if (val.Contains("mf") || val.Contains("tay")) return 1;
        return 1;
    }

    /// <summary>
    /// Sends EV times 1000 as a signed 16-bit value reinterpreted as unsigned. For example, "+0.7"
    /// gives 700, and "-1.3" gives -1300, sent as 64236. Values beyond about ±32.7 EV wrap when
    /// cast to short in an unchecked context.
    /// </summary>
    public static ulong ParseExposureCompToSony(string ev)
    {
        if (string.IsNullOrWhiteSpace(ev)) return 0;
        var val = ev.Trim().Replace("+", "");
        if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
        {
            return (ushort)((short)Math.Round(num * 1000.0));
        }
        return 0;
    }

    /// <summary>
    /// Called without _nativeCallLock, so it does not wait for a call already in progress such as
    /// CaptureStill. The message is discarded, and any exception returns -1.
    /// </summary>
    public static int AbortCapture()
    {
        var messageBuilder = new StringBuilder(MessageCapacity);
        try
        {
            return DranoZo_AbortCapture(messageBuilder, messageBuilder.Capacity);
        }
        catch
        {
            return -1;
        }
    }
}
