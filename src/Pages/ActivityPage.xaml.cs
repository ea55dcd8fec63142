/*
 * Shows the shared log entries in a list; clearing empties that shared collection itself.
 */
using JalmeRo.Services;
using System.Windows.Controls;

namespace JalmeRo.Views.Pages
{
    public partial class ActivityPage : UserControl
    {
        public ActivityPage()
        {
            InitializeComponent();
            LogList.ItemsSource = LogService.Entries;
        }

        private void Clear_Click(object sender, System.Windows.RoutedEventArgs e) => LogService.Entries.Clear();
    }
}
