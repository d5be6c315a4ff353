// Stand-in for SkiaSharp.Views.Forms (the canvas renderer): paints PaintSurface handlers on an offscreen surface.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    /// <summary>
    /// Unlike SkiaSharp's deferred redraw, InvalidateSurface here runs PaintSurface handlers at
    /// once on an offscreen surface, sized 360 by 640 before layout, and keeps a snapshot in
    /// Picture.
    /// </summary>
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) { Surface = surface; Info = info; }
        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>The picture of the last paint (what the phone would show).</summary>
        public SKImage Picture { get; private set; }

        public void InvalidateSurface()
        {
            var info = new SKImageInfo(Width > 0 ? (int)Width : 360, Height > 0 ? (int)Height : 640);
            using (var surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                Picture?.Dispose();
                Picture = surface.Snapshot();
            }
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color) =>
            new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
    }
}
