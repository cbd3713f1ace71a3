// Stand-in for Plugin.Toast's CrossToastPopUp (package not served): a toast is printed on standard output.
using System;
using Plugin.Toast.Abstractions;

namespace Plugin.Toast
{
    public static class CrossToastPopUp
    {
        public static ToastPopUp Current { get; } = new ToastPopUp();
    }

    public class ToastPopUp
    {
        /// <summary>
        /// Length is ignored here; the plugin uses it to time the toast.
        /// </summary>
        public void ShowToastMessage(string message, ToastLength length = ToastLength.Short)
        {
            Console.WriteLine("[toast] " + message);
        }

        public void ShowToastSuccess(string message, ToastLength length = ToastLength.Short)
        {
            Console.WriteLine("[toast success] " + message);
        }

        public void ShowToastError(string message, ToastLength length = ToastLength.Short)
        {
            Console.WriteLine("[toast error] " + message);
        }
    }
}
