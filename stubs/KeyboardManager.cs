// Stand-in for the Kimaldi keypad manager: holds the message a Kimaldi terminal shows when idle.
namespace KimaldiKeyboardManager
{
    public class KeyboardManager
    {
        public string DefaultLCDMessage { get; set; }
    }
}
