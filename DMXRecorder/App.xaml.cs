/*
 * WPF application class; its constructor is empty, so start-up adds nothing beyond the base
 * Application.
 */
using System.Windows;

namespace DMXRecorder
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
