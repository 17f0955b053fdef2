namespace MaterialExport.AddinPanel
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// A window that shows a web page, such as a material's details page.
    /// </summary>
    public class BrowserWindow : Window
    {
        private readonly WebBrowser browser = new WebBrowser();

        public BrowserWindow()
        {
            this.Width = 1000;
            this.Height = 700;
            this.Content = this.browser;
        }

        public void Navigate(string url)
        {
            this.browser.Navigate(url);
        }
    }
}
