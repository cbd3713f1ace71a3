using System;
using System.Drawing;
using System.IO;

namespace imageConvert
{
    class Program
    {
        static void Main(string[] args)
        {
            String directory = args[0];
            String pattern = args[1];
            String[] files = Directory.GetFiles(directory, pattern);
            foreach (String f in files)
            {
                Image img = Image.FromFile(f);
                Bitmap newImg = new Bitmap(img.Width, img.Height);
                Graphics gfx = Graphics.FromImage(newImg);
                gfx.Clear(Color.White);
                gfx.DrawImage(img, 0, 0, img.Width, img.Height);
                gfx.Dispose();
                // Image.FromFile keeps the source locked until disposed; freed before the save, which may be to that same .bmp.
                img.Dispose();
                newImg.Save(Path.ChangeExtension(f, ".bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
                newImg.Dispose();
            }
        }
    }
}
