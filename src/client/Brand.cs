/*
 * Draws the client's brand mark with GDI+ and the small file-type glyphs shown next to file
 * entries. Image renders the mark at any pixel size by drawing in a fixed 100-unit space and
 * scaling it to the bitmap, and WindowIcon turns a 48-pixel rendering into a window icon. Files
 * builds a four-entry image list, and FileIcon maps a file record to a position in that list, so
 * the order of entries in Files and the numbers FileIcon returns must stay in step.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Brand {
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);

    // The clone keeps its own copy; the handle GetHicon made is destroyed where it is a Windows icon handle.
    public static Icon WindowIcon() {
        // The bitmap is disposed once the icon has been cloned, because the clone does not depend
        // on it.
        using (Bitmap bitmap = Image(48)) {
            IntPtr handle = bitmap.GetHicon();
            try { using (Icon icon = Icon.FromHandle(handle)) return (Icon)icon.Clone(); }
            finally { if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyIcon(handle); }
        }
    }

    public static Bitmap Image(int size) {
        Bitmap result = new Bitmap(size, size);
        using (Graphics g = Graphics.FromImage(result)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // All shape coordinates below are in 0–100 units, e.g. size 48 gives scale 0.48, so
            // the first ellipse at 23,16 with width 51 lands near 11,8 with width 24.5.
            float scale = size / 100F;
            g.ScaleTransform(scale, scale);
            using (SolidBrush blue = new SolidBrush(Theme.Blue)) {
                g.FillEllipse(blue, 23, 16, 51, 50);
                g.FillEllipse(blue, 10, 36, 42, 42);
                g.FillEllipse(blue, 50, 33, 39, 44);
                g.FillRectangle(blue, 28, 47, 46, 31);
            }
            // The white bar and triangle are drawn after the blue shapes so that they sit on top
            // of them.
            using (SolidBrush white = new SolidBrush(Color.White)) {
                g.FillRectangle(white, 44, 35, 12, 26);
                g.FillPolygon(white, new Point[] { new Point(32, 55), new Point(68, 55), new Point(50, 73) });
            }
        }
        return result;
    }

    public static ImageList Files() {
        ImageList list = new ImageList { ImageSize = new Size(24, 34), ColorDepth = ColorDepth.Depth32Bit };
        // Entry 0 has no label: it is drawn as a tab plus a body, the folder shape, while entries
        // 1–3 get a plain rectangle with their text.
        string[] text = { "", "PDF", "VID", "FILE" };
        Color[] color = { Color.FromArgb(255, 196, 68), Color.FromArgb(227, 102, 111), Color.FromArgb(141, 116, 224), Color.FromArgb(84, 174, 175) };
        for (int kind = 0; kind < color.Length; kind++) {
            Bitmap bitmap = new Bitmap(24, 34);
            using (Graphics g = Graphics.FromImage(bitmap)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush brush = new SolidBrush(color[kind])) {
                    if (kind == 0) {
                        g.FillRectangle(brush, 2, 9, 10, 5);
                        g.FillRectangle(brush, 2, 12, 21, 15);
                    } else {
                        g.FillRectangle(brush, 3, 7, 18, 23);
                    }
                }
                if (kind > 0)
                    using (Font font = new Font("Segoe UI", 5F, FontStyle.Bold))
                        g.DrawString(text[kind], font, Brushes.White, 3, 16);
            }
            // Images are added in loop order, so each list index equals its kind, which is the
            // number FileIcon returns.
            list.Images.Add(bitmap);
        }
        return list;
    }

    public static int FileIcon(System.Collections.Generic.Dictionary<string, object> f) {
        // The cast needs "is_dir" to be present and boxed as a bool, otherwise it throws.
        if ((bool)f["is_dir"]) return 0;
        // The extension is lowercased, so "Lecture.MP4" gives ".mp4" and index 2.
        string ext = Path.GetExtension(Cloud.Text(f, "name")).ToLowerInvariant();
        if (ext == ".pdf") return 1;
        if (ext == ".mp4" || ext == ".mkv" || ext == ".avi") return 2;
        return 3;
    }
}
