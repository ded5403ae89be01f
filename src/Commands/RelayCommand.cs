/*
 * Wraps a parameterless Action as a WPF ICommand: CanExecute always returns true, Execute ignores
 * its parameter, and CanExecuteChanged is never raised here, so bound buttons stay enabled.
 */
using System;

namespace BaselineSolver.Commands
{
    /// <summary>
    /// ICommandの簡易実装
    /// シンプルなアクションをWPFのButtonにバインドするために使用
    /// </summary>
    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute.Invoke();
        }

        public event EventHandler CanExecuteChanged;
    }
}
