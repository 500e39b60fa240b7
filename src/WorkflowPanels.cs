/*
 * Defines four workflow panels on top of WorkflowPanelBase. Each one supplies a workflow id, a
 * label, an accent colour and a credit cost. Each also builds a column of extra parameter controls
 * for the left side, and turns the current values of those controls into a dictionary of string
 * form fields. Dropdown positions become one-based id strings by adding 1 to SelectedIndex. Every
 * control field is created in BuildLeftExtraControls, so GetRenderFields reads those fields with
 * null-conditional access and falls back to fixed defaults if the controls have not been built
 * yet.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace WelmeTix
{
    // ==========================================================================
    // PlanToRenderPanel  (20 cr)
    //   Left extra: Room Type • Area (m²) • Camera (PlanCameraWidget)
    // ==========================================================================
    public class PlanToRenderPanel : WorkflowPanelBase
    {
        /// <summary>
        /// Created in BuildLeftExtraControls, filled with the captured image by OnAfterCapture, and
        /// read for camera position and angle by GetRenderFields.
        /// </summary>
        private PlanCameraWidget _cameraWidget;
        private DropDown _roomTypeDrop;
        private TextBox _areaBox;

        protected override string WorkflowId    { get { return "plan_to_render"; } }
        protected override string WorkflowLabel { get { return "Plan to Render"; } }
        protected override Color  AccentColor   { get { return Blue; } }
        protected override int    CreditCost    { get { return 20; } }
        protected override string ImageFieldName { get { return "plan"; } }

        public PlanToRenderPanel(string endpoint) : base(endpoint) { }

        /// <summary>
        /// Receives the first captured JPEG as bytes and hands it to the camera widget, so the user
        /// places the camera over the captured plan.
        /// </summary>
        protected override void OnAfterCapture(byte[] firstJpeg)
        {
            // Show the captured image in the camera widget
            Application.Instance.Invoke(() =>
            {
                // The null-conditional skips the update if the left controls have not been built
                // yet.
                _cameraWidget?.SetPlanImage(firstJpeg);
            });
        }

        protected override Panel BuildLeftExtraControls()
        {
            // The order of this list fixes the ids that are sent: Living Room is index 0 and
            // becomes "1", and Kitchen is index 2 and becomes "3".
            _roomTypeDrop = MakeDD(new[] { "Living Room", "Bedroom", "Kitchen", "Bathroom", "Office", "Dining Room" });

            // The area is plain text with a default of "20". It is sent to the server as typed and
            // is not parsed or range-checked here.
            _areaBox = new TextBox
            {
                Text              = "20",
                BackgroundColor   = BgInput,
                TextColor         = TextPrimary,
                Font              = new Font("Consolas", 9),
                Height            = 28,
            };

            _cameraWidget = new PlanCameraWidget();

            // Each TableCell passes true to stretch horizontally, so every parameter box fills the
            // width of the column.
            var layout = new TableLayout { Spacing = new Size(0, 10) };
            layout.Rows.Add(new TableRow(new TableCell(ParamBox("ROOM TYPE",        _roomTypeDrop), true)));
            layout.Rows.Add(new TableRow(new TableCell(ParamBox("AREA (m²)",        _areaBox),      true)));
            layout.Rows.Add(new TableRow(new TableCell(ParamBox("CAMERA PLACEMENT — click to place, slider to rotate", _cameraWidget), true)));
            layout.Rows.Add(new TableRow { ScaleHeight = false });

            return new Panel { Content = layout };
        }

        protected override Dictionary<string, string> GetRenderFields()
        {
            // Falls back to (0, 0) when the widget is missing. The tuple from GetCameraPixels is
            // unpacked into two values that are sent as separate fields.
            var (camX, camY) = _cameraWidget?.GetCameraPixels() ?? (0, 0);
            var camAngle     = _cameraWidget?.CameraAngleDeg ?? 0;

            // The angle, pixel position, room and area come from the controls. precision_degree,
            // magic and is_360 are fixed strings. Unlike the sketch and space panels, no style_id
            // is included.
            return new Dictionary<string, string>
            {
                { "room_type_id",       ((_roomTypeDrop?.SelectedIndex ?? 0) + 1).ToString() },
                { "area",               _areaBox?.Text ?? "20" },
                { "camera_angle",       camAngle.ToString() },
                { "camera_x",           camX.ToString() },
                { "camera_y",           camY.ToString() },
                { "precision_degree",   "0.8" },
                { "magic",              "1" },
                { "is_360",             "0" },
            };
        }
    }

    // ==========================================================================
    // SpaceToRenderPanel  (10 cr)
    //   Left extra: Room Type • Image Type (Empty Space / Semi Finished)
    // ==========================================================================
    public class SpaceToRenderPanel : WorkflowPanelBase
    {
        /// <summary>
        /// Both dropdowns are created in BuildLeftExtraControls and read only in GetRenderFields.
        /// </summary>
        private DropDown _roomTypeDrop;
        private DropDown _imageTypeDrop;

        protected override string WorkflowId    { get { return "space_to_render"; } }
        protected override string WorkflowLabel { get { return "Space to Render"; } }
        protected override Color  AccentColor   { get { return Color.FromArgb(21, 128, 61, 255); } }
        protected override int    CreditCost    { get { return 10; } }

        public SpaceToRenderPanel(string endpoint) : base(endpoint) { }

        protected override Panel BuildLeftExtraControls()
        {
            _roomTypeDrop  = MakeDD(new[] { "Living Room", "Bedroom", "Kitchen", "Bathroom", "Office", "Dining Room" });
            // Index 0 here is Empty Space and index 1 is Semi Finished, which become furnishing
            // ids "1" and "2".
            _imageTypeDrop = MakeDD(new[] { "Empty Space", "Semi Finished" });

            var layout = new TableLayout { Spacing = new Size(0, 10) };
            layout.Rows.Add(new TableRow(new TableCell(ParamBox("ROOM TYPE",  _roomTypeDrop),  true)));
            layout.Rows.Add(new TableRow(new TableCell(ParamBox("IMAGE TYPE", _imageTypeDrop), true)));
            layout.Rows.Add(new TableRow { ScaleHeight = false });

            return new Panel { Content = layout };
        }

        protected override Dictionary<string, string> GetRenderFields()
        {
            // StyleDropDown is read without a null check, unlike the panel's own controls, so it
            // must exist before this method runs. A SelectedIndex of -1 would produce the id "0".
            return new Dictionary<string, string>
            {
                { "style_id",           (StyleDropDown.SelectedIndex + 1).ToString() },
                { "room_type_id",       ((_roomTypeDrop?.SelectedIndex ?? 0) + 1).ToString() },
                // index 0 = Empty Space, index 1 = Semi Finished
                { "furnishing_type_id", ((_imageTypeDrop?.SelectedIndex ?? 0) + 1).ToString() },
                { "finish_type_id",     "1" },
                { "precision_degree",   "0.8" },
            };
        }
    }

    // ==========================================================================
    // SketchToRenderPanel  (10 cr)
    //   Left extra: Room Type • Finish Type (Real Photo / Rendered Image / Sketch / 3D View)
    // ==========================================================================
    public class SketchToRenderPanel : WorkflowPanelBase
    {
        /// <summary>
        /// _finishTypeDrop holds the finish type, but its one-based position is sent under the key
        /// sketch_type_id.
        /// </summary>
        private DropDown _roomTypeDrop;
        private DropDown _finishTypeDrop;

        protected override string WorkflowId    { get { return "sketch_to_render"; } }
        protected override string WorkflowLabel { get { return "Sketch to Render"; } }
        protected override Color  AccentColor   { get { return Color.FromArgb(109, 40, 217, 255); } }
        protected override int    CreditCost    { get { return 10; } }

        public SketchToRenderPanel(string endpoint) : base(endpoint) { }

        protected override Panel BuildLeftExtraControls()
        {
            _roomTypeDrop   = MakeDD(new[] { "Living Room", "Bedroom", "Kitchen", "Bathroom", "Office", "Dining Room" });
            // Real Photo maps to "1", Rendered Image to "2", Sketch to "3" and 3D View to "4".
            _finishTypeDrop = MakeDD(new[] { "Real Photo", "Rendered Image", "Sketch", "3D View" });

            var layout = new TableLayout { Spacing = new Size(0, 10) };
            layout.Rows.Add(new TableRow(new TableCell(ParamBox("ROOM TYPE",    _roomTypeDrop),    true)));
            layout.Rows.Add(new TableRow(new TableCell(ParamBox("FINISH TYPE",  _finishTypeDrop),  true)));
            layout.Rows.Add(new TableRow { ScaleHeight = false });

            return new Panel { Content = layout };
        }

        protected override Dictionary<string, string> GetRenderFields()
        {
            // Only this panel sends prompt text. The positive prompt comes from the inherited
            // CustomPromptBox and is an empty string if that box is missing. The negative prompt
            // and the seed are fixed strings.
            return new Dictionary<string, string>
            {
                { "style_id",           (StyleDropDown.SelectedIndex + 1).ToString() },
                { "room_type_id",       ((_roomTypeDrop?.SelectedIndex ?? 0) + 1).ToString() },
                { "sketch_type_id",     ((_finishTypeDrop?.SelectedIndex ?? 0) + 1).ToString() },
                { "precision_degree",   "0.8" },
                { "positive_prompt",    CustomPromptBox?.Text ?? "" },
                { "negative_prompt",    "ugly, blurry, low quality" },
                { "seed",               "0" },
            };
        }
    }

    // ==========================================================================
    // StyleTransferPanel  (15 cr)
    //   Requires a reference image.
    //   Left extra: Strength (0–1)
    // ==========================================================================
    public class StyleTransferPanel : WorkflowPanelBase
    {
        /// <summary>
        /// The strength is kept as free text. The 0–1 range appears only in the label and is not
        /// enforced here.
        /// </summary>
        private TextBox _strengthBox;

        protected override string WorkflowId    { get { return "style_transfer"; } }
        protected override string WorkflowLabel { get { return "Style Transfer"; } }
        protected override Color  AccentColor   { get { return Color.FromArgb(157, 23, 77, 255); } }
        protected override int    CreditCost    { get { return 15; } }
        /// <summary>
        /// This is the only panel here that overrides RequiresRef to true. Its fields carry no room
        /// or style id, only the precision and the strength.
        /// </summary>
        protected override bool   RequiresRef   { get { return true; } }

        public StyleTransferPanel(string endpoint) : base(endpoint) { }

        protected override Panel BuildLeftExtraControls()
        {
            // The default text of "0.5" matches the fallback value used in GetRenderFields, so the
            // same strength is sent whether or not the box has been built.
            _strengthBox = new TextBox
            {
                Text            = "0.5",
                BackgroundColor = BgInput,
                TextColor       = TextPrimary,
                Font            = new Font("Consolas", 9),
                Height          = 28,
            };

            var layout = new TableLayout { Spacing = new Size(0, 10) };
            layout.Rows.Add(new TableRow(new TableCell(ParamBox("STRENGTH (0–1)", _strengthBox), true)));
            layout.Rows.Add(new TableRow { ScaleHeight = false });

            return new Panel { Content = layout };
        }

        protected override Dictionary<string, string> GetRenderFields()
        {
            // The strength text goes to the server unparsed. For example, if the user types 0.75,
            // the field "strength" is sent as "0.75".
            return new Dictionary<string, string>
            {
                { "precision_degree",   "0.8" },
                { "strength",           _strengthBox?.Text ?? "0.5" },
            };
        }
    }
}
