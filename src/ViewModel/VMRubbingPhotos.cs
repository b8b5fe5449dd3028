/*
 * Manages the photo pages of one rubbing: it loads the pages that are not soft-deleted, marks all
 * of them deleted, and prepares new pages from a chosen folder. Upload builds T_RubbingPhoto
 * records, links them to the rubbing and the photo, and hands them to a ShowPhotoes window without
 * adding them to the context. UploadPhoto handles one record with a BackgroundWorker and its
 * DoWork arguments. It adds the record to the context and saves it, reports progress, and asks
 * whether to go on after a failed save.
 */
#region

using System.Collections.Generic;
using System.Data.Services.Client;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Collections.ObjectModel;
using CalligraphyEditor.CalligraphyData;
using System.ComponentModel;

#endregion

namespace CalligraphyEditor.ViewModel
{
    public class VMRubbingPhotos
    {
        private T_Rubbing _r;
        private CollectionViewSource _cvs;
        private ObservableCollection<T_RubbingPhoto> _ocl;

        /// <summary>
        /// This constructor leaves every field null, so Cvs and Ocl stay null until Ocl is set.
        /// </summary>
        public VMRubbingPhotos()
        {
        }

        public CollectionViewSource Cvs
        {
            get { return _cvs; }
        }

        public ObservableCollection<T_RubbingPhoto> Ocl
        {
            get { return _ocl; }
            set { _ocl = value; }
        }

        public VMRubbingPhotos(T_Rubbing r)
        {
            _r = r;

            // No ordering is applied, so pages appear in the order the service returns them.
            var t =
                from rp in App.Entities.T_RubbingPhoto.Expand("T_Photo").Expand("T_Rubbing")
                where rp.RubbingID == _r.ID && (rp.IsDeleted == null || rp.IsDeleted == false)
                select rp;

            _ocl = new ObservableCollection<T_RubbingPhoto>(t);
            _cvs = new CollectionViewSource();
            _cvs.Source = _ocl;
        }

        public void Delete()
        { 
            if (_ocl.Count == 0)
                return;

            foreach (T_RubbingPhoto rp in _ocl)
            {
                rp.IsDeleted = true;
                App.Entities.UpdateObject(rp);
            }
            App.Entities.SaveChanges();
            _ocl.Clear();
        }

        public string Upload()
        {
            // Cancel returns the empty string. Otherwise the result is whatever GetErrorMsg gave,
            // and a non-empty message stops the upload before anything is sent.
            string errorMsg = string.Empty;
            Dictionary<int, string> photoDic = new Dictionary<int, string>();
            Dictionary<int, string> txtDic = new Dictionary<int, string>();
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                return errorMsg;
            // The folder is listed once and split by the helpers, so GetErrorMsg can compare the
            // full list with the photo and text subsets.
            string[] allPathes = System.IO.Directory.GetFiles(folderBrowserDialog.SelectedPath);
            string[] photoPathes = PhotoHelper.GetPhotoPaths(allPathes);
            string[] txtPathes = PhotoHelper.GetTxtPaths(allPathes);
            errorMsg = PhotoHelper.GetErrorMsg(allPathes, photoPathes, txtPathes);
            if (!string.IsNullOrEmpty(errorMsg))
                return errorMsg;
            photoDic = PhotoHelper.FilePathsToNums(photoPathes);
            txtDic = PhotoHelper.FilePathsToNums(txtPathes);

            ObservableCollection<T_RubbingPhoto> uploads = new ObservableCollection<T_RubbingPhoto>();
            // The numbers run from 1 to Count with no gap: GetErrorMsg above refuses a folder with
            // a gap, such as pages 1, 2 and 4, before anything is uploaded.
            for (int i = 1; i <= photoDic.Count; i++)
            {
                var t_photo = PhotoHelper.UploadPhoto(photoDic[i]); //上传图片
                var t_rubbingPhoto = new T_RubbingPhoto();
                t_rubbingPhoto.T_Photo = t_photo;
                t_rubbingPhoto.PhotoID = t_photo.ID;
                t_rubbingPhoto.PageNumber = i;
                t_rubbingPhoto.PhotoPath = PhotoHelper.GetPath(i, photoDic);
                t_rubbingPhoto.RubbingID = _r.ID;
                t_rubbingPhoto.T_Rubbing = _r;
                t_rubbingPhoto.Text = PhotoHelper.GetText(i, txtDic);
                // The record is linked to its photo and rubbing from both sides and put in _ocl,
                // so the list shows it at once. Nothing here adds it to the context or saves it.
                t_photo.T_RubbingPhoto.Add(t_rubbingPhoto);
                _ocl.Add(t_rubbingPhoto);
                uploads.Add(t_rubbingPhoto);
                _r.T_RubbingPhoto.Add(t_rubbingPhoto);
            }
            // The window gets only the records made here, so it adds none that the context
            // already tracks.
            ShowPhotoes photosList = new ShowPhotoes(uploads);
            photosList.Show();
            return errorMsg;
        }

        // 上传拓本的照片，并将数据关系，写入到数据库
        internal void UploadPhoto(T_RubbingPhoto t_RubbingPhoto, int i, int count, BackgroundWorker worker, DoWorkEventArgs e)
        {
            // 这里，如果成功一张，发送消息
            int checkProgress = 0;

            // A cancel request skips this record before it is added, and e.Cancel tells the worker
            // the run ended by cancellation.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
            else
            {
                #region //发送当前张数

                // The values 1, 2 and 3 mark steps, and count + i is sent after them with the
                // record as its state, which tells a total from a step whatever the count.
                checkProgress = 1;
                worker.ReportProgress(checkProgress);
                #endregion

                #region //显示当前张数

                checkProgress = 2;
                worker.ReportProgress(checkProgress);

                #endregion


                #region //新增T_RubbingPhoto记录

                // The record joins the shared context only here, and SaveChanges sends it together
                // with any other pending changes.
                App.Entities.AddToT_RubbingPhoto(t_RubbingPhoto);
                try
                {
                    App.Entities.SaveChanges();
                    checkProgress = 3;
                    worker.ReportProgress(checkProgress);//显示总进度完成百分比

                    // For a count of 10, the third record sends 1, 2 and 3, then 13 with the
                    // record.
                    worker.ReportProgress((count + i), t_RubbingPhoto);//显示总进度完成百分比


                }
                catch (DataServiceRequestException)
                {
                    // The failed record leaves the shared context, so no later save sends it again.
                    App.Entities.Detach(t_RubbingPhoto);
                    var result = MessageBox.Show("上传失败,是否继续上传", "上传失败", MessageBoxButton.OKCancel);
                    if (result.Equals(MessageBoxResult.Cancel))
                    {
                        // CancelAsync only sets CancellationPending, so this call finishes
                        // normally and the next call stops.
                        worker.CancelAsync();
                    }
                }



                #endregion
            }
        }
    }
}
