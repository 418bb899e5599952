using System;
using System.Windows.Input;

namespace Obdera.Common
{
    /// <summary>
    /// A command that always can execute and runs the given action.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;

        public RelayCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            this.execute();
        }
    }

    /// <summary>
    /// A command that passes its parameter, cast to T, to the given action.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;

        public RelayCommand(Action<T> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            this.execute((T)parameter);
        }
    }
}
