/*
 * Page that shows the photos of one stele paper: it builds a VMPaperPhotos from the given record
 * and binds the Gcl_PaperPhotos grid to that view model's Cvs. Add and Delete pass straight to the
 * view model, and Save is not supported.
 */
using CalligraphyEditor.CalligraphyData;
using CalligraphyEditor.ViewModel;
using System;

namespace CalligraphyEditor
{
    /// <summary>
    /// DevPaperPhotos.xaml 的交互逻辑
    /// </summary>
    public partial class DevPaperPhotos : IPage
    {
        private VMPaperPhotos _vm;

        public DevPaperPhotos(
            T_StelePaper stelePaper)
        {
            _vm = new VMPaperPhotos(stelePaper);
            InitializeComponent();

            // Must run after InitializeComponent, which creates Gcl_PaperPhotos; before that call
            // the field is still null.
            Gcl_PaperPhotos.DataContext = _vm.Cvs;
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
           _vm.Upload();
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
