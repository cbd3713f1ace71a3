using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FreeImage
{
    //FreeImage (libfreeimage) through P/Invoke: formats by file extension, 0 is success
    public static class FreeImageWrapper
    {
        const string Lib = "freeimage";
        const int FIF_UNKNOWN = -1, FIF_ICO = 1, FIF_JPEG = 2, FIF_PBM = 7, FIF_PGM = 11, FIF_GIF = 25, GIF_PLAYBACK = 2;
        const int FIT_BITMAP = 1, FIT_RGB16 = 9, FIT_RGBA16 = 10, FIT_RGBF = 11, FIT_RGBAF = 12;
        const int FIMD_ANIMATION = 9, FIDT_LONG = 4, FILTER_BILINEAR = 2, FIQ_WUQUANT = 0;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void OutputMessage(int fif, IntPtr msg);

        [DllImport(Lib)] static extern void FreeImage_SetOutputMessage(OutputMessage omf);
        [DllImport(Lib)] static extern int FreeImage_GetFileType(string filename, int size);
        [DllImport(Lib)] static extern int FreeImage_GetFIFFromFilename(string filename);
        [DllImport(Lib)] static extern bool FreeImage_FIFSupportsWriting(int fif);
        [DllImport(Lib)] static extern bool FreeImage_FIFSupportsExportBPP(int fif, int bpp);
        [DllImport(Lib)] static extern bool FreeImage_FIFSupportsExportType(int fif, int type);
        [DllImport(Lib)] static extern IntPtr FreeImage_Load(int fif, string filename, int flags);
        [DllImport(Lib)] static extern bool FreeImage_Save(int fif, IntPtr dib, string filename, int flags);
        [DllImport(Lib)] static extern IntPtr FreeImage_Clone(IntPtr dib);
        [DllImport(Lib)] static extern void FreeImage_Unload(IntPtr dib);
        [DllImport(Lib)] static extern int FreeImage_GetImageType(IntPtr dib);
        [DllImport(Lib)] static extern int FreeImage_GetBPP(IntPtr dib);
        [DllImport(Lib)] static extern int FreeImage_GetWidth(IntPtr dib);
        [DllImport(Lib)] static extern int FreeImage_GetHeight(IntPtr dib);
        [DllImport(Lib)] static extern IntPtr FreeImage_ConvertToStandardType(IntPtr dib, bool scaleLinear);
        [DllImport(Lib)] static extern IntPtr FreeImage_ConvertTo24Bits(IntPtr dib);
        [DllImport(Lib)] static extern IntPtr FreeImage_ConvertTo32Bits(IntPtr dib);
        [DllImport(Lib)] static extern IntPtr FreeImage_ToneMapping(IntPtr dib, int tmo, double first, double second);
        [DllImport(Lib)] static extern IntPtr FreeImage_ColorQuantize(IntPtr dib, int quantize);
        [DllImport(Lib)] static extern IntPtr FreeImage_ConvertToRGBF(IntPtr dib);
        [DllImport(Lib)] static extern IntPtr FreeImage_Threshold(IntPtr dib, byte t);
        [DllImport(Lib)] static extern IntPtr FreeImage_ConvertToGreyscale(IntPtr dib);
        [DllImport(Lib)] static extern bool FreeImage_Invert(IntPtr dib);
        [DllImport(Lib)] static extern IntPtr FreeImage_EnlargeCanvas(IntPtr dib, int left, int top, int right, int bottom, uint[] color, int flags);
        [DllImport(Lib)] static extern IntPtr FreeImage_Rescale(IntPtr dib, int width, int height, int filter);
        [DllImport(Lib)] static extern IntPtr FreeImage_MakeThumbnail(IntPtr dib, int maxPixelSize, bool convert);
        [DllImport(Lib)] static extern IntPtr FreeImage_OpenMultiBitmap(int fif, string filename, bool createNew, bool readOnly, bool keepCacheInMemory, int flags);
        [DllImport(Lib)] static extern bool FreeImage_CloseMultiBitmap(IntPtr bitmap, int flags);
        [DllImport(Lib)] static extern int FreeImage_GetPageCount(IntPtr bitmap);
        [DllImport(Lib)] static extern IntPtr FreeImage_LockPage(IntPtr bitmap, int page);
        [DllImport(Lib)] static extern void FreeImage_UnlockPage(IntPtr bitmap, IntPtr page, bool changed);
        [DllImport(Lib)] static extern void FreeImage_AppendPage(IntPtr bitmap, IntPtr dib);
        [DllImport(Lib)] static extern IntPtr FreeImage_CreateTag();
        [DllImport(Lib)] static extern void FreeImage_DeleteTag(IntPtr tag);
        [DllImport(Lib)] static extern bool FreeImage_SetTagKey(IntPtr tag, string key);
        [DllImport(Lib)] static extern bool FreeImage_SetTagType(IntPtr tag, int type);
        [DllImport(Lib)] static extern bool FreeImage_SetTagCount(IntPtr tag, uint count);
        [DllImport(Lib)] static extern bool FreeImage_SetTagLength(IntPtr tag, uint length);
        [DllImport(Lib)] static extern bool FreeImage_SetTagValue(IntPtr tag, ref uint value);
        [DllImport(Lib)] static extern bool FreeImage_SetMetadata(int model, IntPtr dib, string key, IntPtr tag);

        static string error = "";
        static readonly OutputMessage output = (fif, msg) => Note(Marshal.PtrToStringUTF8(msg));

        static FreeImageWrapper()
        {
            FreeImage_SetOutputMessage(output);
        }

        public static int GenerateThumb(string inFile, string outFile, int size)
        {
            error = "";
            IntPtr dib = Load(inFile);
            return dib == IntPtr.Zero ? -1 : Save(Swap(dib, FreeImage_MakeThumbnail(dib, size, true)), outFile);
        }

        public static int ConvertImage(string inFile, string outFile)
        {
            error = "";
            IntPtr dib = Load(inFile);
            return dib == IntPtr.Zero ? -1 : Save(dib, outFile);
        }

        //每一帧保存为 outDir/<name>-<i>.<ext>（i 从 0 开始），返回帧数
        public static int ConvertGifToImages(string gifFile, string outDir, string outName)
        {
            error = "";
            IntPtr gif = FreeImage_OpenMultiBitmap(FIF_GIF, gifFile, false, true, false, GIF_PLAYBACK);
            if (gif == IntPtr.Zero)
            {
                Note("cannot read " + gifFile);
                return 0;
            }
            int count = FreeImage_GetPageCount(gif);
            string name = Path.GetFileNameWithoutExtension(outName), ext = Path.GetExtension(outName);
            for (int i = 0; i < count; i++)
            {
                IntPtr page = FreeImage_LockPage(gif, i);
                Save(FreeImage_Clone(page), Path.Combine(outDir, name + "-" + i + ext));
                FreeImage_UnlockPage(gif, page, false);
            }
            FreeImage_CloseMultiBitmap(gif, 0);
            return count;
        }

        //逗号分隔的图片合成动画 GIF；限制不为 0 时缩小到限制内，后续帧缩小到第一帧内
        public static int ConvertImagesToGif(string inFiles, int count, string outFile, int fps, int widthLimit, int heightLimit)
        {
            error = "";
            string[] files = inFiles.Split(',');
            IntPtr gif = FreeImage_OpenMultiBitmap(FIF_GIF, outFile, true, false, true, 0);
            if (gif == IntPtr.Zero)
            {
                return Note("cannot write " + outFile);
            }
            uint frameTime = (uint)(1000 / Math.Max(fps, 1));
            int frames = 0;
            for (int i = 0; i < count && i < files.Length; i++)
            {
                IntPtr dib = Load(files[i]);
                if (dib == IntPtr.Zero)
                {
                    continue;
                }
                int w = FreeImage_GetWidth(dib), h = FreeImage_GetHeight(dib);
                double scale = Math.Min(Math.Min(1, widthLimit > 0 ? (double)widthLimit / w : 1), heightLimit > 0 ? (double)heightLimit / h : 1);
                if (scale < 1)
                {
                    dib = Swap(dib, FreeImage_Rescale(dib, Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale)), FILTER_BILINEAR));
                }
                if (frames == 0)
                {
                    widthLimit = FreeImage_GetWidth(dib);
                    heightLimit = FreeImage_GetHeight(dib);
                }
                dib = Fit(dib, FIF_GIF);
                IntPtr tag = FreeImage_CreateTag();
                FreeImage_SetTagKey(tag, "FrameTime");
                FreeImage_SetTagType(tag, FIDT_LONG);
                FreeImage_SetTagCount(tag, 1);
                FreeImage_SetTagLength(tag, 4);
                FreeImage_SetTagValue(tag, ref frameTime);
                FreeImage_SetMetadata(FIMD_ANIMATION, dib, "FrameTime", tag);
                FreeImage_DeleteTag(tag);
                FreeImage_AppendPage(gif, dib);
                FreeImage_Unload(dib);
                frames++;
            }
            return FreeImage_CloseMultiBitmap(gif, 0) && frames == count ? 0 : Note("cannot write " + outFile);
        }

        public static int GetErrorMsg(StringBuilder msg)
        {
            msg.Append(error);
            return 0;
        }

        static int Note(string msg)
        {
            error = error == "" ? msg : error + "; " + msg;
            return -1;
        }

        static IntPtr Swap(IntPtr dib, IntPtr result)
        {
            FreeImage_Unload(dib);
            return result;
        }

        static IntPtr Load(string path)
        {
            int fif = FreeImage_GetFileType(path, 0);
            if (fif == FIF_UNKNOWN)
            {
                fif = FreeImage_GetFIFFromFilename(path);
            }
            IntPtr dib = fif == FIF_UNKNOWN ? IntPtr.Zero : FreeImage_Load(fif, path, 0);
            if (dib == IntPtr.Zero)
            {
                Note("cannot read " + path);
            }
            return dib;
        }

        //保存并释放 dib，先转换为该格式能写的位深
        static int Save(IntPtr dib, string path)
        {
            int fif = FreeImage_GetFIFFromFilename(path);
            if (dib != IntPtr.Zero && fif != FIF_UNKNOWN && FreeImage_FIFSupportsWriting(fif))
            {
                dib = Fit(dib, fif);
                //Netpbm 的种类取决于位深：PBM 1 位（原样写位，PBM 的 1 是黑，故反相），PGM 8 位灰度
                dib = fif == FIF_PBM ? Swap(dib, FreeImage_Threshold(dib, 128)) : fif == FIF_PGM ? Swap(dib, FreeImage_ConvertToGreyscale(dib)) : fif == FIF_ICO ? Square(dib) : dib;
                if (fif == FIF_PBM)
                {
                    FreeImage_Invert(dib);
                }
            }
            bool ok = dib != IntPtr.Zero && fif != FIF_UNKNOWN && FreeImage_Save(fif, dib, path, 0);
            FreeImage_Unload(dib);
            if (!ok && File.Exists(path))
            {
                File.Delete(path);
            }
            return ok ? 0 : Note("cannot write " + path);
        }

        //ICO 只收 256 以内的正方形：缩到 256 以内，居中放在透明的 32 位画布上
        static IntPtr Square(IntPtr dib)
        {
            dib = Swap(dib, FreeImage_MakeThumbnail(dib, 256, true));
            dib = Swap(dib, FreeImage_ConvertTo32Bits(dib));
            int w = FreeImage_GetWidth(dib), h = FreeImage_GetHeight(dib), side = Math.Max(w, h);
            return Swap(dib, FreeImage_EnlargeCanvas(dib, (side - w) / 2, (side - h) / 2, (side - w + 1) / 2, (side - h + 1) / 2, new uint[1], 0));
        }

        static IntPtr Fit(IntPtr dib, int fif)
        {
            int type = FreeImage_GetImageType(dib);
            if (type != FIT_BITMAP)
            {
                if (FreeImage_FIFSupportsExportType(fif, type))
                {
                    return dib;
                }
                //16 位 RGB(A) 转 32 位，浮点（HDR/EXR）色调映射，其它（灰度等）转标准 8 位
                dib = Swap(dib, type == FIT_RGB16 || type == FIT_RGBA16 ? FreeImage_ConvertTo32Bits(dib)
                    : type == FIT_RGBF || type == FIT_RGBAF ? FreeImage_ToneMapping(dib, 0, 0, 0) : FreeImage_ConvertToStandardType(dib, true));
            }
            int bpp = FreeImage_GetBPP(dib);
            //JPEG 的 32 位只是 CMYK
            if (dib == IntPtr.Zero || FreeImage_FIFSupportsExportBPP(fif, bpp) && !(fif == FIF_JPEG && bpp == 32))
            {
                return dib;
            }
            if (FreeImage_FIFSupportsExportBPP(fif, 24))
            {
                return Swap(dib, FreeImage_ConvertTo24Bits(dib));
            }
            if (FreeImage_FIFSupportsExportBPP(fif, 32))
            {
                return Swap(dib, FreeImage_ConvertTo32Bits(dib));
            }
            //HDR/EXR/PFM 只写浮点 RGB，WBMP 只写 1 位
            if (FreeImage_FIFSupportsExportType(fif, FIT_RGBF))
            {
                return Swap(dib, FreeImage_ConvertToRGBF(dib));
            }
            if (!FreeImage_FIFSupportsExportBPP(fif, 8))
            {
                return Swap(dib, FreeImage_Threshold(dib, 128));
            }
            dib = Swap(dib, FreeImage_ConvertTo24Bits(dib));
            return Swap(dib, FreeImage_ColorQuantize(dib, FIQ_WUQUANT));
        }
    }
}
