namespace JalteTia.App.Dialogs;

/// <summary>Runs an update check and gives what the update dialog shows.</summary>
public sealed class UpdateChecker(Func<Task<UpdateInfo>> check)
{
    public Task<UpdateInfo> CheckAsync() => check();
}
