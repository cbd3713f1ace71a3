/*
 * Plain data record for one picked media item: its name, full, preview and thumbnail paths, and
 * type.
 */
using System;

namespace ImageConvert
{
    public class MediaFile 
    {
        public string FileName { get; set; }
        public string PreviewPath { get; set; }
        public string Path { get; set; }
        public string Thumb { get; set; }
        public MediaFileType Type { get; set; }

    }
}
