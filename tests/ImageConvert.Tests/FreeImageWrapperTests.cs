/*
 * xUnit tests drive the FreeImageWrapper conversions and ThumbManager.ConvertSvgToImg on real
 * files in a temporary folder. Inputs are solid-colour images that SkiaSharp encodes; outputs are
 * decoded again with SkiaSharp and checked for encoded format, size and colour. The wrapper calls
 * are expected to return 0 on success, except ConvertGifToImages, which is expected to return the
 * number of frames written.
 */
using System;
using System.IO;
using System.Text;
using FreeImage;
using SkiaSharp;
using Xunit;

namespace ImageConvert.Tests
{
    public class FreeImageWrapperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and no test
        /// sees another's files.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("imageconvert-").FullName;

        public void Dispose()
        {
            // Deletes recursively, removing every input and output the test wrote.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes a width x height image filled with one colour and returns its full path; quality
        /// 90 matters only for lossy formats such as JPEG.
        /// </summary>
        string Make(string name, int width, int height, SKColor color, SKEncodedImageFormat format)
        {
            string path = Path.Combine(dir, name);
            using (var bmp = new SKBitmap(width, height))
            {
                bmp.Erase(color);
                using (var data = bmp.Encode(format, 90))
                    File.WriteAllBytes(path, data.ToArray());
            }
            return path;
        }

        /// <summary>
        /// Checks the header's format and size, then the colour of one pixel, with the tolerance
        /// below.
        /// </summary>
        static void AssertImage(string path, SKEncodedImageFormat format, int width, int height, SKColor color)
        {
            using (var codec = SKCodec.Create(path))
            using (var bmp = SKBitmap.Decode(path))
            {
                // The format comes from the codec's reading of the file's contents, so a wrong
                // extension would not pass.
                Assert.Equal(format, codec.EncodedFormat);
                Assert.Equal(new SKSizeI(width, height), codec.Info.Size);
                SKColor pixel = bmp.GetPixel(1, 1);
                // JPEG and palette rounding shift colours, so the summed channel difference only
                // has to be below 30: a red decoded as (250,3,2) differs by 5+3+2=10 and passes.
                // Alpha is not compared.
                Assert.True(Math.Abs(pixel.Red - color.Red) + Math.Abs(pixel.Green - color.Green) + Math.Abs(pixel.Blue - color.Blue) < 30, pixel.ToString());
            }
        }

        [Fact]
        public void ConvertImage_WritesTheFormatOfTheExtension()
        {
            string jpg = Make("photo.jpg", 64, 48, SKColors.Red, SKEncodedImageFormat.Jpeg);
            // Only the destination's extension tells the wrapper which format to write.
            Assert.Equal(0, FreeImageWrapper.ConvertImage(jpg, Path.Combine(dir, "photo.png")));
            AssertImage(Path.Combine(dir, "photo.png"), SKEncodedImageFormat.Png, 64, 48, SKColors.Red);
            //GIF 需要 8 位
            Assert.Equal(0, FreeImageWrapper.ConvertImage(jpg, Path.Combine(dir, "photo.gif")));
            AssertImage(Path.Combine(dir, "photo.gif"), SKEncodedImageFormat.Gif, 64, 48, SKColors.Red);
        }

        //ICO 只收 256 以内的正方形；PBM/PGM 的种类取决于位深
        [Fact]
        public void ConvertImage_FitsIcoAndNetpbmKinds()
        {
            string png = Make("wide.png", 120, 80, SKColors.Red, SKEncodedImageFormat.Png);
            Assert.Equal(0, FreeImageWrapper.ConvertImage(png, Path.Combine(dir, "wide.ico")));
            using (var ico = SKBitmap.Decode(Path.Combine(dir, "wide.ico")))
            {
                // A 120x80 picture yields a 120x120 icon, so the shorter side is padded.
                Assert.Equal(new SKSizeI(120, 120), ico.Info.Size);
                // Pixel (1,1) lies in the transparent padding, so the picture cannot start at the
                // top row; (60,60) lies inside the picture.
                Assert.Equal(0, ico.GetPixel(1, 1).Alpha);
                Assert.Equal(SKColors.Red, ico.GetPixel(60, 60));
            }
            foreach (var (ext, magic) in new[] { ("pbm", "P4"), ("pgm", "P5") })
            {
                Assert.Equal(0, FreeImageWrapper.ConvertImage(png, Path.Combine(dir, "wide." + ext)));
                // The first two bytes are the netpbm magic: P4 is a binary bitmap, P5 a binary
                // greymap.
                Assert.Equal(magic, Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(dir, "wide." + ext)), 0, 2));
            }
            //PBM 的 1 是黑：红色低于阈值
            Assert.Equal(0xFF, File.ReadAllBytes(Path.Combine(dir, "wide.pbm"))[^1]);
        }

        [Fact]
        public void GenerateThumb_FitsTheSize()
        {
            string png = Make("big.png", 300, 200, SKColors.Blue, SKEncodedImageFormat.Png);
            Assert.Equal(0, FreeImageWrapper.GenerateThumb(png, Path.Combine(dir, "thumb.png"), 100));
            // 300x200 fitted to 100 scales by 1/3: the height of 66.7 is expected to round to 67.
            AssertImage(Path.Combine(dir, "thumb.png"), SKEncodedImageFormat.Png, 100, 67, SKColors.Blue);
        }

        [Fact]
        public void ImagesJoinIntoAnAnimatedGif_AndItSplitsIntoFrames()
        {
            string blue = Make("blue.png", 300, 200, SKColors.Blue, SKEncodedImageFormat.Png);
            string red = Make("red.jpg", 64, 48, SKColors.Red, SKEncodedImageFormat.Jpeg);
            string gif = Path.Combine(dir, "anim.gif");
            // The inputs are passed as one comma-separated string together with their count of 2.
            Assert.Equal(0, FreeImageWrapper.ConvertImagesToGif(blue + "," + red, 2, gif, 5, 240, 240));
            using (var codec = SKCodec.Create(gif))
            {
                Assert.Equal(2, codec.FrameCount);
                // The 240x240 box holds a 240x160 canvas, which is the first image's 300x200
                // scaled by 0.8.
                Assert.Equal(new SKSizeI(240, 160), codec.Info.Size);
                Assert.Equal(200, codec.FrameInfo[1].Duration);
            }

            string frames = Directory.CreateDirectory(Path.Combine(dir, "anim_gif")).FullName;
            // Frame files are named from the given base name plus "-" and the frame index, in
            // input order.
            Assert.Equal(2, FreeImageWrapper.ConvertGifToImages(gif, frames, "anim.png"));
            Assert.Equal(2, Directory.GetFiles(frames).Length);
            AssertImage(Path.Combine(frames, "anim-0.png"), SKEncodedImageFormat.Png, 240, 160, SKColors.Blue);
            AssertImage(Path.Combine(frames, "anim-1.png"), SKEncodedImageFormat.Png, 240, 160, SKColors.Red);
        }

        [Fact]
        public void UnreadableInput_FailsWithAMessage()
        {
            string bad = Path.Combine(dir, "bad.jpg");
            File.WriteAllText(bad, "not an image");
            // A non-zero result signals failure; the message is then read into a StringBuilder and
            // must name the input file.
            Assert.NotEqual(0, FreeImageWrapper.ConvertImage(bad, Path.Combine(dir, "bad.png")));
            var msg = new StringBuilder();
            FreeImageWrapper.GetErrorMsg(msg);
            Assert.Contains("bad.jpg", msg.ToString());
            Assert.False(File.Exists(Path.Combine(dir, "bad.png")));
        }

        [Fact]
        public void ConvertSvgToImg_RendersThePngAtTheWidth()
        {
            //ThumbManager 的临时文件在 LocalApplicationData 下
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(dir, "data")).FullName);
            string svg = Path.Combine(dir, "logo.svg");
            File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"100\"><rect width=\"200\" height=\"100\" fill=\"#0000ff\"/></svg>");
            ThumbManager.ConvertSvgToImg(svg, Path.Combine(dir, "logo.png"), 64);
            // 200x100 rendered at width 64 keeps its 2:1 ratio, giving a height of 32.
            AssertImage(Path.Combine(dir, "logo.png"), SKEncodedImageFormat.Png, 64, 32, SKColors.Blue);
        }
    }
}
