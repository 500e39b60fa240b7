// Stand-in for the Eto platform that Rhino gives its plug-ins, not Rhino's own: Eto.Forms handlers
// over System.Windows.Forms, with only the members that the plug-in's screens use.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;
using WF = System.Windows.Forms;

namespace RhinoHost
{
    /// <summary>
    /// Registers a handler for every Eto widget: a proxy that passes each call to the class named
    /// after the widget (ButtonHandler for Button) and keeps a stored value or default for the rest.
    /// </summary>
    public class WinFormsPlatform : Platform
    {
        public override string ID => "RhinoWinForms";
        public override bool IsDesktop => true;

        public WinFormsPlatform()
        {
            foreach (var type in typeof(Widget).Assembly.GetTypes())
            {
                var handler = type.GetCustomAttribute<HandlerAttribute>(false)?.Type;
                if (handler != null && handler.IsInterface)
                    Add(handler, () => HandlerProxy.Create(handler, type));
            }
            // Eto asks for these by their handler type, so they are registered under it.
            Add(() => (GraphicsPath.IHandler)HandlerProxy.Create(typeof(GraphicsPath.IHandler), typeof(GraphicsPath)));
            Add(() => (Pen.IHandler)HandlerProxy.Create(typeof(Pen.IHandler), typeof(Pen)));
            Add(() => (SolidBrush.IHandler)HandlerProxy.Create(typeof(SolidBrush.IHandler), typeof(SolidBrush)));
        }
    }

    public class HandlerProxy : RealProxy, IRemotingTypeInfo
    {
        readonly Type handlerType;
        readonly System.Collections.Generic.Dictionary<string, object> stored = new System.Collections.Generic.Dictionary<string, object>();
        readonly object target;

        HandlerProxy(Type handlerType, object target) : base(handlerType)
        {
            this.handlerType = handlerType;
            this.target = target;
        }

        public static object Create(Type handlerType, Type widgetType)
        {
            // A widget with no class named after it gets a proxy with no target, so every member
            // of its handler falls back to stored values and defaults and nothing of it appears on
            // screen, unlike Eto, where each widget has a working handler.
            var cls = typeof(HandlerProxy).Assembly.GetType("RhinoHost." + widgetType.Name + "Handler");
            return Wrap(handlerType, cls == null ? null : Activator.CreateInstance(cls));
        }

        public static object Wrap(Type handlerType, object target) => new HandlerProxy(handlerType, target).GetTransparentProxy();

        /// <summary>The handler class behind an Eto widget's (or drawing object's) handler.</summary>
        public static object TargetOf(object handler) =>
            handler == null ? null : (RemotingServices.GetRealProxy(handler) as HandlerProxy)?.target;

        /// <summary>
        /// A handler member with no matching public method in the handler class does no work in
        /// this stub. A setter keeps its value under the property name, and a getter returns that
        /// value if one was stored. Any other value-type result is the type's default, and a
        /// reference-type result is null. A real Eto platform acts on each of these members, so a
        /// property that only this proxy stores changes nothing on screen.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            var own = target?.GetType().GetMethod(method.Name, method.GetParameters().Select(p => p.ParameterType).ToArray());
            object result = null;
            try
            {
                if (own != null)
                    result = own.Invoke(target, call.Args);
                else if (method.Name.StartsWith("set_"))
                    stored[method.Name.Substring(4)] = call.Args[0];
                else if (!(method.Name.StartsWith("get_") && stored.TryGetValue(method.Name.Substring(4), out result))
                         && method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                    result = Activator.CreateInstance(method.ReturnType);
            }
            catch (TargetInvocationException ex)
            {
                return new ReturnMessage(ex.InnerException, call);
            }
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        public string TypeName { get; set; }
        public bool CanCastTo(Type type, object o) => type.IsAssignableFrom(handlerType) || type.IsInstanceOfType(target);
    }

    public class WidgetHandler
    {
        public Widget Widget { get; set; }

        /// <summary>Raises an Eto event through the widget's own On-method, as a platform does.</summary>
        public void Raise(string name, EventArgs e)
        {
            var method = Widget.GetType().GetMethod("On" + name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                                    null, new[] { e.GetType() }, null);
            try { method.Invoke(Widget, new object[] { e }); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }
    }

    public class ApplicationHandler : WidgetHandler
    {
        WF.Control ui;

        public void Initialize()
        {
            // Exceptions on the UI thread are only written to standard error here, not raised as
            // Eto's Application.UnhandledException event.
            WF.Application.SetUnhandledExceptionMode(WF.UnhandledExceptionMode.CatchException);
            WF.Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception);
            ui = new WF.Control();
            ui.CreateControl();
        }

        public void Run()
        {
            var main = ((Application)Widget).MainForm;
            Raise("Initialized", EventArgs.Empty);
            if (main == null)
                WF.Application.Run();
            else
                WF.Application.Run((WF.Form)ControlHandler.Of(main).Native);
        }

        public void Quit() => WF.Application.Exit();

        public void Invoke(Action action)
        {
            if (ui.InvokeRequired) ui.Invoke(action);
            else action();
        }

        public void AsyncInvoke(Action action) => ui.BeginInvoke(action);
    }

    /// <summary>
    /// A control over a Windows Forms control, laid out as Eto lays out: a preferred size from its
    /// content, fixed Width and Height where set, and a colour with alpha blended over the one behind.
    /// </summary>
    public class ControlHandler : WidgetHandler
    {
        public readonly WF.Control Native;
        int fixedWidth = -1, fixedHeight = -1;
        bool visible = true;
        Color back, text;
        protected SD.Color Back;

        protected ControlHandler(WF.Control native)
        {
            Native = native;
            native.Tag = this;
            native.MouseDown += (s, e) => MouseDown(e.Button, new PointF(e.X, e.Y));
            native.KeyDown += (s, e) =>
            {
                // Only the Enter key reaches Eto as a KeyDown event, and KeyUp, MouseUp, MouseMove
                // and the other input events are never raised here, whereas Eto raises KeyDown for
                // every key.
                if (e.KeyCode == WF.Keys.Enter) Raise("KeyDown", new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown));
            };
        }

        public static ControlHandler Of(Control control) => control == null ? null : (ControlHandler)HandlerProxy.TargetOf(control.Handler);

        public bool RecurseToChildren => true;
        public System.Collections.Generic.IEnumerable<Control> VisualControls => (Widget as Container)?.Controls ?? Enumerable.Empty<Control>();
        public bool Visible { get => visible; set { visible = value; Native.Visible = value; Relayout(); } }
        public bool Enabled { get => Native.Enabled; set => Native.Enabled = value; }
        public int Width { get => Native.Width; set { fixedWidth = value; Relayout(); } }
        public int Height { get => Native.Height; set { fixedHeight = value; Relayout(); } }
        public Size Size
        {
            get => new Size(Native.Width, Native.Height);
            set { fixedWidth = value.Width; fixedHeight = value.Height; Relayout(); }
        }
        public Color BackgroundColor { get => back; set { back = value; Relayout(); } }
        public Color TextColor { get => text; set { text = value; Relayout(); } }
        /// <summary>
        /// Reading Font gives null here, because the handler has only a setter and the proxy stores
        /// nothing when this setter runs, whereas Eto returns the control's current font.
        /// </summary>
        public Font Font { set { Native.Font = ((FontHandler)HandlerProxy.TargetOf(value.Handler)).Native; Relayout(); } }
        public string Text { get => Native.Text; set { Native.Text = value; Relayout(); } }
        public void Focus() => Native.Focus();
        public void Invalidate(bool invalidateChildren) => Native.Invalidate(invalidateChildren);

        /// <summary>Eto mouse events rise to the parent where no handler took them, as on Rhino's platforms.</summary>
        void MouseDown(WF.MouseButtons button, PointF location)
        {
            // Mouse buttons other than left and right, such as the extra side buttons, arrive as
            // Middle, and the modifier keys held are always given as none, where Eto reports the
            // real button and modifiers.
            var args = new MouseEventArgs(button == WF.MouseButtons.Left ? MouseButtons.Primary
                : button == WF.MouseButtons.Right ? MouseButtons.Alternate : MouseButtons.Middle, Keys.None, location);
            Raise("MouseDown", args);
            if (!args.Handled && !Native.IsDisposed && Native.Parent?.Tag is ControlHandler parent)
                parent.MouseDown(button, new PointF(location.X + Native.Left, location.Y + Native.Top));
        }

        public SD.Size Preferred()
        {
            if (!visible) return SD.Size.Empty;
            var natural = fixedWidth >= 0 && fixedHeight >= 0 ? SD.Size.Empty : Natural();
            return new SD.Size(fixedWidth >= 0 ? fixedWidth : natural.Width, fixedHeight >= 0 ? fixedHeight : natural.Height);
        }

        protected int FixedWidth => fixedWidth;
        protected int FixedHeight => fixedHeight;
        protected virtual SD.Size Natural() => Native.GetPreferredSize(SD.Size.Empty);

        public void Arrange(SD.Rectangle bounds, SD.Color behind)
        {
            Native.Bounds = bounds;
            Paint(behind);
            ArrangeContent(bounds.Size);
        }

        protected void Paint(SD.Color behind)
        {
            Back = Blend(back, behind);
            Native.BackColor = Back;
            if (text.A > 0) Native.ForeColor = Blend(text, Back);
        }

        protected virtual void ArrangeContent(SD.Size size) { }

        static SD.Color Blend(Color c, SD.Color under) =>
            SD.Color.FromArgb(Mix(c.Rb, under.R, c.Ab), Mix(c.Gb, under.G, c.Ab), Mix(c.Bb, under.B, c.Ab));

        static int Mix(int top, int under, int alpha) => (top * alpha + under * (255 - alpha)) / 255;

        protected void Relayout() => (Native.FindForm()?.Tag as FormHandler)?.Schedule();
        protected SD.Size MeasureText(string s) => WF.TextRenderer.MeasureText(string.IsNullOrEmpty(s) ? " " : s, Native.Font);
    }

    public class PanelHandler : ControlHandler
    {
        ControlHandler content;
        Padding padding;

        public PanelHandler() : this(new WF.Panel()) { }
        protected PanelHandler(WF.Control native) : base(native) { }

        public Control Content
        {
            get => content?.Widget as Control;
            set
            {
                if (content != null) Native.Controls.Remove(content.Native);
                content = Of(value);
                if (content != null) Native.Controls.Add(content.Native);
                Relayout();
            }
        }
        public Padding Padding { get => padding; set { padding = value; Relayout(); } }
        /// <summary>
        /// Only FormHandler.Fit reads this value, so other panels ignore it, whereas Eto keeps
        /// every panel at least this size.
        /// </summary>
        public Size MinimumSize { get; set; }

        protected override SD.Size Natural()
        {
            var inner = content?.Preferred() ?? SD.Size.Empty;
            return new SD.Size(inner.Width + padding.Horizontal, inner.Height + padding.Vertical);
        }

        protected override void ArrangeContent(SD.Size size) =>
            content?.Arrange(new SD.Rectangle(padding.Left, padding.Top, size.Width - padding.Horizontal, size.Height - padding.Vertical), Back);
    }

    public class ScrollableHandler : PanelHandler
    {
        public ScrollableHandler() : base(new WF.Panel { AutoScroll = true }) { }
        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;

        protected override void ArrangeContent(SD.Size size)
        {
            var content = Of(Content);
            if (content == null) return;
            var inner = content.Preferred();
            int bar = WF.SystemInformation.VerticalScrollBarWidth;
            int width = inner.Height > size.Height ? size.Width - bar : size.Width;
            int height = inner.Width > size.Width ? size.Height - bar : size.Height;
            var at = ((WF.Panel)Native).AutoScrollPosition;
            content.Arrange(new SD.Rectangle(at.X, at.Y,
                ExpandContentWidth ? Math.Max(width, inner.Width) : inner.Width,
                ExpandContentHeight ? Math.Max(height, inner.Height) : inner.Height), Back);
            Native.PerformLayout();
        }
    }

    public class TableLayoutHandler : ControlHandler
    {
        ControlHandler[,] cells = new ControlHandler[0, 0];
        bool[] columnScale = new bool[0], rowScale = new bool[0];

        public TableLayoutHandler() : base(new WF.Panel()) { }

        public Size Spacing { get; set; }
        public Padding Padding { get; set; }

        public void CreateControl(int columns, int rows)
        {
            cells = new ControlHandler[columns, rows];
            columnScale = new bool[columns];
            rowScale = new bool[rows];
            Native.Controls.Clear();
        }

        public void SetColumnScale(int column, bool scale) => columnScale[column] = scale;
        public void SetRowScale(int row, bool scale) => rowScale[row] = scale;

        public void Add(Control control, int x, int y)
        {
            if (cells[x, y] != null) Native.Controls.Remove(cells[x, y].Native);
            cells[x, y] = Of(control);
            if (cells[x, y] != null) Native.Controls.Add(cells[x, y].Native);
            Relayout();
        }

        public void Remove(Control control)
        {
            var handler = Of(control);
            for (int x = 0; x < cells.GetLength(0); x++)
                for (int y = 0; y < cells.GetLength(1); y++)
                    if (cells[x, y] == handler) cells[x, y] = null;
            Native.Controls.Remove(handler.Native);
            Relayout();
        }

        public void Update() => Relayout();

        int[] Lengths(int dimension) => Enumerable.Range(0, cells.GetLength(dimension)).Select(i =>
            Enumerable.Range(0, cells.GetLength(1 - dimension))
                .Select(j => dimension == 0 ? cells[i, j] : cells[j, i])
                .Select(c => c == null ? 0 : dimension == 0 ? c.Preferred().Width : c.Preferred().Height)
                .DefaultIfEmpty(0).Max()).ToArray();

        protected override SD.Size Natural()
        {
            int[] widths = Lengths(0), heights = Lengths(1);
            return new SD.Size(widths.Sum() + Spacing.Width * Math.Max(0, widths.Length - 1) + Padding.Horizontal,
                               heights.Sum() + Spacing.Height * Math.Max(0, heights.Length - 1) + Padding.Vertical);
        }

        protected override void ArrangeContent(SD.Size size)
        {
            var widths = Fit(Lengths(0), columnScale, size.Width - Padding.Horizontal - Spacing.Width * Math.Max(0, columnScale.Length - 1));
            var heights = Fit(Lengths(1), rowScale, size.Height - Padding.Vertical - Spacing.Height * Math.Max(0, rowScale.Length - 1));
            int top = Padding.Top;
            for (int y = 0; y < heights.Length; y++)
            {
                int left = Padding.Left;
                for (int x = 0; x < widths.Length; x++)
                {
                    cells[x, y]?.Arrange(new SD.Rectangle(left, top, widths[x], heights[y]), Back);
                    left += widths[x] + Spacing.Width;
                }
                top += heights[y] + Spacing.Height;
            }
        }

        /// <summary>Where no column (or row) is marked to scale, the last one does; the scaled ones share what the others leave.</summary>
        static int[] Fit(int[] natural, bool[] scale, int available)
        {
            var scaled = scale.Contains(true) ? scale : natural.Select((n, i) => i == natural.Length - 1).ToArray();
            int left = available - natural.Where((n, i) => !scaled[i]).Sum();
            int count = Math.Max(1, scaled.Count(s => s));
            return natural.Select((n, i) => scaled[i] ? Math.Max(0, left / count) : n).ToArray();
        }
    }

    public class FormHandler : PanelHandler
    {
        bool pending, arranging;
        WF.Form Form => (WF.Form)Native;

        public FormHandler() : base(new WF.Form { StartPosition = WF.FormStartPosition.CenterScreen, AutoScaleMode = WF.AutoScaleMode.None })
        {
            Form.Shown += (s, e) => Raise("Shown", EventArgs.Empty);
            Form.FormClosed += (s, e) => Raise("Closed", EventArgs.Empty);
            Form.Resize += (s, e) => { if (Form.Visible && !arranging) ArrangeContent(Form.ClientSize); };
        }

        public string Title { get => Form.Text; set => Form.Text = value; }
        public bool Resizable
        {
            get => Form.FormBorderStyle == WF.FormBorderStyle.Sizable;
            set { Form.FormBorderStyle = value ? WF.FormBorderStyle.Sizable : WF.FormBorderStyle.FixedSingle; Form.MaximizeBox = value; }
        }

        public void Show()
        {
            Fit(true);
            Form.Show();
        }

        public void Close() => Form.Close();
        public void BringToFront() { Form.Activate(); Form.BringToFront(); }
        public void SetOwner(Window owner) => Form.Owner = Of(owner)?.Native as WF.Form;

        /// <summary>Lays the window out again once the current change is done.</summary>
        public void Schedule()
        {
            if (pending || !Form.IsHandleCreated || Form.IsDisposed) return;
            pending = true;
            Form.BeginInvoke(new Action(() => { pending = false; if (!Form.IsDisposed) Fit(false); }));
        }

        /// <summary>
        /// Sizes the window to its content (fixed sizes and MinimumSize first) when first shown; after
        /// that a window the user can't resize keeps following its content.
        /// </summary>
        void Fit(bool first)
        {
            var want = Preferred();
            var area = WF.Screen.PrimaryScreen.WorkingArea;
            want = new SD.Size(Math.Min(Math.Max(want.Width, MinimumSize.Width), area.Width - 16),
                               Math.Min(Math.Max(want.Height, MinimumSize.Height), area.Height - 40));
            arranging = true;
            if (first || !Resizable) Form.ClientSize = want;
            arranging = false;
            Paint(SD.SystemColors.Control);
            ArrangeContent(Form.ClientSize);
        }
    }
}
