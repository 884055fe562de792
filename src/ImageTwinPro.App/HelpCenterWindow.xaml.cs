/*
 * Code-behind for the help window, which only calls LocalizationService.Apply after
 * InitializeComponent.
 */
using System.Windows;
using ImageTwinPro.App.Services;

namespace ImageTwinPro.App
{
    public partial class HelpCenterWindow : Window
    {
        public HelpCenterWindow()
        {
            InitializeComponent();
            LocalizationService.Apply(this);
        }
    }
}
