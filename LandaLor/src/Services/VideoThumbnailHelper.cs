using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace LandaLor.Services;

public static class VideoThumbnailHelper
{
    private static readonly Guid IShellItemImageFactoryGuid = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    [Flags]
    private enum SIIGBF : int
    {
        /// <summary>
        /// Shell image flags; only BIGGERSIZEOK is passed, letting the shell return an image larger
        /// than the requested size instead of only a scaled-down one.
        /// </summary>
        SIIGBF_RESIZETOFIT = 0x00,
        SIIGBF_BIGGERSIZEOK = 0x01,
        SIIGBF_MEMORYONLY = 0x02,
        SIIGBF_ICONONLY = 0x04,
        SIIGBF_THUMBNAILONLY = 0x08,
        SIIGBF_INCACHEONLY = 0x10
    }

    /// <summary>
    /// Matches the native SIZE layout of two 32-bit ints, passed by value to GetImage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
        public SIZE(int cx, int cy)
        {
            this.cx = cx;
            this.cy = cy;
        }
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so failures appear as nonzero
        /// codes.
        /// </summary>
        [PreserveSig]
        int GetImage([In, MarshalAs(UnmanagedType.Struct)] SIZE size, [In] int flags, out IntPtr phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
        IntPtr pbc,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// The default 1920×1080 asks for a frame at full HD size. Blank or missing paths return null
    /// without calling the shell.
    /// </summary>
    public static BitmapSource? GetVideoThumbnail(string videoPath, int width = 1920, int height = 1080)
    {
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return null;
        }

        try
        {
            int hr = SHCreateItemFromParsingName(
                videoPath,
                IntPtr.Zero,
                IShellItemImageFactoryGuid,
                out IShellItemImageFactory? factory);

            // Only an HRESULT of 0 counts as success; any other code yields null.
            if (hr != 0 || factory == null)
            {
                return null;
            }

            hr = factory.GetImage(new SIZE(width, height), (int)SIIGBF.SIIGBF_BIGGERSIZEOK, out IntPtr hBitmap);
            if (hr != 0 || hBitmap == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // Builds a WPF bitmap from the GDI handle using the whole bitmap, because
                // Int32Rect.Empty selects no cropping.
                var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());

                // Freezing makes the bitmap read-only, so it can be used on threads other than the
                // one that created it.
                bitmapSource.Freeze();
                return bitmapSource;
            }
            finally
            {
                // The GDI bitmap from GetImage is deleted in every case once conversion is
                // attempted, so handles do not leak.
                DeleteObject(hBitmap);
            }
        }
        catch
        {
            return null;
        }
    }
}
