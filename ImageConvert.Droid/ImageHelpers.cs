/*
 * Turns an image file into JPEG bytes, scaled by a factor and turned upright from its EXIF
 * orientation tag.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.IO;

namespace ImageConvert.Droid
{
    public static class ImageHelpers
    {
        /// <summary>
        /// Scaling comes before rotation: a 4000x3000 photo at scale 0.25 becomes 1000x750, and
        /// with a 90-degree tag the output is 750x1000. The int cast truncates fractional sizes.
        /// </summary>
        public static byte[] RotateImage(string path, float scaleFactor, int quality = 90)
		{
			var bitmap = BitmapFactory.DecodeFile(path);

			var rotation = GetRotation(path);

			var width = bitmap.Width * scaleFactor;
			var height = bitmap.Height * scaleFactor;

            var scaledBitmap = Android.Graphics.Bitmap.CreateScaledBitmap(bitmap, (int)width, (int)height, true);

            var rotatedBitmap = scaledBitmap;
			// With no rotation the scaled bitmap is the result and is disposed below as
			// rotatedBitmap.
			if (rotation != 0)
			{
				var matrix = new Matrix();
				matrix.PostRotate(rotation);
                rotatedBitmap = Bitmap.CreateBitmap(scaledBitmap, 0, 0, scaledBitmap.Width, scaledBitmap.Height, matrix, true);
                scaledBitmap.Recycle();
				scaledBitmap.Dispose();
			}

            byte[] bitmapData;

			using (var stream = new MemoryStream())
			{
				rotatedBitmap.Compress(Bitmap.CompressFormat.Jpeg, quality, stream);
				bitmapData = stream.ToArray();
			}

            bitmap?.Dispose();
            rotatedBitmap?.Dispose();

			GC.Collect();
			return bitmapData;
		}

		private static int GetRotation(string filePath)
		{
            using (var ei = new ExifInterface(filePath))
			{

                // A missing tag reads as Normal; mirrored and other unlisted values also give 0,
                // so such images are not turned.
                var orientation = ei.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);

                switch (orientation)
				{
                    case (int)Android.Media.Orientation.Rotate90:
						return 90;
                    case (int)Android.Media.Orientation.Rotate180:
						return 180;
                    case (int)Android.Media.Orientation.Rotate270:
						return 270;
					default:
						return 0;
				}
			}
		}
	}
}
