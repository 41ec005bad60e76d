/*
 * Hosts sign-in in an embedded browser and passes the user's actions to the view model. The
 * browser is pointed at the sign-in page, and the redirect carrying the code is intercepted. After
 * that, buttons and double-clicks on the selected folder call the view model's methods.
 */
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Box.V2.Models;
using Box.V2.Samples.WPF.ViewModels;

namespace Box.V2.Samples.WPF
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new MainViewModel();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            // Each navigation from here on passes through Browser_Navigating, which watches for
            // the redirect.
            Browser.Navigate(_viewModel.Config.AuthCodeUri);
        }

        /// <summary>
        /// The sign-in page ends at the redirect URI: that navigation is kept from loading, and its
        /// code signs in. The browser, which WPF draws above all else, goes once signed in.
        /// </summary>
        private async void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (!e.Uri.AbsoluteUri.StartsWith(_viewModel.RedirectUri.AbsoluteUri))
                return;
            // Cancel is set before the first await because WPF reads it when the handler first
            // yields.
            e.Cancel = true;
            // If the query has no "code" key, the indexer gives null.
            await _viewModel.Init(HttpUtility.ParseQueryString(e.Uri.Query)["code"]);
            if (_viewModel.IsLoggedIn)
                Browser.Visibility = Visibility.Collapsed;
        }

        private async void Tables_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.GetTables();
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            // "as" yields null for a plain file or an empty selection, so only folders are
            // exported.
            BoxFolder folder = ItemList.SelectedItem as BoxFolder;
            if (folder != null)
                await _viewModel.GetData(folder);
        }

        private async void ItemList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            BoxFolder folder = ItemList.SelectedItem as BoxFolder;
            if (folder != null)
                await _viewModel.GetFolderItemsAsync(folder.Id);
        }
    }
}
