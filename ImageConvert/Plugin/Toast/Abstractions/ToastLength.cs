/*
 * Duration choices for toast messages: a short or long display.
 */
namespace Plugin.Toast.Abstractions
{
    public enum ToastLength
    {
        Short,
        Long,
    }
}
