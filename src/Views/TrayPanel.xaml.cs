using System.Windows;
using System.Windows.Input;
using ClipboardElrato.App.ViewModels;

namespace ClipboardElrato.App.Views;

/// <summary>
/// 트레이 아이콘을 누르면 그리는 상황판. 연결 창과 설정, 파일 보내기, 끝내기로 가는 단추를 둔다.
/// 다른 곳을 누르면 숨는다.
/// </summary>
public partial class TrayPanel : Window
{
    /// <summary>작업 영역 모서리와의 거리.</summary>
    private const int EdgeMargin = 2;

    /// <summary>상황판을 그리는 상태.</summary>
    private readonly ShellViewModel _model;

    /// <summary>뷰 모델을 묶어 만든다.</summary>
    /// <param name="model">상황판을 그리는 상태.</param>
    public TrayPanel(ShellViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;

        // 밖을 누르면 닫힌다.
        Deactivated += (_, _) => Hide();
    }

    /// <summary>연결 창을 열 것을 알린다. 참이면 설정 탭으로 연다.</summary>
    public event EventHandler<bool>? OpenWindowRequested;

    /// <summary>모니터 전체가 아니라 작업 표시줄을 뺀 안쪽 넓이 안에서, 작업 표시줄 모서리 가까이에 둔다.</summary>
    public void ShowNearTray()
    {
        // Show and UpdateLayout must come first. ActualWidth and ActualHeight are 0 until the
        // first layout, which would push the panel past the corner.
        Show();
        UpdateLayout();
        var workArea = SystemParameters.WorkArea;
        // For example, a right edge of 1920 and an ActualWidth of 300 give Left 1618.
        Left = workArea.Right - ActualWidth - EdgeMargin;
        Top = workArea.Bottom - ActualHeight - EdgeMargin;
        // Activation is what later lets a click elsewhere raise Deactivated and hide the panel.
        Activate();
    }

    /// <summary>창 열기 단추.</summary>
    /// <param name="sender">보낸 이.</param>
    /// <param name="e">이벤트 정보.</param>
    private void OnOpenWindow(object sender, RoutedEventArgs e)
    {
        // The panel is hidden before the request, so it does not stay above the window it opens.
        Hide();
        OpenWindowRequested?.Invoke(this, false);
    }

    /// <summary>설정 단추.</summary>
    /// <param name="sender">보낸 이.</param>
    /// <param name="e">이벤트 정보.</param>
    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        Hide();
        OpenWindowRequested?.Invoke(this, true);
    }

    /// <summary>짝 맺은 기기로 보낼 파일을 고른다.</summary>
    /// <param name="sender">보낸 이.</param>
    /// <param name="e">이벤트 정보.</param>
    private void OnSendFiles(object sender, RoutedEventArgs e)
    {
        // The panel hides before the dialog opens. The dialog is shown without an owner.
        Hide();
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog() == true && dialog.FileNames.Length > 0)
        {
            // This call is not awaited. Progress and failures are left to the model.
            _ = _model.ChosenFilesAsync(dialog.FileNames);
        }
    }

    /// <summary>Esc 로 상황판을 숨긴다.</summary>
    /// <param name="e">일어난 키.</param>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Hide(); e.Handled = true; return; }
        base.OnKeyDown(e);
    }

    /// <summary>이 화면에서 앱을 끝낸다.</summary>
    /// <param name="sender">보낸 이.</param>
    /// <param name="e">이벤트 정보.</param>
    private void OnQuit(object sender, RoutedEventArgs e) => Application.Current.Shutdown();
}
