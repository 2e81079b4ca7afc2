using ClipboardElrato.Core.Support;
using ClipboardElrato.App.Localization;

namespace ClipboardElrato.App.ViewModels;

/// <summary>
/// 상황판의 새 버전 한 줄에 쓸 글을 정한다. 상태를 쥐지 않는 함수들이다.
/// </summary>
public static class PanelUpdateRow
{
    /// <summary>지금 새 버전을 받아 설치하는 길로 가도 되는지. 받을 꾸러미가 있어야 한다.</summary>
    public static bool Installs(UpdateResult update, UpdateStep step, bool canInstall) =>
        update is { State: UpdateState.Available, Package: not null } && canInstall && step != UpdateStep.Failed;

    /// <summary>한 줄에 드러낼 글과 ToolTip.</summary>
    /// <returns>두 번째 항목이 ToolTip, 첫 번째가 Content.</returns>
    public static (string caption, string toolTip) Describe(
        UpdateResult update, UpdateStep step, bool checking, bool asked, bool canInstall)
    {
        // Installing needs an Available result with a package, permission to install, and no
        // earlier failure. Otherwise the row opens the download page.
        bool installs = Installs(update, step, canInstall);
        // A version appears in the caption only when an update is Available and carries a version.
        // Otherwise the caption offers a check.
        var caption = update?.State == UpdateState.Available && update.Version is { } version
            ? Text(installs ? "새 버전 {0} 설치" : "새 버전 {0} 받기", version)
            : Text("업데이트 확인");

        // Checking takes precedence over the step, and the step takes precedence over the result.
        // Until the user has asked, no result is described.
        var tip = checking ? Text("확인하는 중…")
            : step switch
            {
                UpdateStep.Downloading => Text("내려받는 중…"),
                UpdateStep.Installing => Text("설치합니다. 앱이 잠시 닫혔다가 다시 열립니다"),
                UpdateStep.Failed => Text("자동으로 설치하지 못했습니다. 누르면 받는 곳을 엽니다"),
                _ when !asked => Text("새 버전이 있는지 확인합니다"),
                _ => update.State switch
                {
                    UpdateState.NotConfigured => Text("업데이트 확인 주소가 설정되지 않았습니다"),
                    UpdateState.UpToDate => Text("최신 버전입니다"),
                    UpdateState.Available => installs ? Text("누르면 설치하고 앱을 다시 켭니다") : Text("누르면 받는 곳을 엽니다"),
                    _ => Text("확인하지 못했습니다. 다시 눌러 주세요"),
                },
            };
        // The caption comes first and the tooltip second, matching the returned tuple.
        return (caption, tip);
    }

    /// <summary>한글 원문을 지금 언어의 말로 옮긴다.</summary>
    /// <param name="korean">한글 원문(키).</param>
    /// <returns>번역문.</returns>
    private static string Text(string korean) => Strings.Instance.Text(korean);

    /// <summary>한글 원문을 지금 언어의 말로 옮기고 값을 끼워 넣는다.</summary>
    /// <param name="korean">한글 원문(키).</param>
    /// <param name="values">끼울 값들.</param>
    /// <returns>번역문.</returns>
    private static string Text(string korean, params object?[] values) => Strings.Instance.Format(korean, values);
}
