// Stand-in for the Android platform's alert, action sheet and prompt dialogs, and for the user who answers them:
// each dialog is printed with its choices and answered by the next line of standard input (or a line a test
// adds); at the end of input each open or later dialog is cancelled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Desktop
{
    public static class Answers
    {
        static readonly Queue<string> lines = new Queue<string>();
        static readonly Queue<Action<string>> waiting = new Queue<Action<string>>();

        public static bool Ended { get; private set; }

        // questions shown and not yet answered
        public static int Waiting => waiting.Count;

        internal static void Reset()
        {
            lines.Clear();
            waiting.Clear();
            Ended = false;
        }

        // reads lines on a background thread and hands each to the main loop
        public static void ReadFrom(TextReader reader)
        {
            var loop = Forms.Loop;
            new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var l = line;
                    loop.BeginInvoke(() => Add(l));
                }
                loop.BeginInvoke(End);
            }) { IsBackground = true }.Start();
        }

        // main thread: the answer to the open question, or to the next one
        public static void Add(string line)
        {
            if (waiting.Count > 0)
            {
                Console.WriteLine("> " + line);
                waiting.Dequeue()(line);
            }
            else
            {
                lines.Enqueue(line);
            }
        }

        public static void End()
        {
            Ended = true;
            while (waiting.Count > 0)
            {
                Console.WriteLine("> (end of input: cancel)");
                waiting.Dequeue()(null);
            }
        }

        // main thread: answer gets the next line, null at the end of input
        public static void Ask(Action<string> answer)
        {
            if (lines.Count > 0)
            {
                Console.WriteLine("> " + lines.Peek());
                answer(lines.Dequeue());
            }
            else if (Ended)
            {
                Console.WriteLine("> (end of input: cancel)");
                answer(null);
            }
            else
            {
                waiting.Enqueue(answer);
            }
        }
    }

    static class Dialogs
    {
        static readonly object subscriber = new object();

        public static void Subscribe()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, a) =>
            {
                Console.WriteLine("[alert] " + a.Title + ": " + a.Message);
                if (a.Accept != null)
                {
                    Console.WriteLine("  1: " + a.Accept);
                }
                Console.WriteLine("  0: " + a.Cancel);
                Answers.Ask(line => a.SetResult(a.Accept != null && (line == "1" || line == a.Accept)));
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, a) =>
            {
                var choices = new List<string>();
                if (a.Destruction != null)
                {
                    choices.Add(a.Destruction);
                }
                choices.AddRange(a.Buttons ?? Enumerable.Empty<string>());
                Console.WriteLine("[action sheet] " + a.Title);
                for (int i = 0; i < choices.Count; i++)
                {
                    Console.WriteLine("  " + (i + 1) + ": " + choices[i]);
                }
                Console.WriteLine("  0: " + a.Cancel);
                Answers.Ask(line =>
                {
                    int.TryParse(line, out int n);
                    a.SetResult(n >= 1 && n <= choices.Count ? choices[n - 1] : choices.Contains(line) ? line : a.Cancel);
                });
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, a) =>
            {
                Console.WriteLine("[prompt] " + a.Title + ": " + a.Message + (string.IsNullOrEmpty(a.InitialValue) ? "" : " [" + a.InitialValue + "]"));
                Console.WriteLine("  a line of text: " + a.Accept + ", end of input: " + a.Cancel);
                Answers.Ask(line => a.SetResult(line));
            });
        }
    }
}
