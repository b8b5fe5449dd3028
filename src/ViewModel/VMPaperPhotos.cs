/*
 * Holds the photo pages of one stele paper for binding, and lets the user delete all of them or
 * add more from a folder. The constructor loads the paper's pages that are not soft-deleted, in
 * page order, into an observable collection that a CollectionViewSource wraps. Delete and Upload
 * then change both the data service context and that collection, so the view follows without a
 * reload. Delete never removes rows: it only sets IsDeleted.
 */
#region

#region

// ReSharper disable RedundantUsingDirective

using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using CalligraphyEditor.CalligraphyData;

#endregion

// ReSharper restore RedundantUsingDirective

#endregion

namespace CalligraphyEditor.ViewModel
{
    public class VMPaperPhotos
    {
        private CollectionViewSource _cvs;
        private ObservableCollection<T_PaperPhoto> _ocl;
        private T_StelePaper _stelePaper;

        public CollectionViewSource Cvs
        {
            get { return _cvs; }
        }

        public VMPaperPhotos(T_StelePaper stelePaper)
        {
            _stelePaper = stelePaper;
            // IsDeleted is nullable, so rows with no value count as live, the same as rows set to
            // false.
            var t =
                from pp in App.Entities.T_PaperPhoto.Expand("T_Photo").Expand("T_StelePaper")
                where pp.StelePaperID == _stelePaper.ID && (pp.IsDeleted == null || pp.IsDeleted == false)
                orderby pp.PageNumber
                select pp;
            _ocl = new ObservableCollection<T_PaperPhoto>(t);
            _cvs = new CollectionViewSource();
            _cvs.Source = _ocl;
        }

        public void Delete()
        {
            if (_ocl.Count == 0)
                return;

            foreach (T_PaperPhoto pp in _ocl)
            {
                pp.IsDeleted = true;
                App.Entities.UpdateObject(pp);
            }
            // Every page is marked first and then sent in one SaveChanges, and the list is cleared
            // only after that save returns.
            App.Entities.SaveChanges();
            _ocl.Clear();
        }

        public void Upload()
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel) return;

            string[] photoPathes = System.IO.Directory.GetFiles(folderBrowserDialog.SelectedPath, "*.jpg",
                                                                System.IO.SearchOption.TopDirectoryOnly);
            string[] txtPathes = System.IO.Directory.GetFiles(folderBrowserDialog.SelectedPath, "*.txt",
                                                              System.IO.SearchOption.TopDirectoryOnly);

            // Both lookups are keyed by the page number used below, and the text for a page is
            // found in txtDic by that same number.
            var photoDic = PhotoHelper.FilePathsToNums(photoPathes);
            var txtDic = PhotoHelper.FilePathsToNums(txtPathes);

            foreach (var num in photoDic.Keys)
            {
                // Each page is saved on its own, so an exception partway through leaves the pages
                // before it stored and shown in the list.
                var t_photo = PhotoHelper.UploadPhoto(photoDic[num]); //上传图片
                var t_paperPhoto = new T_PaperPhoto();
                t_paperPhoto.T_Photo = t_photo;
                t_paperPhoto.PhotoID = t_photo.ID;
                t_paperPhoto.PageNumber = num;
                t_paperPhoto.StelePaperID = _stelePaper.ID;
                t_paperPhoto.T_StelePaper = _stelePaper;
                t_paperPhoto.Text = PhotoHelper.GetText(num, txtDic);
                _stelePaper.T_PaperPhoto.Add(t_paperPhoto);
                App.Entities.AddToT_PaperPhoto(t_paperPhoto);
                App.Entities.SaveChanges();
                _ocl.Add(t_paperPhoto);
            }
        }
    }
}
