/*
 * Produces cached thumbnails and previews for image files and lists the image extensions read and
 * written. ThumbForFile and PreviewForImage name their output by the MD5 of the lower-cased
 * documents-relative path plus ".png", in the thumbnail or preview folder, and reuse an existing
 * file instead of regenerating it. SVG files are rasterized with SkiaSharp in ConvertSvgToImg;
 * other formats go through FreeImageWrapper, where a result of 0 means success. On failure
 * ThumbForFile returns an empty string, whereas PreviewForImage still returns its target path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FreeImage;
using Xamarin.Forms;

namespace ImageConvert
{
    public static class ThumbManager
    {
        //获取文件缩略图
        public static string ThumbForFile(string filePath)
        {

            // Lower-casing before hashing means two paths that differ only by case share one
            // thumbnail.
            string relPath = PathManager.RelativePath(filePath).ToLower();

            // md5 yields 16 hex pairs joined by hyphens, so the file name is 47 characters plus
            // ".png".
            string outFilePath = PathManager.ThumbPathFile(md5(relPath) + ".png");
            try
            {
                // The list starts empty, so as written the extension check below excludes no file;
                // an extension added here would skip generation and return a path that may not
                // exist.
                List<string> ignoreExt = new List<string>();

                //1.2已有缩略图则直接返回
                if (File.Exists(outFilePath) == false && !ignoreExt.Contains(System.IO.Path.GetExtension(relPath)))
                {
                    // SVG thumbnails are rendered 512 px on the longer side, not the 180 passed to
                    // FreeImage, and the path is returned without checking the file was written.
                    if(filePath.ToLower().EndsWith(".svg"))
                    {
                        ConvertSvgToImg(filePath,outFilePath, 512);
                        return outFilePath;
                    }

                    //1.3 生成新的缩略图
                    Console.WriteLine("GenerateThumb begin : " + relPath);
                    // 180 is the thumbnail size handed to FreeImage; any non-zero result counts as
                    // failure.
                    int result = FreeImageWrapper.GenerateThumb(filePath, outFilePath, 180);
                    if (result != 0)
                    {
                        Console.WriteLine("GenerateThumb error : " + filePath);
                        return "";
                    }else
                    {
                        Console.WriteLine("GenerateThumb success : " + filePath);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, from the SVG path, FreeImage or file access, gives the same empty
                // string as a FreeImage failure.
                Console.WriteLine("GenerateThumb error!");
                return "";
            }

            return outFilePath;
        }

        public static bool isImage(string filePath)
        {
            // "photo.Jpg" becomes "JPG"; a name with no extension gives an empty string, which is
            // not in the list, and "a.tar.png" gives "PNG".
            string ext = System.IO.Path.GetExtension(filePath).ToUpper().Replace(".", "");
            if (ImageTypesReadingSupport().Contains(ext))
            {
                return true;
            }
            return false;
        }

        public static string md5(string str)
        {
            var md5 = System.Security.Cryptography.MD5.Create();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
            // BitConverter.ToString produces upper-case hex pairs separated by hyphens.
            return BitConverter.ToString(md5.ComputeHash(bytes));
        }

        public static void ConvertSvgToImg(string inFile,string outFile,int size)
        {
            if (inFile.ToLower().EndsWith(".svg"))
            {
                // The temp name is the input file name plus ".png", e.g. "logo.svg.png", so
                // same-named SVGs in different folders share one temp file.
                string tempFile = PathManager.TempPathFile(Path.GetFileName(inFile) + ".png");
                float width = 2048f;
                float height = 2048f;
                var svg = new SkiaSharp.Extended.Svg.SKSvg();
                // This block always runs; it loads the SVG once only to read its natural canvas
                // size.
                if (svg != null)
                {
                    svg.Load(inFile);
                    width = svg.CanvasSize.Width;
                    height = svg.CanvasSize.Height;
                    // The longer side is scaled to size: a 400x200 canvas with size 512 gives
                    // 512x256 (512/400*200), and a square canvas takes the else branch with both
                    // sides 512.
                    if (width > height)
                    {
                        float f = width;
                        width = size;
                        height = (size / f * height);
                    }
                    else
                    {
                        float f = height;
                        height = size;
                        width = (size / f * width);
                    }
                }
                // Loading again into an SKSvg built with the target size renders the picture at
                // that size; the size is read back and truncated to int for the bitmap.
                svg = new SkiaSharp.Extended.Svg.SKSvg(new SkiaSharp.SKSize(width, height));
                svg.Load(inFile);
                width = svg.CanvasSize.Width;
                height = svg.CanvasSize.Height;
                using (var bmp = new SkiaSharp.SKBitmap((int)width, (int)height))
                using (var canvas = new SkiaSharp.SKCanvas(bmp)) {
                    canvas.DrawPicture(svg.Picture);
                    canvas.Flush();
                    canvas.Save();
                    // The PNG is always written to the temp file first at quality 100, and its
                    // stream is closed before the copy or conversion below.
                    using (var snap = SkiaSharp.SKImage.FromBitmap(bmp))
                    using (var data = snap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                    using (var stream = File.Create(tempFile))
                        data.SaveTo(stream);

                    // A .png target simply takes the temp file; other extensions are converted by
                    // FreeImage, and the temp file is deleted in both branches. Only a successful
                    // conversion is logged.
                    if (outFile.ToLower().EndsWith(".png"))
                    {
                        if (File.Exists(outFile))
                        {
                            File.Delete(outFile);
                        }
                        File.Copy(tempFile, outFile);
                        File.Delete(tempFile);
                    }else
                    {
                        int result = FreeImageWrapper.ConvertImage(tempFile, outFile);
                        if (result == 0)
                        {
                            Console.WriteLine("Convert Ok!!!");
                        }
                        File.Delete(tempFile);
                    }
                }
            }
        }

        //某些格式需要转换为png
        public static string PreviewForImage(string filePath,bool reload = true)
        {
            string ext = System.IO.Path.GetExtension(filePath).ToUpper().Replace(".", "");
            // Formats in this list are returned unchanged; Android also accepts WEBP.
            List<string> supportList = new List<string>() { "JPG", "JPEG", "PNG", "GIF" };
            if(Device.RuntimePlatform == Device.Android)
            {
                supportList = new List<string>() { "JPG", "JPEG", "PNG", "GIF","WEBP" };
            }
            
            if (supportList.Contains(ext))
            {
                return filePath;
            }

            
            string outFilePath = PathManager.PreviewPathFile(md5(PathManager.RelativePath(filePath).ToLower()) + ".png");

            // With reload false and no cached preview, nothing is generated and the path of a
            // missing file is returned.
            if (!File.Exists(outFilePath) & reload)
            {
                if(filePath.ToLower().EndsWith(".svg"))
                {
                    // SVG previews use 1024 px on the longer side.
                    ConvertSvgToImg(filePath, outFilePath, 1024);
                    return outFilePath;
                }

                //1.1 不存在预览图，则需要转换
                int result = FreeImageWrapper.ConvertImage(filePath, outFilePath);
                // On failure the error is only logged and outFilePath is still returned, so the
                // return value does not tell success from failure.
                if (result != 0)
                {
                    Console.WriteLine("ConvertImage error : " + filePath);
                }
            }

            return outFilePath;
        }

        //读取图片种类
        public static List<string> ImageTypesReadingSupport()
        {
            // Entries are upper case without dots to match the form isImage builds; a new list is
            // created on each call.
            return new List<string>
            {
                "JPG","PNG","BMP","JPEG","GIF","PSD","TGA","WEBP","TIF","TIFF"
 ,"DDS","ICO","HDR","PIC","CUT","EXR","G3","IFF","LBM","J2K"
 ,"J2C","JNG","JP2","JIF","JPE","JXR","WDP","HDP","KOA"
 ,"MNG","PBM","PCD","PCX","PFM","PGM","PCT","PICT","PPM"
 ,"RAS","SGI","TARGA","WBMP","XBM","XPM","SVG"
            };
        }

        //写入的图片种类
        public static List<string> ImageTypesWrittingSupport()
        {
            // Every entry here also appears in the read list, which additionally has formats such
            // as PSD, DDS and SVG.
            return new List<string>
            {
                "JPG","PNG","BMP","JPEG","TGA","WEBP","TIF","TIFF"
 ,"ICO","HDR","EXR","J2K","J2C","JNG","JP2","JIF","JPE"
 ,"PBM","PFM","PGM","PPM","TARGA","WBMP","XPM","GIF"
            };
        }

    }
}
