using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Orbita;

/// <summary>Copies replay and imported videos into the library folder root/Videos.</summary>
public static class VideoLibrary
{
    // The same extensions as the import dialog's filter.
    static readonly string[] Extensions = [".mp4", ".mkv", ".mov", ".webm", ".flv", ".ts", ".avi", ".m4v"];

    public static bool Supported(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The original is left where it is; the copy gets a new name, so a second import of a file
    /// with the same name never replaces a video already in the library.
    /// </summary>
    public static async Task<string> Import(string root, string source, CancellationToken token = default)
    {
        if (!Supported(source))
        {
            throw new IOException("El formato del video no es compatible.");
        }

        var folder = Path.Combine(root, "Videos");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + "-" + Path.GetFileName(source));
        var temporary = target + ".tmp";
        try
        {
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, true))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, true))
            {
                await input.CopyToAsync(output, token);
            }

            File.Move(temporary, target);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
        return target;
    }

    /// <summary>
    /// Saves the frame Windows shows for the video in Explorer next to it; "" when the shell has
    /// none (no codec, or not Windows), and the library then shows the video without a picture.
    /// </summary>
    public static string Thumbnail(string videoPath)
    {
        var png = videoPath + ".png";
        var bitmap = IntPtr.Zero;
        try
        {
            var factoryId = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
            SHCreateItemFromParsingName(videoPath, IntPtr.Zero, ref factoryId, out var factory);
            // 0x1 is SIIGBF_BIGGERSIZEOK, 0x8 SIIGBF_THUMBNAILONLY: a frame, never the file icon.
            factory.GetImage(new NativeSize { Width = 320, Height = 180 }, 0x1 | 0x8, out bitmap);
            using var image = System.Drawing.Image.FromHbitmap(bitmap);
            image.Save(png + ".tmp", System.Drawing.Imaging.ImageFormat.Png);
            File.Move(png + ".tmp", png, true);
            return png;
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or ExternalException or DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException or ArgumentException)
        {
            return "";
        }
        finally
        {
            if (bitmap != IntPtr.Zero)
            {
                DeleteObject(bitmap);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeSize { public int Width; public int Height; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        void GetImage(NativeSize size, int flags, out IntPtr bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, IntPtr context, ref Guid id, out IShellItemImageFactory item);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr handle);
}
