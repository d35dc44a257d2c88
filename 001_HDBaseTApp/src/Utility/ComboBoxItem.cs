/*
 * Bindable combo-box entry with a display string and any Tag object, raising PropertyChanged
 * through the ViewModel base only when a value changes. Tag is compared by reference.
 */
namespace Utility
{
    public class ComboBoxItem : ViewModel
    {
        private string m_strContent = string.Empty;
        public string Content
        {
            get { return m_strContent; }
            set
            {
                if (m_strContent == value) return;
                m_strContent = value;
                OnPropertyChanged("Content");
            }
        }

        private object m_objTag;
        public object Tag
        {
            get { return m_objTag; }
            set
            {
                if (m_objTag == value) return;
                m_objTag = value;
                OnPropertyChanged("Tag");
            }
        }
    }
}
