/*
 * Bindable checkbox entry holding a label, any Tag object and a selected flag. Each setter raises
 * PropertyChanged through the ViewModel base only on a real change.
 */
using System.Windows;

namespace Utility
{
    public class CheckBoxItem : ViewModel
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
                // Tag is compared by reference, so an equal but distinct object still counts as a
                // change.
                if (m_objTag == value) return;
                m_objTag = value;
                OnPropertyChanged("Tag");
            }
        }

        private bool m_bIsSelected;
        public bool IsSelected
        {
            get { return m_bIsSelected; }
            set
            {
                if (m_bIsSelected == value) return;
                m_bIsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
    }
}
