/*
 * Window that uploads a list of rubbing photos one after another on a BackgroundWorker, showing
 * overall progress and progress for the current photo. The constructor copies the given photos
 * into its own collection, which becomes the layout's DataContext and sets the overall bar's
 * range. The start button selects the first row and runs the worker, whose DoWork calls
 * VMRubbingPhotos.UploadPhoto for each index. Progress reports from those calls arrive in
 * bgw_ProgressChanged on the UI thread, and bgw_RunWorkerCompleted shows the outcome and disables
 * the start button.
 */
using CalligraphyEditor.CalligraphyData;
using CalligraphyEditor.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalligraphyEditor
{
    /// <summary>
    /// ShowPhotoes.xaml 的交互逻辑
    /// </summary>
    public partial class ShowPhotoes : Window
    {        
        /// <summary>
        /// Copy of the constructor's collection; its Count sets the overall bar's range and is the
        /// offset used to decode progress reports.
        /// </summary>
        ObservableCollection<T_RubbingPhoto> rubbingPhotoes;
        VMRubbingPhotos rpvm = new VMRubbingPhotos();
        BackgroundWorker bgw = new BackgroundWorker();

        public ShowPhotoes(ObservableCollection<T_RubbingPhoto> ocl)
        {
            InitializeComponent();
            InitializeBackgroundWorker();
            lab_UploadState.Content = "";
            rubbingPhotoes = new ObservableCollection<T_RubbingPhoto>();
            foreach (T_RubbingPhoto x in ocl)
            {
                rubbingPhotoes.Add(x);
            }
            this.layoutRoot.DataContext = rubbingPhotoes;
            btn_start.IsEnabled = true;

            this.pro_UploadPhotoes.Maximum = rubbingPhotoes.Count;
            this.pro_UploadPhotoes.Minimum = 0;
        }
        private void InitializeBackgroundWorker()
        {
            // ReportProgress throws unless WorkerReportsProgress is true, and CancellationPending
            // can only be set when cancellation is supported.
            bgw.WorkerReportsProgress = true;
            bgw.WorkerSupportsCancellation = true;
            bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);
            bgw.ProgressChanged +=new ProgressChangedEventHandler(bgw_ProgressChanged);
            bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgw_RunWorkerCompleted);
        }

        /// <summary>
        /// Runs on the UI thread. An error shows the full exception text and leaves the done button
        /// as it was; a cancel shows the done button without the finished label. The done button
        /// takes the window's own visibility, which is Visible while it is shown.
        /// </summary>
        void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.ToString());
            }
            else if (e.Cancelled)
            {
                btn_completed.Visibility = this.Visibility;                
            }
            else
            {
                lab_UploadState.Content = "上传完成";
                btn_completed.Visibility = this.Visibility;
            }
            btn_start.IsEnabled = false;
        }

        void bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The container of the selected item is the row whose template progress bar receives
            // per-photo progress, so SelectedIndex must point at the photo being uploaded. The list
            // does not virtualize, so rows scrolled out of view have their containers too.
            ListBoxItem item = (ListBoxItem)(ltb_show.ItemContainerGenerator.ContainerFromItem(ltb_show.SelectedItem));
            // The first ContentPresenter under the row is the one that holds the item's data
            // template.
            ContentPresenter myContentPresenter = FindVisualChild<ContentPresenter>(item);
            DataTemplate myDataTemplate = myContentPresenter.ContentTemplate;
            ProgressBar pb = (ProgressBar)myDataTemplate.FindName("pgb_photo", myContentPresenter);//这里的pgb_photo就是模板中控件的名字
            // A report without state is a per-photo step; one that carries the finished record
            // encodes its index offset by the count, e.g. with 5 photos a report of 7 means 3
            // photos done.
            if (e.UserState != null)
            {
                // The new index equals the number of photos done, so the selection moves to the
                // next photo, whose row then receives the step reports.
                ltb_show.SelectedIndex = e.ProgressPercentage - rubbingPhotoes.Count + 1;
                pro_UploadPhotoes.Value = e.ProgressPercentage - rubbingPhotoes.Count + 1;
                lab_UploadPercentage.Content = (e.ProgressPercentage - rubbingPhotoes.Count + 1).ToString() + "/" + rubbingPhotoes.Count.ToString();
            }
            else 
            {
                // A step report's value goes straight into the selected row's own bar.
                pb.Value = e.ProgressPercentage;
            }
        }

        //递归寻找可视化树中的子节点
        private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem) return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child); if (childOfChild != null) return childOfChild;   
                }
            } return null;
        }

        /// <summary>
        /// Runs on a thread-pool thread and uploads in order; the worker and e are passed along so
        /// each call can report progress or mark the run cancelled.
        /// </summary>
        void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            for (int i = 0; i < rubbingPhotoes.Count; i++)
            {
                rpvm.UploadPhoto(rubbingPhotoes[i],i,rubbingPhotoes.Count,worker,e);
            }
           
        }

        private void btn_start_Click(object sender, RoutedEventArgs e)
        {          
            // Selecting the first row before starting makes it the row that receives the first
            // photo's step reports.
            ltb_show.SelectedIndex = 0;
            pro_UploadPhotoes.Visibility = this.Visibility;
            // Disabling start stops a second RunWorkerAsync while the worker is busy, which would
            // throw InvalidOperationException.
            btn_start.IsEnabled = false;
            lab_UploadState.Content = "已上传";
            bgw.RunWorkerAsync();
        }

        private void btn_completed_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }        
    }
}
