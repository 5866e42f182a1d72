// Run-time stand-in for WPF's PresentationFramework under Mono, which has no WPF. It holds only the
// MessageBox call that the drive scan of the Windows service makes in its catch, and writes that
// message to standard error. It is put on MONO_PATH for the service's runs; nothing references it
// at build time.
namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0
    }

    public enum MessageBoxImage
    {
        Error = 16
    }

    public enum MessageBoxResult
    {
        OK = 1
    }

    [Flags]
    public enum MessageBoxOptions
    {
        ServiceNotification = 0x200000
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            Console.Error.WriteLine("{0}: {1}", caption, messageBoxText);
            return defaultResult;
        }
    }
}
