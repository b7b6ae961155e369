// Stand-in for GalaSoft MvvmLight (not served by any registry): only the members CydeTro calls.
using System;
using System.Windows.Input;

namespace GalaSoft.MvvmLight.Command
{
    /// <summary>ICommand over delegates.</summary>
    public class RelayCommand : ICommand
    {
        readonly Action execute;
        readonly Func<bool> canExecute;

        public RelayCommand(Action execute, bool keepTargetAlive = false) : this(execute, null, keepTargetAlive) { }

        public RelayCommand(Action execute, Func<bool> canExecute, bool keepTargetAlive = false)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public virtual event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute == null || canExecute();

        public virtual void Execute(object parameter)
        {
            if (CanExecute(parameter)) execute();
        }
    }

    /// <summary>ICommand over delegates taking a parameter of type T.</summary>
    public class RelayCommand<T> : ICommand
    {
        readonly Action<T> execute;
        readonly Func<T, bool> canExecute;

        public RelayCommand(Action<T> execute, bool keepTargetAlive = false) : this(execute, null, keepTargetAlive) { }

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute, bool keepTargetAlive = false)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public virtual event EventHandler CanExecuteChanged;

        static T Convert(object parameter) => parameter == null ? default(T) : (T)parameter;

        public bool CanExecute(object parameter) => canExecute == null || canExecute(Convert(parameter));

        public virtual void Execute(object parameter)
        {
            if (CanExecute(parameter)) execute(Convert(parameter));
        }
    }
}

namespace GalaSoft.MvvmLight.CommandWpf
{
    /// <summary>Like Command.RelayCommand, but CanExecuteChanged also follows WPF's CommandManager.RequerySuggested.</summary>
    public class RelayCommand : Command.RelayCommand
    {
        public RelayCommand(Action execute, bool keepTargetAlive = false) : base(execute, keepTargetAlive) { }
        public RelayCommand(Action execute, Func<bool> canExecute, bool keepTargetAlive = false) : base(execute, canExecute, keepTargetAlive) { }

        public override event EventHandler CanExecuteChanged
        {
            add { base.CanExecuteChanged += value; CommandManager.RequerySuggested += value; }
            remove { base.CanExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
        }
    }

    /// <summary>Like Command.RelayCommand&lt;T&gt;, but CanExecuteChanged also follows CommandManager.RequerySuggested.</summary>
    public class RelayCommand<T> : Command.RelayCommand<T>
    {
        public RelayCommand(Action<T> execute, bool keepTargetAlive = false) : base(execute, keepTargetAlive) { }
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute, bool keepTargetAlive = false) : base(execute, canExecute, keepTargetAlive) { }

        public override event EventHandler CanExecuteChanged
        {
            add { base.CanExecuteChanged += value; CommandManager.RequerySuggested += value; }
            remove { base.CanExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
        }
    }
}
