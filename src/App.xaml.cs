using CalligraphyEditor.CalligraphyData;
using System;
using System.Configuration;
using System.Windows;

namespace CalligraphyEditor
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The one context of the program, on the service address that App.config names.
        /// </summary>
        public static readonly CalligraphyEntities Entities =
            new CalligraphyEntities(new Uri(ConfigurationManager.AppSettings["ServiceUri"]));
    }
}
