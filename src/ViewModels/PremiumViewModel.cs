using System;
using ClipboardElrato.App.Localization;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App.ViewModels;

/// The "Plans" page: the phone's plan, the price, and a way to the purchase page.
public sealed class PremiumViewModel : Observable
{
    private readonly Action<Uri> _open;
    private PhonePlan? _phonePlan;

    public PremiumViewModel(Action<Uri> open)
    {
        _open = open ?? throw new ArgumentNullException(nameof(open));
        // The language is read at click time, so switching language later sends the user to that
        // language's page.
        OpenPurchasePageCommand = new RelayCommand(() => _open(PurchasePage.Url(Strings.Instance.Resolved)));
    }

    /// Null until the phone is paired, asks, and answers.
    public PhonePlan? PhonePlan
    {
        get => _phonePlan;
        // IsPremium, ShowOffer and CurrentPlan all derive from the plan, so each is raised when it
        // changes.
        set { if (Set(ref _phonePlan, value)) { Raise(nameof(IsPremium)); Raise(nameof(ShowOffer)); Raise(nameof(CurrentPlan)); } }
    }

    public bool IsPremium => PhonePlan?.IsPremium ?? false;

    /// The plan on its own terms first, then how many computers are signed in against the
    /// limit.
    public string CurrentPlan => PhonePlan is { } plan
        ? plan.IsPremium
            ? Text("현재 · Premium · 컴퓨터 {0}/{1}대", plan.ApprovedComputers, plan.ComputerLimit)
            : Text("현재 · 무료 · 컴퓨터 1대")
        : Text("요금제는 휴대폰 앱에서 확인할 수 있습니다.");

    /// The local price and the overseas price, always both.
    public string PriceLine => Text("{0} · 해외 {1}", "₩9,900", "US$7.99");

    public bool ShowOffer => !IsPremium;

    public RelayCommand OpenPurchasePageCommand { get; }

    /// <summary>
    /// Called after a language change, since these strings are formatted on each read and bindings
    /// do not otherwise re-read them.
    /// </summary>
    public void RaiseAllText()
    {
        Raise(nameof(CurrentPlan));
        Raise(nameof(PriceLine));
    }

    private static string Text(string korean, params object[] values) => Strings.Instance.Format(korean, values);
}

/// Where the purchase offer lives. The `ko/` and `ja/` pages are the same page in each
/// language.
public static class PurchasePage
{
    /// <summary>
    /// Any language other than Korean or Japanese, including ones added later, falls back to the
    /// unprefixed page.
    /// </summary>
    public static Uri Url(AppLanguage language) => new("https://product.example/clipboarditda/" + language switch
    {
        AppLanguage.Korean => "ko/purchase/",
        AppLanguage.Japanese => "ja/purchase/",
        _ => "purchase/",
    });
}

/// The public product page shared by every entry point: the unchanged URL for English,
/// the same page under `ko/` and `ja/` for the two other languages.
public static class ProductPage
{
    public static readonly Uri Home = new("https://product.example/clipboarditda/");

    /// <summary>
    /// Every language keeps the #connections anchor; English gets the bare product path before it.
    /// </summary>
    public static Uri Guide(AppLanguage language) =>
        new("https://product.example/clipboarditda/" + language switch
        {
            AppLanguage.Korean => "ko/",
            AppLanguage.Japanese => "ja/",
            _ => "",
        } + "#connections");
}
