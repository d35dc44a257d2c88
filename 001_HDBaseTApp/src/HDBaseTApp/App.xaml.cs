/*
 * Sets the startup window from the running assembly's name, and shows a message box when an
 * unhandled exception is about to end the process.
 */
using System;
using System.Windows;

namespace HDBaseTApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
        }

        void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            if (e.IsTerminating) MessageBox.Show(string.Format("Unhandle Exception: {0}", ex.Message));
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            string strName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            // For an assembly named X, this builds the pack URI "/X;component/MainWindow.xaml", so
            // the window resolves from whatever assembly is running.
            string strUri = string.Format("/{0};component/MainWindow.xaml", strName);
            StartupUri = new Uri(strUri, UriKind.Relative);
        }
    }
}
