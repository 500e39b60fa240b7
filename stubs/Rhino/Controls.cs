// Stand-in for the Eto platform that Rhino gives its plug-ins, not Rhino's own: the controls, drawing
// and dialogs that the plug-in's screens create, over System.Windows.Forms and System.Drawing.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;
using WF = System.Windows.Forms;

namespace RhinoHost
{
    public class LabelHandler : ControlHandler
    {
        TextAlignment align;
        VerticalAlignment verticalAlign;

        public LabelHandler() : base(new WF.Label { AutoSize = false }) { }

        public TextAlignment TextAlignment { get => align; set { align = value; Align(); } }
        public VerticalAlignment VerticalAlignment { get => verticalAlign; set { verticalAlign = value; Align(); } }

        void Align()
        {
            int row = verticalAlign == VerticalAlignment.Center ? 16 : verticalAlign == VerticalAlignment.Bottom ? 256 : 1;
            ((WF.Label)Native).TextAlign = (SD.ContentAlignment)(row << (int)align);
        }

        protected override SD.Size Natural() => MeasureText(Native.Text) + new SD.Size(2, 2);
    }

    public class ButtonHandler : ControlHandler
    {
        public ButtonHandler() : base(new WF.Button { FlatStyle = WF.FlatStyle.Flat, UseVisualStyleBackColor = false })
        {
            ((WF.Button)Native).FlatAppearance.BorderSize = 0;
            Native.Click += (s, e) => Raise("Click", EventArgs.Empty);
        }

        protected override SD.Size Natural()
        {
            var text = MeasureText(Native.Text);
            return new SD.Size(Math.Max(80, text.Width + 24), text.Height + 10);
        }
    }

    public class TextBoxHandler : ControlHandler
    {
        public TextBoxHandler() : this(new WF.TextBox { AutoSize = false }) { }
        protected TextBoxHandler(WF.TextBox box) : base(box) { }

        public bool ReadOnly { get => ((WF.TextBox)Native).ReadOnly; set => ((WF.TextBox)Native).ReadOnly = value; }
        protected override SD.Size Natural() => new SD.Size(150, Native.Font.Height + 10);
    }

    public class PasswordBoxHandler : TextBoxHandler
    {
        public PasswordBoxHandler() : base(new WF.TextBox { AutoSize = false, PasswordChar = '●' }) { }
    }

    public class TextAreaHandler : TextBoxHandler
    {
        public TextAreaHandler() : base(new WF.TextBox { Multiline = true, ScrollBars = WF.ScrollBars.Vertical }) { }

        public bool Wrap { get => ((WF.TextBox)Native).WordWrap; set => ((WF.TextBox)Native).WordWrap = value; }
        /// <summary>
        /// The scrollToCursor argument is ignored here, whereas in Eto it decides whether the box
        /// scrolls to the added text.
        /// </summary>
        public void Append(string text, bool scrollToCursor) => ((WF.TextBox)Native).AppendText(text);
        protected override SD.Size Natural() => new SD.Size(200, 80);
    }

    public class DropDownHandler : ControlHandler
    {
        IEnumerable<object> data;
        WF.ComboBox Box => (WF.ComboBox)Native;

        public DropDownHandler() : base(new WF.ComboBox { DropDownStyle = WF.ComboBoxStyle.DropDownList, FlatStyle = WF.FlatStyle.Flat }) { }

        public IEnumerable<object> DataStore
        {
            get => data;
            set
            {
                data = value;
                if (value is INotifyCollectionChanged changing) changing.CollectionChanged += (s, e) => Fill();
                Fill();
            }
        }

        void Fill()
        {
            int selected = Box.SelectedIndex;
            Box.Items.Clear();
            foreach (var item in data ?? Enumerable.Empty<object>())
                Box.Items.Add(item is IListItem listItem ? listItem.Text : item.ToString());
            if (selected < Box.Items.Count) Box.SelectedIndex = selected;
            Relayout();
        }

        public int SelectedIndex { get => Box.SelectedIndex; set => Box.SelectedIndex = value; }

        protected override SD.Size Natural() => new SD.Size(
            Box.Items.Cast<string>().Select(s => MeasureText(s).Width).DefaultIfEmpty(60).Max() + 30, Native.Font.Height + 12);
    }

    public class CheckBoxHandler : ControlHandler
    {
        public CheckBoxHandler() : base(new WF.CheckBox())
        {
            ((WF.CheckBox)Native).CheckedChanged += (s, e) => Raise("CheckedChanged", EventArgs.Empty);
        }

        /// <summary>
        /// Null is stored as unchecked in this stub, so the box never shows the indeterminate state
        /// that Eto's three-state check box gives for null.
        /// </summary>
        public bool? Checked { get => ((WF.CheckBox)Native).Checked; set => ((WF.CheckBox)Native).Checked = value == true; }
        protected override SD.Size Natural() => MeasureText(Native.Text) + new SD.Size(24, 6);
    }

    public class ImageViewHandler : ControlHandler
    {
        Image image;

        public ImageViewHandler() : base(new WF.PictureBox { SizeMode = WF.PictureBoxSizeMode.Zoom }) { }

        public Image Image
        {
            get => image;
            set
            {
                image = value;
                ((WF.PictureBox)Native).Image = (HandlerProxy.TargetOf(value?.Handler) as BitmapHandler)?.Native;
                Relayout();
            }
        }

        /// <summary>The image's size, or with one side fixed, the other side in the image's proportion.</summary>
        protected override SD.Size Natural()
        {
            var size = ((WF.PictureBox)Native).Image?.Size ?? SD.Size.Empty;
            if (size.IsEmpty || (FixedWidth < 0) == (FixedHeight < 0)) return size;
            return FixedHeight >= 0 ? new SD.Size(size.Width * FixedHeight / size.Height, FixedHeight)
                                    : new SD.Size(FixedWidth, size.Height * FixedWidth / size.Width);
        }
    }

    public class ProgressBarHandler : ControlHandler
    {
        WF.ProgressBar Bar => (WF.ProgressBar)Native;
        public ProgressBarHandler() : base(new WF.ProgressBar()) { }

        public int MinValue { get => Bar.Minimum; set => Bar.Minimum = value; }
        public int MaxValue { get => Bar.Maximum; set => Bar.Maximum = value; }
        public int Value { get => Bar.Value; set => Bar.Value = value; }
        protected override SD.Size Natural() => new SD.Size(100, 16);
    }

    public class SliderHandler : ControlHandler
    {
        WF.TrackBar Bar => (WF.TrackBar)Native;

        public SliderHandler() : base(new WF.TrackBar { TickStyle = WF.TickStyle.None, AutoSize = false })
        {
            Bar.ValueChanged += (s, e) => Raise("ValueChanged", EventArgs.Empty);
        }

        public int MinValue { get => Bar.Minimum; set => Bar.Minimum = value; }
        public int MaxValue { get => Bar.Maximum; set => Bar.Maximum = value; }
        public int Value { get => Bar.Value; set => Bar.Value = value; }
        protected override SD.Size Natural() => new SD.Size(100, 30);
    }

    public class DrawableHandler : PanelHandler
    {
        public DrawableHandler() : base(new Canvas())
        {
            Native.Paint += (s, e) =>
            {
                var graphics = new Graphics((Graphics.IHandler)HandlerProxy.Wrap(typeof(Graphics.IHandler), new GraphicsHandler(e.Graphics)));
                var clip = e.ClipRectangle;
                Raise("Paint", new PaintEventArgs(graphics, new RectangleF(clip.X, clip.Y, clip.Width, clip.Height)));
            };
        }

        class Canvas : WF.Panel
        {
            public Canvas()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }
        }
    }

    public class GraphicsHandler : WidgetHandler
    {
        readonly SD.Graphics g;

        public GraphicsHandler(SD.Graphics g)
        {
            this.g = g;
            g.SmoothingMode = SD.Drawing2D.SmoothingMode.AntiAlias;
        }

        public void DrawImage(Image image, float x, float y, float width, float height) =>
            g.DrawImage(((BitmapHandler)HandlerProxy.TargetOf(image.Handler)).Native, x, y, width, height);
        public void FillRectangle(Brush brush, float x, float y, float width, float height) =>
            g.FillRectangle((SD.Brush)brush.ControlObject, x, y, width, height);
        public void FillEllipse(Brush brush, float x, float y, float width, float height) =>
            g.FillEllipse((SD.Brush)brush.ControlObject, x, y, width, height);
        public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) =>
            g.DrawLine((SD.Pen)pen.ControlObject, startx, starty, endx, endy);
        public void FillPath(Brush brush, IGraphicsPath path) => g.FillPath((SD.Brush)brush.ControlObject, GraphicsPathHandler.Of(path));
        public void DrawPath(Pen pen, IGraphicsPath path) => g.DrawPath((SD.Pen)pen.ControlObject, GraphicsPathHandler.Of(path));
        public void DrawText(Font font, Brush brush, float x, float y, string text) =>
            g.DrawString(text, ((FontHandler)HandlerProxy.TargetOf(font.Handler)).Native, (SD.Brush)brush.ControlObject, x, y);
    }

    public class GraphicsPathHandler
    {
        readonly SD.Drawing2D.GraphicsPath path = new SD.Drawing2D.GraphicsPath();
        SD.PointF current;

        public static SD.Drawing2D.GraphicsPath Of(IGraphicsPath path) =>
            ((GraphicsPathHandler)HandlerProxy.TargetOf(((Eto.IHandlerSource)path).Handler)).path;

        public void MoveTo(float x, float y)
        {
            path.StartFigure();
            current = new SD.PointF(x, y);
        }

        public void LineTo(float x, float y)
        {
            path.AddLine(current, new SD.PointF(x, y));
            current = new SD.PointF(x, y);
        }

        public void CloseFigure() => path.CloseFigure();
    }

    public class PenHandler
    {
        public object Create(Brush brush, float thickness) => new SD.Pen((SD.Brush)brush.ControlObject, thickness);
    }

    public class SolidBrushHandler
    {
        public object Create(Color color) => new SD.SolidBrush(SD.Color.FromArgb(color.ToArgb()));
    }

    public class FontFamilyHandler : WidgetHandler
    {
        public string Name { get; set; }
        public void Create(string familyName) => Name = familyName;
    }

    public class FontHandler : WidgetHandler
    {
        public SD.Font Native;

        /// <summary>
        /// The decoration argument is ignored, so underline and strikethrough asked for through
        /// Eto's FontDecoration are not drawn.
        /// </summary>
        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration) =>
            Native = new SD.Font(family.Name, size, (SD.FontStyle)(int)style);
    }

    public class BitmapHandler : WidgetHandler
    {
        public SD.Bitmap Native;

        public void Create(Stream stream)
        {
            using (var read = new SD.Bitmap(stream)) Native = new SD.Bitmap(read);
        }

        public void Create(string fileName)
        {
            using (var read = new SD.Bitmap(fileName)) Native = new SD.Bitmap(read);
        }

        public Size Size => new Size(Native.Width, Native.Height);
    }

    /// <summary>The host's small dialog for a message, or for a file or folder path typed in.</summary>
    public class PromptDialog : WF.Form
    {
        public readonly WF.Label Message = new WF.Label { Dock = WF.DockStyle.Fill, Padding = new WF.Padding(8) };
        public readonly WF.TextBox Path = new WF.TextBox { Dock = WF.DockStyle.Bottom };

        PromptDialog(string title, string message, string path)
        {
            Text = title;
            Message.Text = message;
            ClientSize = new SD.Size(460, 140);
            FormBorderStyle = WF.FormBorderStyle.FixedDialog;
            StartPosition = WF.FormStartPosition.CenterParent;
            var ok = new WF.Button { Text = "OK", DialogResult = WF.DialogResult.OK, Dock = WF.DockStyle.Bottom };
            AcceptButton = ok;
            Controls.Add(Message);
            if (path != null)
            {
                Path.Text = path;
                var cancel = new WF.Button { Text = "Cancel", DialogResult = WF.DialogResult.Cancel, Dock = WF.DockStyle.Bottom };
                CancelButton = cancel;
                Controls.AddRange(new WF.Control[] { Path, cancel });
            }
            Controls.Add(ok);
        }

        /// <summary>Shows the dialog; the path comes back changed when the user accepts it.</summary>
        public static bool Ask(string title, string message, ref string path, Control owner = null)
        {
            using (var dialog = new PromptDialog(title, message, path))
            {
                bool ok = dialog.ShowDialog(ControlHandler.Of(owner)?.Native.FindForm()) == WF.DialogResult.OK;
                if (ok && path != null) path = dialog.Path.Text;
                return ok;
            }
        }

        /// <summary>Answers the dialog as a user does: the path typed, then OK.</summary>
        public void Accept(string path)
        {
            Path.Text = path;
            DialogResult = WF.DialogResult.OK;
        }
    }

    public class MessageBoxHandler : WidgetHandler
    {
        public string Text { get; set; }
        public string Caption { get; set; }

        /// <summary>
        /// Every message box here shows a single OK button and answers Ok, whatever buttons or type
        /// were asked for, whereas Eto shows the requested buttons and returns the one the user
        /// pressed.
        /// </summary>
        public DialogResult ShowDialog(Control parent)
        {
            string none = null;
            PromptDialog.Ask(Caption, Text, ref none, parent);
            return DialogResult.Ok;
        }
    }

    public class FileDialogHandler : WidgetHandler
    {
        string fileName = "";
        public string Title { get; set; }
        public string FileName { get => fileName; set => fileName = value; }

        /// <summary>
        /// In place of the system file picker that Eto opens, this stub asks for the path in a text
        /// prompt, and the dialog's other settings, such as its filters, are not used.
        /// </summary>
        public DialogResult ShowDialog(Window parent) =>
            PromptDialog.Ask(Title ?? "File", "File:", ref fileName, parent) ? DialogResult.Ok : DialogResult.Cancel;
    }

    public class OpenFileDialogHandler : FileDialogHandler { }
    public class SaveFileDialogHandler : FileDialogHandler { }

    public class SelectFolderDialogHandler : WidgetHandler
    {
        string directory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public string Title { get; set; }
        public string Directory { get => directory; set => directory = value; }

        /// <summary>
        /// A text prompt stands in for the system folder picker that Eto shows, and the typed text
        /// becomes Directory only when the user presses OK.
        /// </summary>
        public DialogResult ShowDialog(Window parent) =>
            PromptDialog.Ask(Title ?? "Folder", "Folder:", ref directory, parent) ? DialogResult.Ok : DialogResult.Cancel;
    }
}
