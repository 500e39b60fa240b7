// Stand-in for the TelnoNo web service (sign-in, billing and renderer stand-in), not the real service.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RenderCloud
{
    public class Render
    {
        public int Id;
        public string Route;
        public Dictionary<string, string> Fields = new Dictionary<string, string>();
        public string ImageField;
        public byte[] Image;
        public byte[] Ref;
        public int Polls;
        public string Error;
        public byte[] Result;
    }

    internal static class Multipart
    {
        // Splits the body on "\r\n--boundary" working on bytes, so image data stays intact.
        public static void Parse(byte[] body, string boundary, Render r)
        {
            byte[] delim = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            byte[] headEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int pos = IndexOf(body, Encoding.ASCII.GetBytes("--" + boundary), 0);
            if (pos < 0) return;
            pos += delim.Length - 2;
            while (pos + 2 <= body.Length && !(body[pos] == '-' && body[pos + 1] == '-'))
            {
                int head = pos + 2;
                int data = IndexOf(body, headEnd, head);
                if (data < 0) return;
                string headers = Encoding.UTF8.GetString(body, head, data - head);
                data += headEnd.Length;
                int end = IndexOf(body, delim, data);
                if (end < 0) return;
                byte[] part = new byte[end - data];
                Array.Copy(body, data, part, 0, part.Length);

                string name = Regex.Match(headers, "[; ]name=\"([^\"]*)\"").Groups[1].Value;
                if (!headers.Contains("filename="))
                    r.Fields[name] = Encoding.UTF8.GetString(part);
                else if (name == "ref")
                    r.Ref = part;
                else
                {
                    r.ImageField = name;
                    r.Image = part;
                }
                pos = end + delim.Length;
            }
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }

    internal static class Painter
    {
        // The upload with its fields written top-left, and for a transfer the reference inset
        // bottom-right. Throws when the upload is not an image.
        public static byte[] Draw(Render r)
        {
            using (var src = System.Drawing.Image.FromStream(new MemoryStream(r.Image ?? new byte[0])))
            using (var bmp = new Bitmap(src.Width, src.Height))
            using (var g = Graphics.FromImage(bmp))
            {
                g.DrawImage(src, new Rectangle(0, 0, bmp.Width, bmp.Height));
                string text = string.Join("\n", r.Fields.Select(kv => kv.Key + ": " + kv.Value));
                if (text.Length > 0)
                {
                    float size = Math.Max(10f, bmp.Width / 50f);
                    using (var font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel))
                    using (var shade = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
                    {
                        SizeF box = g.MeasureString(text, font, Math.Max(1, bmp.Width - 20));
                        g.FillRectangle(shade, 4, 4, box.Width + 12, box.Height + 12);
                        g.DrawString(text, font, Brushes.White, new RectangleF(10, 10, box.Width, box.Height + 2));
                    }
                }
                if (r.Route == "transfer" && r.Ref != null && r.Ref.Length > 0)
                {
                    try
                    {
                        using (var reference = System.Drawing.Image.FromStream(new MemoryStream(r.Ref)))
                        {
                            int w = Math.Max(1, bmp.Width / 4);
                            int h = Math.Max(1, reference.Height * w / reference.Width);
                            var at = new Rectangle(bmp.Width - w - 8, bmp.Height - h - 8, w, h);
                            g.DrawImage(reference, at);
                            g.DrawRectangle(Pens.White, at);
                        }
                    }
                    catch (ArgumentException) { } // an unreadable reference is left out
                }
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            }
        }
    }
}
