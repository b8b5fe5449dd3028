/*
 * Main window of the editor. It lists every stele paper from the shared App.Entities and, once a
 * paper is selected, shows that paper's rubbings through a new VMRubbings; the rubbing buttons
 * forward to that view model. Paper photos, or the current rubbing's photos, open as IPage pages
 * in the frame, and the page Add and Delete buttons act on whichever page was shown last.
 * _rubbings is null until a paper is selected, which is also the step that enables the rubbing
 * controls.
 */
using CalligraphyEditor.CalligraphyData;
using CalligraphyEditor.ViewModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalligraphyEditor
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private VMRubbings _rubbings;
        private IPage _page;

        public MainWindow()
        {
            InitializeComponent();
            col_dynast.ItemsSource = VMBaseData.Dynast;
            // ToList runs the query at once, on the UI thread. The list is a snapshot that later
            // additions on the service do not update.
            ltb_stelePapers.ItemsSource = App.Entities.T_StelePaper.ToList();
        }

        private T_StelePaper StelePaper
        {
            get { return (T_StelePaper)ltb_stelePapers.SelectedItem; }
        }

        private void ltb_stelePapers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The grid follows the rubbings' Cvs, so its selection is the Cvs' current item that
            // Save, Delete and UploadPhoto act on.
            _rubbings = new VMRubbings(StelePaper);
            dgd_rubbings.DataContext = _rubbings.Cvs;
            dpl_rubbings.IsEnabled = true;
            btn_paperPhotos.IsEnabled = true;
        }

        private void btn_paperPhotos_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(new DevPaperPhotos(StelePaper));
        }

        private void btn_addRubbing_Click(object sender, RoutedEventArgs e)
        {
            _rubbings.Add();
        }

        private void btn_saveRubbing_Click(object sender, RoutedEventArgs e)
        {
            // Committing first pushes a row that is still being edited into its item; without it,
            // Save would miss the last edit in the grid.
            dgd_rubbings.CommitEdit(DataGridEditingUnit.Row, true);
            _rubbings.Save();
        }

        private void btn_deleteRubbing_Click(object sender, RoutedEventArgs e)
        {
            _rubbings.Delete();
        }

        private void btn_uploadRubbingPhoto_Click(object sender, RoutedEventArgs e)
        {
            _rubbings.UploadPhoto();
        }

        private void btn_rubbingPhotos_Click(object sender, RoutedEventArgs e)
        {
            if (_rubbings.Cvs.View.CurrentItem == null)
                return;
            ShowPage(new DevRubbingPhotos((T_Rubbing)_rubbings.Cvs.View.CurrentItem));
        }

        private void ShowPage(IPage page)
        {
            _page = page;
            frm_page.Navigate(page);
            // Add and Delete are enabled only for a page that reports Editable, and they act on
            // _page until another page is shown.
            btn_pageAdd.IsEnabled = page.Editable;
            btn_pageDelete.IsEnabled = page.Editable;
        }

        private void btn_pageAdd_Click(object sender, RoutedEventArgs e)
        {
            _page.Add();
        }

        private void btn_pageDelete_Click(object sender, RoutedEventArgs e)
        {
            _page.Delete();
        }
    }
}
