using System.Windows.Input;

namespace ClipboardElrato.App.ViewModels;

/// <summary>단추를 누르면 하는 일. 화면과 묶인다.</summary>
public sealed class RelayCommand : ICommand
{
    /// <summary>실제로 하는 일.</summary>
    private readonly Action execute;

    /// <summary>지금 할 수 있는지 묻는 일. 없으면 언제나 참.</summary>
    private readonly Func<bool>? canExecute;

    /// <summary>필요한 재료를 쥐어 둔다.</summary>
    /// <param name="execute">실제로 하는 일.</param>
    /// <param name="canExecute">지금 할 수 있는지 묻는 일. 없으면 언제나 참.</param>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // CanExecuteChanged is not tied to CommandManager. Bound controls re-query only when
        // RaiseCanExecuteChanged is called.
        this.execute = execute;
        this.canExecute = canExecute;
    }

    /// <summary>가능 여부가 바뀌었음을 알린다.</summary>
    public event EventHandler? CanExecuteChanged;

    /// <summary>지금 할 수 있는지.</summary>
    /// <param name="parameter">이벤트 인수.</param>
    /// <returns>할 수 있으면 참.</returns>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    /// <summary>정해진 일을 한다.</summary>
    /// <param name="parameter">이벤트 인수.</param>
    public void Execute(object? parameter) => execute();

    /// <summary>가능 여부가 바뀌었음을 화면에 알린다.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
