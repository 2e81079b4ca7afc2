using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ClipboardElrato.App;

/// <summary>참이면 숨기고 거짓이면 보인다. 화면을 번갈아 보일 때 쓴다.</summary>
public sealed class BoolToVisibilityInverseConverter : IValueConverter
{
    /// <summary>값을 표시 여부로 바꾼다.</summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>표시 여부를 값으로 되돌린다.</summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility visibility && visibility == Visibility.Collapsed;
}
