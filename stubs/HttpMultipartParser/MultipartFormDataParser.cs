// Stand-in for HttpMultipartParser's MultipartFormDataParser (package not served): reads a
// multipart/form-data body, taking the boundary from its first line, through ASP.NET Core's MultipartReader.
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace HttpMultipartParser
{
    public class FilePart
    {
        public string FileName { get; set; }

        public Stream Data { get; set; }
    }

    public class MultipartFormDataParser
    {
        public List<FilePart> Files { get; } = new List<FilePart>();

        public static MultipartFormDataParser Parse(Stream stream)
        {
            var body = new MemoryStream();
            stream.CopyTo(body);
            body.Position = 0;
            string boundary = new StreamReader(body, Encoding.UTF8).ReadLine()?.Trim();
            if (boundary == null || !boundary.StartsWith("--"))
            {
                throw new InvalidDataException("no multipart boundary");
            }
            body.Position = 0;

            var parser = new MultipartFormDataParser();
            var reader = new MultipartReader(boundary.Substring(2), body);
            MultipartSection section;
            while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null)
            {
                // Fields that carry no file are dropped here; the package keeps them in its
                // Parameters list.
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition) || !disposition.IsFileDisposition())
                {
                    continue;
                }
                var data = new MemoryStream();
                section.Body.CopyTo(data);
                data.Position = 0;
                parser.Files.Add(new FilePart
                {
                    FileName = HeaderUtilities.RemoveQuotes(disposition.FileName).Value,
                    Data = data
                });
            }
            return parser;
        }
    }
}
