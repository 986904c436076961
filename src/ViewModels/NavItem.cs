using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using TverDownloader.Helpers;

namespace TverDownloader.ViewModels;

/// <summary>
/// 사이드바 메뉴 항목. 화면 ViewModel은 Factory로 처음 필요할 때 한 번 만든다.
/// IsActivated가 켜진 항목의 화면은 만들어진 채 유지되고, IsSelected인 것만 보인다.
/// </summary>
public partial class NavItem : ObservableObject
{
    private readonly string _title = "";
    private readonly Lazy<ViewModelBase> _viewModel;

    public NavItem()
    {
        _viewModel = new Lazy<ViewModelBase>(() => Factory!(), LazyThreadSafetyMode.ExecutionAndPublication);
        Strings.Instance.LanguageChanged += (_, _) => OnPropertyChanged(nameof(Title));
    }

    public string Key { get; init; } = "";

    /// <summary>번역 키로 받아 현재 언어로 보여준다.</summary>
    public string Title { get => Strings.Get(_title); init => _title = value; }

    public string IconGlyph { get; init; } = "";
    public Thickness Indent { get; init; }
    public Func<ViewModelBase>? Factory { get; init; }
    public ViewModelBase ViewModel => _viewModel.Value;

    [ObservableProperty] private bool _isActivated;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _badgeText = "";
    [ObservableProperty] private string _failedBadgeText = "";
}
