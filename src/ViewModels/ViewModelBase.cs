using CommunityToolkit.Mvvm.ComponentModel;

namespace TverDownloader.ViewModels;

/// <summary>화면 ViewModel의 공통 바탕: 작업 중 표시와 메뉴 진입/이탈 알림.</summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty] private bool _isBusy;

    /// <summary>메뉴에서 이 화면으로 들어올 때(다시 선택될 때 포함).</summary>
    public virtual void OnNavigatedTo() { }

    /// <summary>다른 메뉴로 떠날 때.</summary>
    public virtual void OnNavigatedFrom() { }
}
