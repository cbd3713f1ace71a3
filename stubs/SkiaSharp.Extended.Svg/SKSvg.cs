// Stand-in for SkiaSharp.Extended.Svg's SKSvg (package not served): loads an SVG file through Svg.Skia
// and, when a canvas size is given, scales the picture to fill that size.
using SkiaSharp;

namespace SkiaSharp.Extended.Svg
{
    public class SKSvg
    {
        private readonly SKSize? canvasSize;

        public SKSvg()
        {
        }

        public SKSvg(SKSize canvasSize)
        {
            this.canvasSize = canvasSize;
        }

        public SKSize CanvasSize { get; private set; }

        public SKPicture Picture { get; private set; }

        public SKPicture Load(string path)
        {
            var svg = new global::Svg.Skia.SKSvg();
            SKPicture source = svg.Load(path);
            SKRect bounds = source.CullRect;
            if (canvasSize == null)
            {
                CanvasSize = bounds.Size;
                Picture = source;
                return Picture;
            }
            CanvasSize = canvasSize.Value;
            using (var recorder = new SKPictureRecorder())
            {
                SKCanvas canvas = recorder.BeginRecording(SKRect.Create(CanvasSize));
                canvas.Scale(CanvasSize.Width / bounds.Width, CanvasSize.Height / bounds.Height);
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.DrawPicture(source);
                Picture = recorder.EndRecording();
            }
            return Picture;
        }
    }
}
