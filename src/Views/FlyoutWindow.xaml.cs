using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClipboardElrato.App.ViewModels;

namespace ClipboardElrato.App.Views;

/// <summary>
/// 트레이에서 여는 연결·설정 창. 작업 영역 오른쪽 아래 모서리 가까이 뜬다.
/// </summary>
public partial class FlyoutWindow : Window
{
    /// <summary>트레이 옆에서 떨어진 거리.</summary>
    private const int EdgeMargin = 12;

    /// <summary>뷰 모델을 묶어 만든다.</summary>
    /// <param name="model">창이 그리는 상태.</param>
    public FlyoutWindow(ShellViewModel model)
    {
        InitializeComponent();
        DataContext = model;
    }

    /// <summary>작업 영역 오른쪽 아래 모서리 가까이 띄운다.</summary>
    public void ShowNearTray()
    {
        var workArea = SystemParameters.WorkArea;
        // The position comes from the declared Width and Height, with a 12 px gap: a work area
        // right edge of 1920 and a width of 360 give Left 1548.
        Left = workArea.Right - Width - EdgeMargin;
        Top = workArea.Bottom - Height - EdgeMargin;
        Show();
        // The window is activated and focused so that Esc works at once.
        Activate();
        Focus();
    }

    /// <summary>보이면 숨기고, 아니면 띄운다.</summary>
    public void Toggle()
    {
        if (IsVisible)
        {
            // The window is hidden, not closed, so the same instance is shown again next time.
            Hide();
            return;
        }

        ShowNearTray();
    }

    /// <summary>머리띠를 잡아 끌어 창을 옮긴다.</summary>
    /// <param name="sender">보낸 이.</param>
    /// <param name="e">누른 버튼 정보.</param>
    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove is called only while the left button is down, since it throws otherwise.
            DragMove();
        }
    }

    /// <summary>닫으면 치운다 — 트레이에 사는 앱이지 창을 끄는 앱이 아니다.</summary>
    /// <param name="sender">보낸 이.</param>
    /// <param name="e">이벤트 정보.</param>
    private void OnClose(object sender, RoutedEventArgs e) => Hide();

    /// <summary>Esc 로 창을 숨긴다.</summary>
    /// <param name="e">일어난 키.</param>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Hide();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>이 창에서 앱을 끝낸다.</summary>
    /// <param name="sender">보낸 이.</param>
    /// <param name="e">이벤트 정보.</param>
    private void OnQuit(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
}
