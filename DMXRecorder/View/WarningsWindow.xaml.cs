using System.Collections.Generic;
using System.Windows;

namespace DMXRecorder.View
{
    /// <summary>
    /// Lists warnings, one a line.
    /// </summary>
    public partial class WarningsWindow : Window
    {
        public WarningsWindow(string title, IEnumerable<string> warnings)
        {
            InitializeComponent();

            Title = title;
            warningsBox.ItemsSource = warnings;
            okBtn.Click += (sender, e) => Close();
        }
    }
}
