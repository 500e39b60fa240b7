/*
 * Turns Rhino's active viewport into image data. Two capture methods temporarily change the view,
 * one its display mode and the other its camera through a named view. Each takes a bitmap at a
 * forced size, puts the previous state back in a finally block, and passes the bitmap to
 * BitmapToJpeg for JPEG bytes. A third method returns a raw preview bitmap without touching the
 * view. Every method reads RhinoDoc.ActiveDoc at call time, so results follow whichever document
 * and view are active.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Display;

namespace WelmeTix
{
    public static class ViewportCapture
    {
        /// <summary>
        /// Capture the active viewport using its current camera, at a forced resolution.
        /// If a display mode is given and found, it is applied for the capture and then restored.
        /// </summary>
        public static byte[] CaptureWithSettings(int width = 1024, int height = 1024, string displayMode = null)
        {
            var view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
            if (view == null)
                throw new InvalidOperationException("No active Rhino viewport found.");

            Bitmap bitmap = null;

            // An empty or unknown display mode name is not an error: bitmap stays null and the
            // plain capture below runs in the current mode.
            if (!string.IsNullOrEmpty(displayMode))
            {
                var targetMode = DisplayModeDescription.FindByName(displayMode);
                if (targetMode != null)
                {
                    var originalMode = view.ActiveViewport.DisplayMode;
                    try
                    {
                        // The redraw after switching makes the capture reflect the new mode; the
                        // finally block puts the original mode back and redraws even if
                        // CaptureToBitmap throws.
                        view.ActiveViewport.DisplayMode = targetMode;
                        view.Redraw();
                        bitmap = view.CaptureToBitmap(new Size(width, height));
                    }
                    finally
                    {
                        view.ActiveViewport.DisplayMode = originalMode;
                        view.Redraw();
                    }
                }
            }

            if (bitmap == null)
                bitmap = view.CaptureToBitmap(new Size(width, height));

            if (bitmap == null)
                throw new InvalidOperationException("Viewport capture returned null.");

            // The bitmap is disposed once it is encoded, so only the JPEG bytes leave the method.
            using (bitmap) return BitmapToJpeg(bitmap);
        }

        /// <summary>
        /// Restore a named saved view, capture it, then restore the original camera position.
        /// </summary>
        public static byte[] CaptureNamedView(string namedViewName, int width = 1024, int height = 1024)
        {
            var doc  = RhinoDoc.ActiveDoc;
            var view = doc?.Views?.ActiveView;
            if (view == null)
                throw new InvalidOperationException("No active Rhino viewport found.");

            // Names match without regard to case and the first match in the list wins; -1 means no
            // match was found.
            int indexToRestore = -1;
            for (int i = 0; i < doc.NamedViews.Count; i++)
            {
                if (doc.NamedViews[i].Name.Equals(namedViewName, StringComparison.OrdinalIgnoreCase))
                {
                    indexToRestore = i;
                    break;
                }
            }

            if (indexToRestore < 0)
                throw new InvalidOperationException($"Named view not found: {namedViewName}");

            // Save original camera state
            var originalLocation     = view.ActiveViewport.CameraLocation;
            // Location, direction, up vector, lens length and projection kind are copied before
            // the named view overwrites them.
            var originalDirection    = view.ActiveViewport.CameraDirection;
            var originalUp           = view.ActiveViewport.CameraUp;
            var originalLensLength   = view.ActiveViewport.Camera35mmLensLength;
            var originalIsParallel   = view.ActiveViewport.IsParallelProjection;

            try
            {
                // Restore the named view camera
                doc.NamedViews.Restore(indexToRestore, view.ActiveViewport);
                view.Redraw();

                var bitmap = view.CaptureToBitmap(new Size(width, height));
                if (bitmap == null)
                    throw new InvalidOperationException($"Capture returned null for named view: {namedViewName}");

                using (bitmap) return BitmapToJpeg(bitmap);
            }
            finally
            {
                // Always restore original camera, even if capture throws
                if (originalIsParallel)
                    view.ActiveViewport.ChangeToParallelProjection(true);
                else
                    view.ActiveViewport.ChangeToPerspectiveProjection(true, originalLensLength);

                // The camera is rebuilt with a target one direction vector ahead of the saved
                // location. For example, location (0,0,10) with direction (0,0,-1) gives target
                // (0,0,9). The projection is switched first, and the lens length is applied only
                // when returning to perspective.
                view.ActiveViewport.SetCameraLocations(originalLocation + originalDirection, originalLocation);
                view.ActiveViewport.CameraUp = originalUp;
                view.Redraw();
            }
        }

        /// <summary>
        /// Returns a small capture of the active viewport.
        /// Does not change any camera or display settings.
        /// </summary>
        public static Bitmap GetPreviewBitmap(int width = 430, int height = 320)
        {
            var view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
            if (view == null)
                return null;

            // The returned Bitmap is not disposed here, so freeing it is left to the caller. With
            // no active view this returns null instead of throwing, unlike the two capture
            // methods.
            return view.CaptureToBitmap(new Size(width, height));
        }

        private static byte[] BitmapToJpeg(Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                // The JPEG encoder is looked up so that quality can be set to 95; if none is
                // found, Save uses the format's default settings and the quality parameter goes
                // unused.
                var codec   = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var encoder = new EncoderParameters(1);
                encoder.Param[0] = new EncoderParameter(Encoder.Quality, 95L);

                if (codec != null)
                    bitmap.Save(ms, codec, encoder);
                else
                    bitmap.Save(ms, ImageFormat.Jpeg);

                // ToArray copies the stream contents, so the bytes stay valid after the using
                // block disposes the stream.
                return ms.ToArray();
            }
        }
    }
}
