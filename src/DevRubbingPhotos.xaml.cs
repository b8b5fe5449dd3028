/*
 * Page for the photos of one rubbing: a VMRubbingPhotos built from it supplies the Cvs bound to
 * Gcl_RubbingPhotos, and Add and Delete go to that view model. Save is not supported.
 */
using CalligraphyEditor.CalligraphyData;
using CalligraphyEditor.ViewModel;
using System;
using System.Windows;

namespace CalligraphyEditor
{
    /// <summary>
    /// DevRubbingPhotos.xaml 的交互逻辑
    /// </summary>
    public partial class DevRubbingPhotos : IPage
    {
        private VMRubbingPhotos _vm;

        public DevRubbingPhotos(
            T_Rubbing r)
        {
            InitializeComponent();
            _vm = new VMRubbingPhotos(r);
            // Runs after InitializeComponent, so Gcl_RubbingPhotos already exists.
            Gcl_RubbingPhotos.DataContext = _vm.Cvs;
        }

        public bool Editable
        {
            get { return true; }
        }

        public string Path
        {
            get { return String.Empty; }
        }

        public void Add()
        {
           string ret = _vm.Upload();
           // Upload returns an error message: null or empty means there was no error, and any
           // other text is shown in a modal error box.
           if (!string.IsNullOrEmpty(ret))
           {
               MessageBox.Show(
                   ret, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
           }
        }

        public void Delete()
        {
            _vm.Delete();
        }

        public void Save()
        {
            throw new NotSupportedException();
        }

        public event EventHandler<NavigateToPageEventArgs> NavigateToPage;
    }
}
