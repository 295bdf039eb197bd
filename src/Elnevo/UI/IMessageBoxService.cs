/*
 * Service that shows or hides a message box with four button prompts; the chosen result reaches
 * the action as an int.
 */
namespace Elnevo.UI
{
    public delegate void MessageBoxAction(int result);
    public interface IMessageBoxService
    {
        void show(string message, string Abuttonprompt,
                                       string Bbuttonprompt,
                                       string Xbuttonprompt,
                                       string Ybuttonprompt,
                                       MessageBoxAction action);
        void hide();

    }
}
