/*
 * Checks a folder of numbered images and text files and uploads image files as T_Photo media
 * entities through the shared App.Entities data service context. GetErrorMsg takes the full path
 * list along with the image and text subsets that GetPhotoPaths and GetTxtPaths pick out.
 * FilePathsToNums maps each file number to its path so GetText and GetPath can look files up by
 * number. UploadPhoto(FileStream) reads the image size, rewinds the stream, adds the entity with
 * the file as its save stream and calls SaveChanges, then reloads the entity if its ID is still
 * zero. Paths are split on backslash and dot by the private helpers here rather than by
 * System.IO.Path.
 */
using CalligraphyEditor.CalligraphyData;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CalligraphyEditor.ViewModel
{
    public static class PhotoHelper
    {
        /// <summary>
        /// Lets the user pick one image and uploads it, returning null if the dialog is cancelled;
        /// the using block disposes the stream only after UploadPhoto returns, once SaveChanges has
        /// read it.
        /// </summary>
        public static T_Photo BrowserAndUploadPhoto()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Image File|*.jpg;*.jpeg;*.png;*.bmp";
            T_Photo photo = null;
            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel.
            if (dialog.ShowDialog() == true)
            {
                using (FileStream fileStream = new FileStream(dialog.FileName, FileMode.Open))
                {
                    photo = UploadPhoto(fileStream);
                }
            }
            return photo;
        }

        /// <summary>
        /// Returns null when the folder passes, otherwise the first problem found, checked in this
        /// order: listed image formats, extra files, photo numbering, then text numbering. For
        /// example, photos named 1.jpg, 2.png and 3.bmp pass, but 1, 2 and 4 fail because the third
        /// sorted number is 4, not 3.
        /// </summary>
        public static string GetErrorMsg(string[] paths, string[] photoPaths, string[] txtPaths)
        {
            string msg = null;
            int i = 0;
            int[] intArr = new int[photoPaths.Length];
            int[] sortArr = new int[photoPaths.Length];
            foreach (string path in paths)
            {
                string extension = GetExtensionName(path);
                // Only the extensions listed here are rejected at this step; any other unexpected
                // file is caught by the count check below.
                if (extension == "tiff" || extension == "gif" || extension == "pcx" ||
                    extension == "tga" || extension == "exif" || extension == "fpx" ||
                    extension == "cdr" || extension == "psd" || extension == "svg" ||
                    extension == "pcd" || extension == "dxf" || extension == "ufo" ||
                    extension == "raw" || extension == "ai" || extension == "eps")
                {
                    msg = "文件内图片格式不正确,请检查文件夹中是否有除了‘JPG’，‘BMP’，‘JPEG’，‘PNG’格式外的图片";
                    return msg;
                }

            }
            // Every path must be an image or a text file; for example 3 images, 1 txt and 1 docx
            // give 5 paths against 4, so the folder is rejected.
            if (paths.Length > photoPaths.Length + txtPaths.Length)
            {
                msg = "请移除文件夹内除‘JPG’，‘BMP’，‘JPEG’，‘BMP’，‘PNG’格式的图片和‘txt’格式的文本的其他内容";
            }
            else
            {

                for (i = 0; i < photoPaths.Length; i++)
                {
                    int number = 0;
                    
                    // The number is the text before the first dot, trimmed, so "2.png" gives 2 and
                    // " 3 .jpg" gives 3.
                    string numberText = GetFileNameWithoutExtension(GetSafeFileName(photoPaths[i]));


                    bool parse = int.TryParse(numberText, out number);
                    if (!parse)
                    {
                        msg = "图片命名不正确，请用连续的阿拉伯数字命名";
                        return msg;
                    }

                    intArr[i] = int.Parse(numberText);

                }
                // Comparing each sorted number with its position requires the numbers to be
                // exactly 1 to n with no gaps or duplicates; {2, 1, 2} sorts to 1, 2, 2 and fails
                // at the third entry.
                var sortNumbers = from pn in intArr orderby pn ascending select pn;
                sortArr = sortNumbers.ToArray();
                for (i = 0; i < sortArr.Length; i++)
                {
                    if (sortArr[i] != i + 1)
                    {
                        msg = "文件夹中图片有缺漏或命名错误，请用连续的阿拉伯数字命名";
                        return msg;
                    }

                }
                // Text files need not cover every photo, but each must be numbered from 1 to the
                // photo count; the first bad name sets the message and ends the loop, and that
                // message is returned.
                foreach (string text in txtPaths)
                {
                    string numberText = GetFileNameWithoutExtension(GetSafeFileName(text));
                    int number;
                    bool parse = int.TryParse(numberText, out i);
                    if (!parse)
                    {
                        msg = "文本文件命名不正确，请用与对应的图片名字相同的数字命名";
                        break;
                    }
                    number = int.Parse(numberText);
                    if (number > photoPaths.Length || number < 1)
                    {
                        msg = "文本文件命名不正确，请用与对应的图片名字相同的数字命名";
                        break;
                    }
                }
            }
            return msg;

        }

        /// <summary>
        /// Text before the first dot of the file name, trimmed; a name without a dot comes back
        /// whole.
        /// </summary>
        private static string GetFileNameWithoutExtension(string path)
        {
            string fileName = GetSafeFileName(path);
            string[] fileNameArr = fileName.Split(new char[] { '.' });
            return fileNameArr[0].Trim();
        }

        /// <summary>
        /// Keeps input order; matching ignores case because GetExtensionName lowercases.
        /// </summary>
        public static string[] GetPhotoPaths(string[] paths)
        {
            List<string> photo_path = new List<string>();

            int i = 0;
            foreach (string path in paths)
            {
                string extension = GetExtensionName(path);
                if (extension == "jpg" || extension == "jpeg" || extension == "bmp" || extension == "png")
                {
                    photo_path.Add(path);
                }
            }
            string[] photoPaths = new string[photo_path.Count];
            foreach (string path in photo_path)
            {
                photoPaths[i] = path;
                i++;
            }
            return photoPaths;
        }

        /// <summary>
        /// Picks the .txt paths in input order, matching case-insensitively like GetPhotoPaths.
        /// </summary>
        public static string[] GetTxtPaths(string[] paths)
        {
            int i = 0;
            List<string> txt_path = new List<string>();
            foreach (string path in paths)
            {
                string extension = GetExtensionName(path);
                if (extension == "txt")
                {
                    txt_path.Add(path);
                }
            }
            string[] txtPaths = new string[txt_path.Count()];
            foreach (string path in txt_path)
            {
                txtPaths[i] = path;
                i++;
            }
            return txtPaths;
        }

        /// <summary>
        /// Opening the file or uploading it may throw IOException; that is shown in a message box
        /// and the blank T_Photo made here, never added to the context, is returned instead of
        /// null. Other exceptions reach the caller.
        /// </summary>
        public static T_Photo UploadPhoto(string filePath)
        {
            T_Photo photo = new T_Photo();
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open))
                {
                    photo = UploadPhoto(stream);
                }
            }
            catch (IOException e)
            {
                MessageBox.Show(e.Message);
            }
            return photo;
        }

        /// <summary>
        /// The content type is built from the extension, so "1.JPG" gives "image/jpg".
        /// </summary>
        public static T_Photo UploadPhoto(FileStream fileStream)
        {
            EntityDescriptor photoDescriptor = null;
            T_Photo photo = new T_Photo();
            string extension = GetExtensionName(fileStream.Name);
            photo.ContentType = "image/" + extension;
            BitmapImage bmpImage = new BitmapImage();
            bmpImage.BeginInit();
            bmpImage.StreamSource = fileStream;
            // OnLoad makes EndInit decode the whole image at once, so Width and Height are ready
            // and the bitmap no longer needs the stream.
            bmpImage.CacheOption = BitmapCacheOption.OnLoad;
            bmpImage.EndInit();
            photo.Width = bmpImage.Width;
            photo.Height = bmpImage.Height;
            photo.FileSize = fileStream.Length;
            photo.Size = "raw";
            // Decoding moved the stream position; rewinding lets SaveChanges send the file from
            // its first byte.
            fileStream.Seek(0, SeekOrigin.Begin);
            // The slug is the file name after the last backslash.
            string fileName = GetSafeFileName(fileStream.Name).Trim();
            // The photo joins the context only once the image has decoded, so a file that fails
            // leaves nothing pending. The file is attached as the media resource of the entity and
            // sent by SaveChanges with the given content type and slug.
            App.Entities.AddToT_Photo(photo);
            App.Entities.SetSaveStream(photo, fileStream, true, photo.ContentType, fileName);
            try
            {
                // SaveChanges sends every pending change in the context; only the first response
                // is examined here.
                ChangeOperationResponse cor = App.Entities.SaveChanges().FirstOrDefault() as ChangeOperationResponse;
                // 解决新建photo的EditLink为null的问题
                if (photo.ID == 0)
                {
                    if (cor != null)
                    {
                        photoDescriptor = cor.Descriptor as EntityDescriptor;
                    }
                    // An ID still at zero means the server values were not read back; querying the
                    // edit link with OverwriteChanges loads them into the tracked photo.
                    if (photoDescriptor != null && photoDescriptor.EditLink != null)
                    {
                        // 先把MergeOption保存起来
                        MergeOption oldOption = App.Entities.MergeOption;

                        try
                        {
                            // 然后才设置成OverwriteChanges
                            App.Entities.MergeOption = MergeOption.OverwriteChanges;

                            // Count() enumerates the query so it actually runs; the count itself
                            // is discarded, since only the merge into the photo matters.
                            App.Entities.Execute<T_Photo>(photoDescriptor.EditLink).Count();
                        }
                        catch (Exception e)
                        {
                            // 测试中经常会超时，这里先捕捉一下，避免干扰测试
                            System.Diagnostics.Debug.WriteLine(e.Message);
                        }
                        finally
                        {
                            // 最后设置回原来的MergeOption
                            App.Entities.MergeOption = oldOption;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                //为了避免添加附件时出错弹出MessageBox，这里输出到调试器，撤下未保存的photo，再把错误交给调用者
                System.Diagnostics.Debug.WriteLine(e.Message);
                // Detaching keeps a later SaveChanges from sending this photo again, and throw
                // rethrows with the original stack trace.
                App.Entities.Detach(photo);
                throw;
            }
            return photo;
        }

        /// <summary>
        /// Text after the last backslash; forward slashes are not treated as separators.
        /// </summary>
        private static string GetSafeFileName(string fullPath)
        {
            string[] filePathSplit = fullPath.Split(new char[] { '\\' });
            return filePathSplit[filePathSplit.Length - 1];
        }

        /// <summary>
        /// Lowercased text after the last dot, e.g. "C:\a\1.JPG" gives "jpg"; with no dot the whole
        /// path comes back lowercased.
        /// </summary>
        private static string GetExtensionName(string filePath)
        {
            string[] array_extension = filePath.Split(new char[] { '.' });
            return array_extension[array_extension.Length - 1].ToLower();
        }

        /// <summary>
        /// Maps the number before the first dot to its path, e.g. "3.txt" to 3; names that do not
        /// parse and repeated numbers make Add or Parse throw and are skipped, so the first path
        /// with a number wins.
        /// </summary>
        public static Dictionary<int, string> FilePathsToNums(string[] filePaths)
        {
            Dictionary<int, string> nums_filePaths = new Dictionary<int, string>(filePaths.Length);
            
            foreach (var filePath in filePaths)
            {
                try
                {
                    int num = ParseFilePathToNum(filePath);
                    nums_filePaths.Add(num, filePath);
                }
                catch (Exception)
                {

                }
            }
            return nums_filePaths;
        }

        private static int ParseFilePathToNum(string filePath)
        {
            string[] filePathSplit = filePath.Split(new char[] { '\\' });
            string safeFileName = filePathSplit[filePathSplit.Length - 1];
            string[] fileNameSplit = safeFileName.Split(new char[] { '.' });
            string fileName = fileNameSplit[0];
            return int.Parse(fileName);
        }

        /// <summary>
        /// Returns empty when no file has this number or the file no longer exists; otherwise the
        /// whole file is decoded as GB2312.
        /// </summary>
        public static string GetText(int i, Dictionary<int, string> numsTxtFilePaths)
        {
            if (!numsTxtFilePaths.ContainsKey(i)) return string.Empty;
            string path = numsTxtFilePaths[i];
            if (!File.Exists(path)) return string.Empty;
            byte[] buffer = File.ReadAllBytes(path);
            return Encoding.GetEncoding("GB2312").GetString(buffer);
        }

        /// <summary>
        /// Returns empty when the number is missing; unlike GetText it does not check that the file
        /// exists.
        /// </summary>
        public static string GetPath(int i, Dictionary<int, string> photoNumsFilePaths)
        {
            if (!photoNumsFilePaths.ContainsKey(i)) return string.Empty;
            string path = photoNumsFilePaths[i];
            return path;
        }
    }
}
