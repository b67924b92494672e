using System;
using System.Collections.Generic;
using System.Linq;
using Ellalin.Metrology.FrameGrabbing.Core;
using Ellalin.Metrology.Analysis.Interop;
using System.Drawing;
using Ellalin.Metrology.Analysis.Interop.Regions;



namespace Ellalin.Metrology.FrameGrabbing.Interop
{
    /// <summary>
    /// Managed wrapper around the native live display window.
    /// </summary>
    public class LiveDisplayWindow : IDisposable
    {
        /// <summary>
        /// pointer to the unmanaged Livedisplaywindow object.
        /// </summary>
        private unsafe Core.LiveDisplayWindow* dispwin;

        /// <summary>
        /// Constructor for the LiveDisplayWindow.  
        /// </summary>
        /// <param name="acqController">The acquisition contoller to be associated with the Live display window.</param>
        public unsafe LiveDisplayWindow(AcqController acqController)
        {
            // The 48-byte block must hold the native window; a null allocation leaves dispwin
            // null.
            Core.LiveDisplayWindow* memory = (Core.LiveDisplayWindow*)Module1.AllocateMemory(48ul);
            Core.LiveDisplayWindow* newWindow = null;
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    newWindow = Module1.ConstructLiveDisplayWindow(memory, acqController.GetInternalController());
                }
                // Set only after the native call returns, so the raw block is freed only when
                // attaching the controller threw.
                constructed = true;
            }
            finally
            {
                // Release the raw memory if the native constructor failed.
                if (!constructed)
                {
                    Module1.delete(memory);
                }
            }

            this.dispwin = newWindow;
        }


        /// <summary>
        /// Leaves dispwin null; drawing methods then pass null to the native side.
        /// </summary>
        public LiveDisplayWindow() {
        }

               /// <summary>
        /// Native dispose method.
        /// </summary>
        private unsafe void DisposeNative()
       {
           // The pointer is nulled after deletion, so repeated calls from Dispose and the
           // finalizer free it only once.
           if (this.dispwin != null)
           {
               // The native window is closed before its memory is deleted.
               Module1.CloseLiveDisplayWindow(this.dispwin);
               Module1.delete(this.dispwin);
               this.dispwin = null;
           }
       }



        /// <summary>
        /// Destructor for the class.  Calls DisposeNative.
        /// </summary>
        ~LiveDisplayWindow()
        {
            DisposeNative();
        }



       #region Public Methods

        /// <summary>
       /// Gets the "Live Display Name"
       /// </summary> 
        public unsafe string GetDisplayName()
        {
            char* name = Module1.GetLiveDisplayName(this.dispwin);
            // The returned characters are copied into a managed string up to the terminating null
            // character.
            return new string(name);
        }

        /// <summary>
        /// Initializes the display buffer internal to the window.  
        /// </summary>
        public unsafe void InitializeDisplayBuffer()
        {
            Module1.InitializeLiveDisplayBuffer(this.dispwin);
        }

        /// <summary>
        /// Release display buffer allocated in initializedisplaybuffer.
        /// </summary>
        public unsafe void ReleaseDisplayBuffer()
        {
            Module1.ReleaseLiveDisplayBuffer(this.dispwin);
        }

        /// <summary>
        /// Enables the wrapped COM control associated with this display window.
        /// </summary>
        public unsafe void EnableDisplay()
        {
            Module1.EnableLiveDisplay(this.dispwin);
        }

        /// <summary>
        /// Disables the wrapped COM control without changing the state of it's PropertyStoreManager.
        /// </summary>
        public unsafe void DisableDisplay()
        {
            Module1.DisableLiveDisplay(this.dispwin);
        }

        /// <summary>
        /// Clears all graphics on the display within the region of the specified window argument.
        /// </summary>
        /// <param name="window">AnalysisWindow for QAFShow, AcqWindow for QAF light</param>
        public unsafe void Clear(Window2D window)
        {
            Module1.ClearLiveDisplay(this.dispwin, (Ellalin.Metrology.Analysis.Core.Window2D*)window.GetInternalWindow2D());
        }

        /// <summary>
        /// Clear(AcqWindow) clears all graphics on the display within the region of the specified window.  
        /// Calling Clear() with no parameters is the same as calling Clear(0, 0, ImageWidth - 1, ImageHeight - 1);
        /// </summary>
        public unsafe void Clear()
        {
            Module1.ClearLiveDisplay(this.dispwin);
        }

        /// <summary>
        /// Draws a white circle outline of diameter 1 at the point in the image.
        /// </summary>
        /// <param name="x"> The x coordinate of the desired pixel for the point.</param>
        /// <param name="y"> The y coordinate of the desired pixel for the point.</param>
        public unsafe void DrawPoint(int x, int y)
        {
            Module1.DrawLiveDisplayPoint(this.dispwin, x, y);
        }

        /// <summary>
        /// Draws a Line outline from the two specified pixels using colorized lines.
        /// </summary>
        /// <param name="x1">The x coordinate of the first point.</param>
        /// <param name="y1">The y coordinate of the first point.</param>
        /// <param name="x2">The x coordinate of the second point.</param>
        /// <param name="y2">The y coordinate of the second point.</param>
        public unsafe void DrawLine(int x1, int y1, int x2, int y2)
        {
            Module1.DrawLiveDisplayLine(this.dispwin, x1, y1, x2, y2);
        }

        /// <summary>
        /// Draws a circle outline encompased within the input window.  Uses the same color scheme as point and line.
        /// </summary>
        /// <param name="window">Spatial Parameters (and Dropped Pixel List) defining the circle to be drawn.</param>
        public unsafe void DrawCircle(Window2D window)
        {
            Module1.DrawLiveDisplayCircle(this.dispwin, (Ellalin.Metrology.Analysis.Core.Window2D*)window.GetInternalWindow2D());
        }

        /// <summary>
        /// Draws a rectangle outline encompased within the input window.  Uses the same color scheme as point and line.
        /// </summary>
        /// <param name="window">Spatial Parameters (and Dropped Pixel List) defining the rectangle to be drawn.</param>
        public unsafe void DrawRectangle(Window2D window)
        {
            Module1.DrawLiveDisplayRectangle(this.dispwin, (Ellalin.Metrology.Analysis.Core.Window2D*)window.GetInternalWindow2D());
        }

        /// <summary>
        /// Draws a cross centered at (x, y) and started at (x - width/2, y) and ending at (x + width/2, y) and 
        /// performs all the functions of DrawCrosshair(x, y).  
        /// </summary>
        /// <param name="x">The x coordinate of the center.</param>
        /// <param name="y">The y coordinate of the center.</param>
        /// <param name="width">Defines how wide your cross hair will be.</param>
        /// <param name="height">Defines how tall your cross hair will be.</param>
        public unsafe void DrawCrosshair(int x, int y, int width, int height)
        {
            Module1.DrawLiveDisplayCrosshair(this.dispwin, x, y, width, height);
        }

        /// <summary>
        /// Draws a simple 15 x 15 crosshair at (x, y) with various colors allowing you to clearly identify (x, y).
        /// </summary>
        /// <param name="x">The x coordinate of the center.</param>
        /// <param name="y">The y coordinate of the center.</param>
        public unsafe void DrawCrosshair(int x, int y)
        {
            Module1.DrawLiveDisplayCrosshair(this.dispwin, x, y);
        }

        /// <summary>
        /// Draws an arrow from the first specified pixel to the second.  Uses the same color scheme as line.
        /// </summary>
        /// <param name="x1">The x coordinate of the starting point of the arrow.</param>
        /// <param name="y1">The y coordinate of the starting point of the arrow.</param>
        /// <param name="x2">The x coordinate of the starting point of the arrow.</param>
        /// <param name="y2">The y coordinate of the starting point of the arrow.</param>
        public unsafe void DrawArrow(int x1, int y1, int x2, int y2)
        {
            Module1.DrawLiveDisplayArrow(this.dispwin, x1, y1, x2, y2);
        }

        /// <summary>
        /// Paints a colorized mask into the buffer.
        /// </summary>
        /// <param name="mask">The input mask.</param>
        public unsafe void DrawBuffer(RegionIdMatrix2D mask)
        {
            Module1.DrawLiveDisplayBuffer(this.dispwin, (Ellalin.Metrology.Analysis.Core.RegionIdMatrix2D*)mask.GetInternalMat());
        }

        /// <summary>
        /// Paints an empty mask into the buffer with the perimeter black.
        /// </summary>
        /// <param name="shape">The input shape.</param>
        public unsafe void DrawBuffer(Shape shape)
        {
          
            var regionspec = new RegionSpec();
            var roiName = "Region";
            RegionIdMatrix2D mask = null;
            // The shape gets one ROI name, and the spec refers to it, so MakeMaskOutline can find
            // the shape by that name.
            try {
                regionspec.Shapes.Add(shape);

                shape.ROIs.Add(roiName);

                regionspec.ROIs.Add(roiName);

                Ellalin.Metrology.Analysis.Core.Window2D* regionspecWindow = Module1.GetLiveDisplayWindow(this.dispwin);
                
                // The mask matches the native display window: height, width, then the y and x
                // origin.
                mask = new RegionIdMatrix2D(Module1.GetWindowHeight(regionspecWindow),
                                                Module1.GetWindowWidth(regionspecWindow),
                                                Module1.GetWindowY(regionspecWindow),
                                                Module1.GetWindowX(regionspecWindow));

                mask.SetAll(mask.NoData);

                // get the boundary for the shape

                regionspec.MakeMaskOutline(roiName, mask);

                // draw the boundary            
                this.DrawBuffer(mask);
            }
            finally
            {
                // The spec and mask are disposed even if drawing throws; the mask is null only
                // when the failure came before it was built.
                regionspec.Dispose();
                if (mask != null)
                {
                    mask.Dispose();
                }
            }
        }


        /// <summary>
        /// Paints a bitmap.
        /// </summary>
        /// <param name="x">The x coordinate.</param>
        /// <param name="y">The y coordinate.</param>
        /// <param name="bmp">The input bitmap.</param>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public unsafe void DrawBuffer(int x, int y, Bitmap bmp)
        {
            IntPtr bitmapNative = bmp.GetHbitmap();
            Module1.DrawLiveDisplayBuffer(this.dispwin, x, y, (HBITMAP__ *)bitmapNative.ToPointer());
            Module1.DeleteObject(bitmapNative.ToPointer());
        }


        /// <summary>
        /// Paints a bitmap at the origin of the display.
        /// </summary>
        /// <param name="bmp">The bitmap.</param>
        public void DrawBuffer(Bitmap bmp)
        {
            // Draws at the display origin, (0, 0).
            DrawBuffer(0, 0, bmp);
        }


        /// <summary>
        /// Not supported; always returns null.
        /// </summary>
        public Window2D GetDisplaySize()
        {
            return null;
        }
        #endregion Public Methods

        #region IDisposble Members
        /// <summary>
        /// Dispose code. When called disposing == true explicitly disposes all managed and unmanaged
        /// resources. When called from the finalizer (disposing = false) only disposes unmanaged 
        /// resources.
        /// </summary>
        /// <param name="disposing"></param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Explicit disposal called.

               
                // Same close-then-delete order as DisposeNative, guarded so an already released
                // window is skipped.
                if (this.dispwin != null)
                {
                    Module1.CloseLiveDisplayWindow(this.dispwin);
                    Module1.delete(this.dispwin);
                    this.dispwin = null;
                }
                
            }
            else
            {
                // Called from finalizer
                this.DisposeNative();
            }
        }



        /// <summary>
        /// IDisposable.Dispose public memeber function. Explicitly disposes all managed and unmanaged 
        /// resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion
    }
}
