/*
 * Holds the current page index and page count for a paging view. Every assignment raises
 * PropertyChanged, even when the value is unchanged, so bound UI refreshes each time a setter
 * runs.
 */
using System.ComponentModel;

namespace EInvVat.Controls.Models
{
    public class PagingViewModel : INotifyPropertyChanged
    {
        private int _pageIndex;
        private int _numberOfPages;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so a subscriber that detaches between the
            // null check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public int PageIndex
        {
            get { return _pageIndex; }
            set
            {
                _pageIndex = value;
                OnPropertyChanged("PageIndex");
            }
        }
        
        public int NumberOfPages
        {
            get { return _numberOfPages; }
            set
            {
                _numberOfPages = value;
                OnPropertyChanged("NumberOfPages");
            }
        }
        

    }
}
