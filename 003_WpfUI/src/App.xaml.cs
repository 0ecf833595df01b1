/*
 * Application class whose empty constructor adds no behaviour of its own.
 */
using System.Windows;

namespace WpfUI
{
    public class App : System.Windows.Application
    {
        public App()
        {
        }
    }
}
