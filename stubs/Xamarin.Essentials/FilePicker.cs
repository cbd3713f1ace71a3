// Stand-in for Xamarin.Essentials FilePicker: the user's choice is a line of standard input (or a line a test
// adds) with the chosen paths separated by ':' (Path.PathSeparator); an empty line or the end of input cancels (null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Answers = Xamarin.Forms.Platform.Desktop.Answers;

namespace Xamarin.Essentials
{
    public static class FilePicker
    {
        public static async Task<FileResult> PickAsync(PickOptions options = null)
        {
            return (await PickMultipleAsync(options))?.FirstOrDefault();
        }

        public static Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
        {
            var tcs = new TaskCompletionSource<IEnumerable<FileResult>>();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Console.WriteLine("[file picker] paths separated by '" + Path.PathSeparator + "', empty line: cancel");
                Answers.Ask(line => tcs.SetResult(string.IsNullOrEmpty(line) ? null
                    : line.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(p => new FileResult(p)).ToList()));
            });
            return tcs.Task;
        }
    }

    public class PickOptions
    {
        public static PickOptions Images { get; } = new PickOptions();
    }

    public abstract class FileBase
    {
        protected FileBase(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public string FileName => Path.GetFileName(FullPath);
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath)
        {
        }
    }
}
