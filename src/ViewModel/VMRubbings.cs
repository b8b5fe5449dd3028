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
    public class VMRubbings
    {
        private CollectionViewSource _cvs;
        private ObservableCollection<T_Rubbing> _ocl;
        private T_StelePaper _sp;

        public CollectionViewSource Cvs
        {
            get { return _cvs; }
        }

        public VMRubbings(T_StelePaper sp)
        {
            _sp = sp;
            // Loads the stele paper's rubbings that are not flagged deleted, with photo, paper and
            // dynasty.
            var t =
                from r in App.Entities.T_Rubbing.Expand("T_Photo").Expand("T_StelePaper").Expand("T_Dynast")
                where (r.IsDeleted == null || r.IsDeleted == false) && r.StelePaperID == _sp.ID
                select r;

            _ocl = new ObservableCollection<T_Rubbing>(t);
            _cvs = new CollectionViewSource();
            _cvs.Source = _ocl;
        }

        /// <summary>
        /// The rubbing is saved at once under the default name, so it exists on the service before
        /// it is shown.
        /// </summary>
        public void Add()
        {
            var r = new T_Rubbing();
            r.StelePaperID = _sp.ID;
            r.T_StelePaper = _sp;
            r.Name = "拓本";
            App.Entities.AddToT_Rubbing(r);
            App.Entities.SaveChanges();
            _ocl.Add(r);
        }

        public void Save()
        {
            // Only the selected rubbing is sent; with none selected there is nothing to save.
            if (_cvs.View.CurrentItem == null)
                return;
            App.Entities.UpdateObject(_cvs.View.CurrentItem);
            App.Entities.SaveChanges();
        }

        public void Delete()
        {
            // With nothing selected there is nothing to delete.
            var t = _cvs.View.CurrentItem as T_Rubbing;
            if (t == null)
                return;
            t.IsDeleted = true;
            App.Entities.UpdateObject(t);
            App.Entities.SaveChanges();
            _ocl.Remove(t);
        }

        /// <summary>
        /// Returns false when no rubbing is selected, so nothing is uploaded, or when no photo came
        /// back from browsing and uploading, and true once the selected rubbing is saved with it.
        /// </summary>
        public bool UploadPhoto()
        {
            T_Rubbing t_rubbing = _cvs.View.CurrentItem as T_Rubbing;
            if (t_rubbing == null)
                return false;
            T_Photo resultPhoto = PhotoHelper.BrowserAndUploadPhoto();
            if (resultPhoto != null)
            {
                t_rubbing.PhotoID = resultPhoto.ID;
                t_rubbing.T_Photo = resultPhoto;
                resultPhoto.T_Rubbing.Add(t_rubbing);
                App.Entities.UpdateObject(t_rubbing);
                App.Entities.SaveChanges();
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
