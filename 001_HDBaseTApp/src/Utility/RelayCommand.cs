/*
 * ICommand that runs a stored parameterless Action. CanExecute always returns true and the
 * parameter is ignored, so bound controls stay enabled.
 */
using System;
using System.Windows.Input;

namespace Utility
{
    public class RelayCommand : ICommand
    {
        Action m_Action;

        public event EventHandler CanExecuteChanged = (sender, e) => { };

        public RelayCommand(Action action)
        {
            m_Action = action;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            m_Action();
        }
    }
}
