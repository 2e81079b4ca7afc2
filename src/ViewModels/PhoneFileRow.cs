using ClipboardElrato.App.Localization;
using ClipboardElrato.Core.Bridge;

namespace ClipboardElrato.App.ViewModels;

/// <summary>
/// 기기가 보내려고 올려 둔 파일 하나를 한 줄로 보인다. 받기와 돌려보내기를 고를 수 있다.
/// </summary>
public sealed class PhoneFileRow(PhoneFileOffer offer, PhoneFileInbox inbox) : Observable
{
    /// <summary>기기가 적어 둔 파일 이름과 크기.</summary>
    public PhoneFileOffer Offer { get; } = offer;

    /// <summary>화면에 보일 이름.</summary>
    public string Name => Offer.Name;

    /// <summary>화면에 보일, 서식에 맞춘 크기.</summary>
    public string SizeText => PhoneFileInbox.SizeText(Offer.Bytes);

    /// <summary>이 파일을 받는 길.</summary>
    public AsyncCommand ReceiveCommand { get; } = new AsyncCommand(() => inbox.ReceiveAsync(offer));

    /// <summary>돌려보내기 길.</summary>
    public AsyncCommand DeclineCommand { get; } = new AsyncCommand(() => inbox.DeclineAsync(offer));

    /// <summary>받고 있는 동안 참.</summary>
    public bool Receiving
    {
        get => field;
        set
        {
            // Idle is raised only when Receiving actually changes.
            if (Set(ref field, value))
            {
                Raise(nameof(Idle));
            }
        }
    }

    /// <summary>받는 중이 아닐 때의 표지.</summary>
    public bool Idle => !Receiving;

    /// <summary>지금까지 받은 퍼센트(0–100). 모르면 비어 있다.</summary>
    public int? Percent
    {
        get => field;
        set
        {
            // The derived values are raised once per real change. A value of 42 gives "42%" and
            // 42.0, and null gives 0 and "".
            if (Set(ref field, value))
            {
                Raise("HasPercent");
                Raise(nameof(PercentUnknown));
                Raise(nameof(PercentValue));
                Raise(nameof(PercentText));
            }
        }
    }

    /// <summary>진행률을 아직 모르는지.</summary>
    public bool PercentUnknown => Percent is null;

    /// <summary>진행 막대에 채울 양. 모를 때는 0.</summary>
    public double PercentValue => Percent ?? 0;

    /// <summary>막대 곁에 쓰는 퍼센트 표기. 모를 때는 비운다.</summary>
    public string PercentText => Percent is { } percent ? $"{percent}%" : "";
}
