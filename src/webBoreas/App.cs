/*
 * Hands a borderless splash window, centred on screen, to Splasher to show, then builds the main
 * window. The splash closes when that window first renders its content, and app.Run then runs the
 * message loop with that window.
 */
using System;
using System.Windows;

namespace webBoreas
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            Splasher.Splash = new Window
            {
                Title = "webBoreas", Content = "webBoreas...", Width = 300, Height = 100,
                WindowStyle = WindowStyle.None, WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            Splasher.ShowSplash();
            var window = new MainWindow();
            // ContentRendered is raised after the window's first layout and render, so the splash
            // stays up while MainWindow's content is built.
            window.ContentRendered += (s, e) => Splasher.CloseSplash();
            app.Run(window);
        }
    }
}
