/*
 * ICommand implementations that wrap delegates for page bindings. The base class keeps the
 * dispatcher of the thread that created the command, and RaiseCanExecuteChanged posts itself back
 * to that dispatcher when called from another thread, so handlers run on the creating thread. The
 * ICommand members are implemented explicitly and forward to protected abstract methods, which
 * each subclass fills in. The generic version converts the binding parameter to T before calling
 * its delegates.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace GarraRia.Mvvm
{
    /// <summary>Base of the commands the pages bind to.</summary>
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly Dispatcher _dispatcher;

        protected DelegateCommandBase()
        {
            // Dispatcher.CurrentDispatcher belongs to the constructing thread, so a command should
            // be created on the UI thread for the marshalling to reach it.
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        protected abstract bool CanExecute(object parameter);
        protected abstract void Execute(object parameter);

        public event EventHandler CanExecuteChanged;

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);
        void ICommand.Execute(object parameter) => Execute(parameter);

        /// <summary>Safe to call from any thread: off the creating thread the event is raised through its dispatcher.</summary>
        public void RaiseCanExecuteChanged()
        {
            if (_dispatcher != null && !_dispatcher.CheckAccess())
            {
                // BeginInvoke is asynchronous: off the creating thread the event fires later,
                // after this method has returned.
                _dispatcher.BeginInvoke(new Action(RaiseCanExecuteChanged));
                return;
            }
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Without a canExecute delegate the command is always enabled.
        /// </summary>
        protected override bool CanExecute(object parameter) => _canExecute == null || _canExecute();
        protected override void Execute(object parameter) => _execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        protected override bool CanExecute(object parameter) => _canExecute == null || _canExecute(Cast(parameter));
        protected override void Execute(object parameter) => _execute(Cast(parameter));

        /// <summary>
        /// Example with T = int: 5 is returned as is, "5" becomes 5 through ChangeType, and "abc"
        /// or null both give 0. A failed conversion therefore reaches the delegates as default
        /// rather than throwing.
        /// </summary>
        private static T Cast(object parameter)
        {
            if (parameter is T typed) return typed;
            if (parameter == null) return default;
            try { return (T)Convert.ChangeType(parameter, typeof(T)); }
            catch { return default; }
        }
    }
}
