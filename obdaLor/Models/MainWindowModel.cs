/*
 * Holds the main window's view model, which is passed in through the constructor and exposed
 * through a settable property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

using System.Windows.Threading;

using obdaLor.ViewModels;




namespace obdaLor.Models
{
public class MainWindowModel : DependencyObject
{

    public MainWindowViewModel ViewModel { get; set; }

    public MainWindowModel( MainWindowViewModel viewModel)
    {
        ViewModel = viewModel;
        
    }
}
}
