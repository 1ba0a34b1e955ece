/*
 * A titled step whose Status moves between waiting, running and done, with bool flags derived from
 * the status text.
 */
namespace StreamBoost;

public sealed class ProgressStep : ObservableObject
{
    private string _status = "대기";

    public ProgressStep(string title)
    {
        Title = title;
    }

    public string Title { get; }
    public string Status
    {
        get => _status;
        set
        {
            // The three flags are re-announced only when the status actually changed; any other
            // status string makes all three false.
            if (!SetProperty(ref _status, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsComplete));
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(IsPending));
        }
    }
    public bool IsComplete => Status == "완료";
    public bool IsRunning => Status == "진행 중";
    public bool IsPending => Status == "대기";

    public void Start() => Status = "진행 중";
    public void Complete() => Status = "완료";
    public void Reset() => Status = "대기";
}
