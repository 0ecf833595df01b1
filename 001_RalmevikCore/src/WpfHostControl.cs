/*
 * Wraps a WPF element in a Windows Forms user control by placing it inside an ElementHost that
 * fills the control.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

public class WpfHostControl : UserControl
{
    public WpfHostControl(UIElement wpfControl)
    {
        var host = new ElementHost
        {
            Dock = DockStyle.Fill,
            Child = wpfControl
        };
        Controls.Add(host);
    }

    /// <summary>
    /// Depends on the host staying the first child control, as added in the constructor.
    /// </summary>
    public UIElement HostedElement => ((ElementHost)Controls[0]).Child;
}
