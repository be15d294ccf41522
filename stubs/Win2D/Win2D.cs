// Stand-in for the Win2D package (Microsoft.Graphics.Win2D), a renderer that is not served here.
// It holds only the types and members Services/VideoTimestampProcessor.cs calls, so that the app
// compiles off Windows; it draws nothing. On Windows the project uses the real package.
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;

namespace Microsoft.Graphics.Canvas
{
    public enum CanvasBitmapFileFormat { Png }

    public sealed class CanvasDevice
    {
        /// <summary>
        /// Throws in this stub, unlike Win2D, which returns the shared device, so any drawing path
        /// stops here.
        /// </summary>
        public static CanvasDevice GetSharedDevice() => throw new PlatformNotSupportedException("Win2D stand-in: no renderer here.");
    }

    public class CanvasBitmap : IDisposable
    {
        public static Task<CanvasBitmap> LoadAsync(CanvasDevice device, string fileName) =>
            throw new PlatformNotSupportedException("Win2D stand-in: no renderer here.");

        public void Dispose()
        {
        }
    }

    public sealed class CanvasRenderTarget : CanvasBitmap
    {
        public CanvasRenderTarget(CanvasDevice device, float width, float height, float dpi) =>
            throw new PlatformNotSupportedException("Win2D stand-in: no renderer here.");

        public CanvasDrawingSession CreateDrawingSession() => new();

        /// <summary>
        /// Writes nothing to the stream and finishes at once, unlike Win2D, which encodes the
        /// bitmap into it.
        /// </summary>
        public Task SaveAsync(IRandomAccessStream stream, CanvasBitmapFileFormat format) => Task.CompletedTask;
    }

    public sealed class CanvasDrawingSession : IDisposable
    {
        public void Clear(Color color) { }
        public void FillRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color) { }
        public void DrawRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color, float strokeWidth) { }
        public void DrawImage(CanvasBitmap image, Rect destinationRectangle) { }
        public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth) { }
        public void DrawText(string text, Rect layoutRectangle, Color color, Text.CanvasTextFormat format) { }
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasHorizontalAlignment { Left, Right, Center, Justified }

    public enum CanvasVerticalAlignment { Top, Bottom, Center }

    public sealed class CanvasTextFormat : IDisposable
    {
        public string FontFamily { get; set; } = "";
        public float FontSize { get; set; }
        public global::Windows.UI.Text.FontWeight FontWeight { get; set; }
        public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
        public CanvasVerticalAlignment VerticalAlignment { get; set; }
        public void Dispose() { }
    }
}
