/*
 * Declares contracts for long and short alert messages, a titled loading indicator, and closing
 * the application.
 */
namespace BridaLin
{
    public interface IMessage
    {
        void LongAlert(string message);
        void ShortAlert(string message);
    }

    public interface IProgressInterface
    {
        void Show(string title = "Loading");
        void Hide();
    }
    public interface ICloseApplication
    {
        void closeApplication();
    }
}
