/*
 * Switches the current thread's culture to a default one at startup and puts the original culture
 * back on exit. The original is kept between the two calls in a CultureManagement instance. A
 * startup failure shows an error box and shuts the application down. A static property reports
 * whether the code is running inside a designer.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using obdaLor.Model.Common;

namespace obdaLor
{
    public partial class App : Application
    {
        /// <summary>
        /// Set only in OnStartup and read by OnExit, which uses it to restore the culture.
        /// </summary>
        private CultureManagement _culture;

        /// <summary>
        /// The entry culture must be captured before it is overwritten, so swapping these two steps
        /// would lose the value to be restored.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Continue with startup
                base.OnStartup(e);

                // Intercept and remember the 'entry' culture
                _culture = new CultureManagement() {EntryCultureInfo = Thread.CurrentThread.CurrentCulture};
                // Set the application culture
                Thread.CurrentThread.CurrentCulture = CultureManagement.DefaultCultureInfo;
            }
            catch (Exception ex)
            {
                // The error box is shown on the default desktop, and then the application is shut
                // down.
                MessageBox.Show(String.Format("welderia Server startup error encountered. {0}", ex.Message), "welderia Server Error",
                    MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.Cancel, MessageBoxOptions.DefaultDesktopOnly);
                Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The finally block makes base.OnExit run even when restoring the culture throws.
            try
            {
                // Restore the entry culture
                Thread.CurrentThread.CurrentCulture = _culture.EntryCultureInfo;
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format("Shutdown error encounterd. {0}", ex.Message), "welderia Server Error",
                    MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.Cancel, MessageBoxOptions.DefaultDesktopOnly);
            }
            finally
            {
                // Continue with shutdown
                base.OnExit(e);
            }
        }

        /// <summary>
        /// Reads the default value of the design-mode property's metadata for FrameworkElement; any
        /// exception makes it return false.
        /// </summary>
        public static bool IsInDesignMode
        {
            get
            {
                try
                {
                    var dpd = DesignerProperties.IsInDesignModeProperty; //get the dependency property
                    var propMetadata =
                        DependencyPropertyDescriptor.FromProperty(dpd, typeof(FrameworkElement)).Metadata; //get the property metadata
                    return (bool)propMetadata.DefaultValue; //return design mode
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
