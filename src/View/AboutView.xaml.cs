/*
 * About page code-behind: after loading its XAML, it shows the executing assembly's version and
 * the embedded application icon.
 */
using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LinkTo.View
{
    /// <summary>
    /// AboutView.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutView : Page
    {
        public AboutView()
        {
            InitializeComponent();

            VersionNumberLabel.Text = Assembly.GetExecutingAssembly().GetName().Version?.ToString(4) ?? "0.0.0.0";

            // アイコン取得
            appIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/AppLogo.ico"));
        }
    }
}
