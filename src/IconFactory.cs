/*
 * Builds the tray icon for a ServerState and returns a new Icon on each call. It first takes the
 * executable's associated icon, scales it onto a 32x32 transparent canvas and paints a status dot
 * over the lower-right corner. If that icon is null or any step throws, it draws a filled circle
 * with a white letter instead. Both paths take their color from StateColor and finish in ToIcon,
 * which turns the bitmap into an Icon that does not depend on an unmanaged handle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorleNix {
    static class IconFactory {
        // The executable's own icon with a small status dot in the
        // bottom-right corner; falls back to a colored circle with a white "M".
        public static Icon Create(ServerState state) {
            // The color is chosen before the try block, so the fallback icon shows the same status
            // as the branded one.
            Color status = StateColor(state);
            try {
                using (Icon appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)) {
                    if (appIcon != null) {
                        using (Bitmap source = appIcon.ToBitmap())
                        using (Bitmap bitmap = new Bitmap(32, 32)) {
                            using (Graphics graphics = Graphics.FromImage(bitmap)) {
                                graphics.Clear(Color.Transparent);
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                // The source is stretched to the full 32x32 canvas whatever its
                                // own size, so the dot coordinates below always land in the same
                                // corner.
                                graphics.DrawImage(source, new Rectangle(0, 0, 32, 32));
                                DrawStatusDot(graphics, status);
                            }
                            // ToIcon copies the pixels into a new Icon, so the bitmap can be
                            // disposed as soon as this using block ends.
                            return ToIcon(bitmap);
                        }
                    }
                }
            } catch (Exception exception) {
                // A null associated icon skips this log and falls through to the fallback without
                // an entry.
                AppLog.Write("加载品牌图标失败，使用内置图标: " + exception.Message);
            }
            return CreateFallback(status);
        }

        private static Color StateColor(ServerState state) {
            // Starting and Stopping share one color, and any state not listed here, such as
            // Stopped, gets the default color.
            switch (state) {
            case ServerState.Running:
                return Color.FromArgb(34, 197, 94);
            case ServerState.Starting:
            case ServerState.Stopping:
                return Color.FromArgb(234, 179, 8);
            case ServerState.Error:
                return Color.FromArgb(220, 38, 38);
            default:
                return Color.FromArgb(115, 115, 115);
            }
        }

        private static void DrawStatusDot(Graphics graphics, Color color) {
            using (SolidBrush white = new SolidBrush(Color.White)) {
                // The 14px white disc spans 18 to 32 and the 10px colored disc spans 20 to 30,
                // which leaves a 2px white ring separating the dot from the icon art.
                graphics.FillEllipse(white, 18, 18, 14, 14);
            }
            using (SolidBrush brush = new SolidBrush(color)) {
                graphics.FillEllipse(brush, 20, 20, 10, 10);
            }
        }

        private static Icon ToIcon(Bitmap bitmap) {
            // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take
            // ownership of. Clone makes an independent copy, so the handle can be destroyed in the
            // finally block.
            IntPtr handle = bitmap.GetHicon();
            try {
                using (Icon temp = Icon.FromHandle(handle)) {
                    return (Icon)temp.Clone();
                }
            } finally {
                // This runs even if Clone throws, so the handle never outlives this call.
                DestroyIcon(handle);
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        private static Icon CreateFallback(Color color) {
            using (Bitmap bitmap = new Bitmap(32, 32)) {
                using (Graphics graphics = Graphics.FromImage(bitmap)) {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.TextRenderingHint =
                        System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    graphics.Clear(Color.Transparent);
                    using (SolidBrush background = new SolidBrush(color)) {
                        graphics.FillEllipse(background, 1, 1, 30, 30);
                    }
                    // The size is given in pixels, so the letter keeps the same size relative to
                    // the 32px canvas at any DPI.
                    using (Font font = new Font("Segoe UI", 17, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (SolidBrush text = new SolidBrush(Color.White))
                    using (StringFormat format = new StringFormat()) {
                        format.Alignment = StringAlignment.Center;
                        format.LineAlignment = StringAlignment.Center;
                        graphics.DrawString("M", font, text, new RectangleF(0, 0, 32, 32), format);
                    }
                }
                return ToIcon(bitmap);
            }
        }
    }
}
