namespace Ralmevik.Core.Login
{
    /// <summary>
    /// The login pane's control: a WpfHostControl that hosts a LoginWindow, so a pane can be told
    /// from the description pane by its control's type.
    /// </summary>
    public class LoginPane : WpfHostControl
    {
        public LoginPane(LoginWindow loginWindow) : base(loginWindow)
        {
        }
    }
}
