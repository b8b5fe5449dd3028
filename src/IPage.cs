using System;

namespace CalligraphyEditor
{
    /// <summary>
    /// A page that the main window shows in its frame and whose commands it calls.
    /// </summary>
    public interface IPage
    {
        bool Editable { get; }

        string Path { get; }

        void Add();

        void Delete();

        void Save();

        event EventHandler<NavigateToPageEventArgs> NavigateToPage;
    }

    public class NavigateToPageEventArgs : EventArgs
    {
    }
}
