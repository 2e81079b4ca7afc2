using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClipboardElrato.App.ViewModels;

/// <summary>
/// 화면이 보고 있는 상태를 적어 두는 부모. <see cref="Set{T}"/>로 값을 바꾸면 화면에 알린다.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    /// <summary>그릇이 달라졌음을 알리는 표지.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>적혀 있는 값을 다른 값으로 바꾼다. 같으면 아무 것도 알리지 않는다.</summary>
    /// <typeparam name="T">값의 자리.</typeparam>
    /// <param name="field">고칠 자리.</param>
    /// <param name="value">적을 값.</param>
    /// <param name="name">알릴 이름. 생략하면 호출한 속성의 이름을 쓴다.</param>
    /// <returns>실제로 바뀌었으면 참.</returns>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // The default comparer is used, so reference types without their own Equals compare by
        // identity.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // The field is written before the event is raised, so handlers read the new value.
        Raise(name);
        return true;
    }

    /// <summary>이름에 적힌 속성이 바뀌었음을 알린다.</summary>
    /// <param name="name">그릇의 이름. 생략하면 지금 호출된 자리의 이름을 쓴다.</param>
    protected void Raise([CallerMemberName] string? name = null)
    {
        // A null name tells WPF bindings that every property changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
