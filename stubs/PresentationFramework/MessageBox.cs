// Stand-in for WPF's System.Windows.MessageBox (PresentationFramework, which Mono does not have):
// the two members the web application calls. A server process has no desktop to show a box on, so
// the text goes to the process's error output.
using System;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4,
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
