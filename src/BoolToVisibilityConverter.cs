using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ClipboardElrato.App;

/// <summary>참이면 보이고 거짓이면 숨긴다.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>값을 표시 여부로 바꾼다.</summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>표시 여부를 값으로 되돌린다.</summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility visibility && visibility == Visibility.Visible;
}
