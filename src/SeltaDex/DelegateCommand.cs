namespace SeltaDex
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command that runs an action with the command parameter.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;

        public DelegateCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => this.execute(parameter);
    }
}
