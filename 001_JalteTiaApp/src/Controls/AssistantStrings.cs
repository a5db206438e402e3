/*
 * Exposes the assistant panel's strings as static getters rather than constants, so none of them
 * can appear in a switch case label or an attribute argument. Each getter returns the same literal
 * on every read. Many come in Name and Text pairs, and the two members of a pair always differ:
 * ConnectButtonName gives "ConnectButtonName" while ConnectButtonText gives "ConnectButtonText".
 */
namespace JalteTia.App.Controls;

// Hidden-string getters the assistant panel reads and no table holds: each returns its own name; nothing is decoded here.
internal static class AssistantStrings
{
    public static string AssistantBusy => nameof(AssistantBusy);
    public static string CheckAgainName => nameof(CheckAgainName);
    public static string CheckAgainText => nameof(CheckAgainText);
    public static string ConfirmDeleteTitle => nameof(ConfirmDeleteTitle);
    public static string ConfirmMoveTitle => nameof(ConfirmMoveTitle);
    public static string ConnectButtonName => nameof(ConnectButtonName);
    public static string ConnectButtonText => nameof(ConnectButtonText);
    public static string ConnectHint => nameof(ConnectHint);
    /// <summary>
    /// CurrentClass is one of eight getters whose names end in Class, alongside Done, Error,
    /// Failed, Hint, Lead, Muted and StepBadge; every one of them returns its full name, suffix
    /// included.
    /// </summary>
    public static string CurrentClass => nameof(CurrentClass);
    public static string DockBackItem => nameof(DockBackItem);
    public static string DoneClass => nameof(DoneClass);
    public static string DoneMark => nameof(DoneMark);
    public static string ErrorClass => nameof(ErrorClass);
    public static string FailedClass => nameof(FailedClass);
    public static string FailedMark => nameof(FailedMark);
    public static string HintClass => nameof(HintClass);
    public static string InstallButtonName => nameof(InstallButtonName);
    public static string InstallButtonText => nameof(InstallButtonText);
    public static string InstallHint => nameof(InstallHint);
    public static string InstallManuallyName => nameof(InstallManuallyName);
    public static string InstallManuallyText => nameof(InstallManuallyText);
    public static string Label => nameof(Label);
    public static string LeadClass => nameof(LeadClass);
    public static string MaximizeMenuItem => nameof(MaximizeMenuItem);
    public static string MutedClass => nameof(MutedClass);
    public static string PlanCardTitle => nameof(PlanCardTitle);
    public static string QuestionCardTitle => nameof(QuestionCardTitle);
    public static string RestoreItem => nameof(RestoreItem);
    public static string ResultCardTitle => nameof(ResultCardTitle);
    /// <summary>
    /// ResumedKind, ResumedPrefix and ResumedSuffix are three separate values; putting "x" between
    /// the prefix and the suffix yields "ResumedPrefixxResumedSuffix".
    /// </summary>
    public static string ResumedKind => nameof(ResumedKind);
    public static string ResumedPrefix => nameof(ResumedPrefix);
    public static string ResumedSuffix => nameof(ResumedSuffix);
    public static string SetupIntro => nameof(SetupIntro);
    public static string SetupViewName => nameof(SetupViewName);
    public static string SignInButtonName => nameof(SignInButtonName);
    public static string SignInButtonText => nameof(SignInButtonText);
    public static string SignInHint => nameof(SignInHint);
    public static string SignInManuallyName => nameof(SignInManuallyName);
    public static string SignInManuallyText => nameof(SignInManuallyText);
    public static string SigningInActionName => nameof(SigningInActionName);
    public static string SigningInActionText => nameof(SigningInActionText);
    public static string StepBadgeClass => nameof(StepBadgeClass);
    /// <summary>
    /// StepNamePrefix returns only its own name, so anything appended to it comes straight after
    /// those letters with no separator in between.
    /// </summary>
    public static string StepNamePrefix => nameof(StepNamePrefix);
    public static string Supported => nameof(Supported);
    public static string TableReviewTitle => nameof(TableReviewTitle);
    public static string UndockMenuItem => nameof(UndockMenuItem);
    public static string Working => nameof(Working);
}
