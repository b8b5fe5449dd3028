/*
 * Loads every dynasty and style row from the shared App.Entities context and exposes them as
 * static collections for binding.
 */
#region

#region

// ReSharper disable RedundantUsingDirective

using System.Collections.ObjectModel;
using System.Linq;
using CalligraphyEditor.CalligraphyData;

#endregion

// ReSharper restore RedundantUsingDirective

#endregion

namespace CalligraphyEditor.ViewModel
{
    internal static class VMBaseData
    {
        private static ObservableCollection<T_Dynast> _dynast;
        private static ObservableCollection<T_Style> _style;

        /// <summary>
        /// A static constructor runs once, when the class is first used, so each table is queried a
        /// single time; rows added to the tables later do not appear here unless code adds them to
        /// these collections.
        /// </summary>
        static VMBaseData()
        {
            _dynast = new ObservableCollection<T_Dynast>(from s in App.Entities.T_Dynast select s);
            _style = new ObservableCollection<T_Style>(from s in App.Entities.T_Style select s);
        }

        public static ObservableCollection<T_Dynast> Dynast
        {
            get { return _dynast; }
        }

        public static ObservableCollection<T_Style> Style
        {
            get { return _style; }
        }
    }
}
