using System.Windows.Input;

namespace ClipboardElrato.App.ViewModels;

/// <summary>
/// 화면을 멈추지 않고 오래 걸리는 일을 한다. 하는 동안은 다시 누를 수 없다.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    /// <summary>실제로 하는 일.</summary>
    private readonly Func<Task> execute;

    /// <summary>지금 할 수 있는지 묻는 일. 없으면 언제나 참.</summary>
    private readonly Func<bool>? canExecute;

    /// <summary>하고 있는지. 하는 동안은 다시 누를 수 없다.</summary>
    private bool running;

    /// <summary>필요한 재료를 쥐어 둔다.</summary>
    /// <param name="execute">실제로 하는 일.</param>
    /// <param name="canExecute">지금 할 수 있는지 묻는 일. 없으면 언제나 참.</param>
    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    /// <summary>가능 여부가 바뀌었음을 알린다.</summary>
    public event EventHandler? CanExecuteChanged;

    /// <summary>지금 할 수 있는지.</summary>
    /// <param name="parameter">이벤트 인수.</param>
    /// <returns>할 수 있으면 참.</returns>
    public bool CanExecute(object? parameter) => !running && (canExecute?.Invoke() ?? true);

    /// <summary>정해진 일을 한다.</summary>
    /// <param name="parameter">이벤트 인수.</param>
    public async void Execute(object? parameter)
    {
        // Execute can be called directly, bypassing a disabled button, so the check is repeated
        // here.
        if (!CanExecute(parameter)) return;

        // The flag is set before the first await, so a second click on the UI thread already sees
        // the command as busy.
        running = true;
        RaiseCanExecuteChanged();
        try
        {
            // If execute throws, the finally block still clears the flag. The exception then
            // leaves this async void method on the dispatcher.
            await execute();
        }
        finally
        {
            running = false;
            RaiseCanExecuteChanged();
        }
    }

    /// <summary>가능 여부가 바뀌었음을 화면에 알린다.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
