/*
 * xUnit tests of PhotoHelper's folder checks. Folder turns a space-separated list of names into
 * Windows-style paths in one folder. ErrorMsg passes that listing to GetErrorMsg together with the
 * photo and text paths picked from it, so null means the folder passes. The last test writes a
 * real text file to a temporary folder to check reading text and looking up paths by number.
 */
using CalligraphyEditor.ViewModel;
using System.IO;
using System.Linq;
using Xunit;

namespace CalligraphyEditor.Tests
{
    /// <summary>
    /// PhotoHelper's folder rules, on Windows-style paths as Directory.GetFiles gives them there.
    /// </summary>
    public class PhotoHelperTests
    {
        private static string[] Folder(string names)
        {
            // For example, "1.jpg 2.txt" gives C:\拓本\1.jpg and C:\拓本\2.txt, so names cannot
            // contain spaces.
            return names.Split(' ').Select(n => @"C:\拓本\" + n).ToArray();
        }

        private static string ErrorMsg(string names)
        {
            string[] paths = Folder(names);
            return PhotoHelper.GetErrorMsg(paths, PhotoHelper.GetPhotoPaths(paths), PhotoHelper.GetTxtPaths(paths));
        }

        [Fact]
        public void GoodFolderHasNoError()
        {
            // Mixed extension case, four image formats, photos listed out of order and text files
            // for only some numbers all pass.
            Assert.Null(ErrorMsg("2.JPG 1.png 3.jpeg 4.bmp 1.txt 4.txt"));
        }

        /// <summary>
        /// Each row breaks one rule: a gif, a .doc, a non-numeric name, a gap from 1 to 3, two
        /// photos sharing number 1 in different formats, and a text file with no photo of its
        /// number.
        /// </summary>
        [Theory]
        [InlineData("1.jpg 2.gif", "文件内图片格式不正确,请检查文件夹中是否有除了‘JPG’，‘BMP’，‘JPEG’，‘PNG’格式外的图片")]
        [InlineData("1.jpg 1.doc", "请移除文件夹内除‘JPG’，‘BMP’，‘JPEG’，‘BMP’，‘PNG’格式的图片和‘txt’格式的文本的其他内容")]
        [InlineData("1.jpg 2a.jpg", "图片命名不正确，请用连续的阿拉伯数字命名")]
        [InlineData("1.jpg 3.jpg", "文件夹中图片有缺漏或命名错误，请用连续的阿拉伯数字命名")]
        [InlineData("1.jpg 1.png", "文件夹中图片有缺漏或命名错误，请用连续的阿拉伯数字命名")]
        [InlineData("1.jpg 2.jpg 3.txt", "文本文件命名不正确，请用与对应的图片名字相同的数字命名")]
        public void EachRuleGivesItsMessage(string names, string msg)
        {
            Assert.Equal(msg, ErrorMsg(names));
        }

        [Fact]
        public void PhotoAndTxtPathsSortOneListing()
        {
            // One listing is split in two: the photo list keeps listing order and extension case,
            // and 说明.doc goes into neither list.
            string[] paths = Folder("1.JPG 2.txt 3.bmp 说明.doc");
            Assert.Equal(Folder("1.JPG 3.bmp"), PhotoHelper.GetPhotoPaths(paths));
            Assert.Equal(Folder("2.txt"), PhotoHelper.GetTxtPaths(paths));
        }

        [Fact]
        public void NumberedFilesGiveTextAndPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                // "碑帖" in GB2312.
                File.WriteAllBytes(Path.Combine(dir, "1.txt"), new byte[] { 0xB1, 0xAE, 0xCC, 0xFB });
                string windowsDir = dir.Replace('/', '\\');
                // 说明.txt has no numeric name, so it is left out and the only key is 1.
                var txtDic = PhotoHelper.FilePathsToNums(new[] { windowsDir + @"\1.txt", windowsDir + @"\说明.txt" });
                var photoDic = PhotoHelper.FilePathsToNums(new[] { windowsDir + @"\1.jpg" });

                Assert.Equal(new[] { 1 }, txtDic.Keys);
                Assert.Equal("碑帖", PhotoHelper.GetText(1, txtDic));
                // A number with no file gives an empty string, not null, from both GetText and
                // GetPath.
                Assert.Equal(string.Empty, PhotoHelper.GetText(2, txtDic));
                Assert.Equal(windowsDir + @"\1.jpg", PhotoHelper.GetPath(1, photoDic));
                Assert.Equal(string.Empty, PhotoHelper.GetPath(2, photoDic));
            }
            finally
            {
                // The recursive delete runs in finally, so the temporary folder is removed even
                // when an assertion fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
