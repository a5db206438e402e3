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
    public static string StepNamePrefix => nameof(StepNamePrefix);
    public static string Supported => nameof(Supported);
    public static string TableReviewTitle => nameof(TableReviewTitle);
    public static string UndockMenuItem => nameof(UndockMenuItem);
    public static string Working => nameof(Working);
}

internal static class StPlanSeam
{
    public static string BM() => nameof(BM);
    public static string CYA() => nameof(CYA);
    public static string CYB() => nameof(CYB);
    public static string CYC() => nameof(CYC);
    public static string CYD() => nameof(CYD);
    public static string CYE() => nameof(CYE);
    public static string CYF() => nameof(CYF);
    public static string CYG() => nameof(CYG);
    public static string CYH() => nameof(CYH);
    public static string CYa() => nameof(CYa);
    public static string CYb() => nameof(CYb);
    public static string CYc() => nameof(CYc);
    public static string CYd() => nameof(CYd);
    public static string CYe() => nameof(CYe);
    public static string CYf() => nameof(CYf);
    public static string CYg() => nameof(CYg);
    public static string CYh() => nameof(CYh);
    public static string Cg() => nameof(Cg);
    public static string CxT() => nameof(CxT);
    public static string CxU() => nameof(CxU);
    public static string CxV() => nameof(CxV);
    public static string CxW() => nameof(CxW);
    public static string CxX() => nameof(CxX);
    public static string CxY() => nameof(CxY);
    public static string CxZ() => nameof(CxZ);
    public static string Cxt() => nameof(Cxt);
    public static string Cxu() => nameof(Cxu);
    public static string Cxv() => nameof(Cxv);
    public static string Cxw() => nameof(Cxw);
    public static string Cxx() => nameof(Cxx);
    public static string Cxy() => nameof(Cxy);
    public static string Cxz() => nameof(Cxz);
    public static string Pc() => nameof(Pc);
    public static string Qq() => nameof(Qq);
    public static string aBw() => nameof(aBw);
    public static string aCQ() => nameof(aCQ);
    public static string aEw() => nameof(aEw);
    public static string ah() => nameof(ah);
    public static string eR() => nameof(eR);
    public static string lH() => nameof(lH);
    public static string pO() => nameof(pO);
    public static string qE() => nameof(qE);
    public static string qM() => nameof(qM);
    public static string rC() => nameof(rC);
    public static string tS() => nameof(tS);
}

internal static class UiTaskScheduler
{
    public static string @add() => nameof(add);
    public static string Pc() => nameof(Pc);
    public static string Qq() => nameof(Qq);
    public static string Rb() => nameof(Rb);
    public static string aBt() => nameof(aBt);
    public static string aDX() => nameof(aDX);
    public static string aDY() => nameof(aDY);
    public static string aDZ() => nameof(aDZ);
    public static string aDx() => nameof(aDx);
    public static string aDy() => nameof(aDy);
    public static string aDz() => nameof(aDz);
    public static string adA() => nameof(adA);
    public static string adB() => nameof(adB);
    public static string adC() => nameof(adC);
    public static string adD() => nameof(adD);
    public static string adE() => nameof(adE);
    public static string adF() => nameof(adF);
    public static string adG() => nameof(adG);
    public static string adH() => nameof(adH);
    public static string adI() => nameof(adI);
    public static string adJ() => nameof(adJ);
    public static string adK() => nameof(adK);
    public static string adL() => nameof(adL);
    public static string ada() => nameof(ada);
    public static string adb() => nameof(adb);
    public static string adc() => nameof(adc);
    public static string ade() => nameof(ade);
    public static string adf() => nameof(adf);
    public static string adg() => nameof(adg);
    public static string adh() => nameof(adh);
    public static string adi() => nameof(adi);
    public static string adj() => nameof(adj);
    public static string adk() => nameof(adk);
    public static string adl() => nameof(adl);
    public static string eR() => nameof(eR);
    public static string hL() => nameof(hL);
    public static string qE() => nameof(qE);
    public static string qd() => nameof(qd);
    public static string rb() => nameof(rb);
}

internal static class Class
{
    public static string HeaderAction => nameof(HeaderAction);
    public static string Icon => nameof(Icon);
    public static string LongMessage => nameof(LongMessage);
    public static string PreviewModified => nameof(PreviewModified);
    public static string PreviewModifiedRow => nameof(PreviewModifiedRow);
    public static string PreviewRemoved => nameof(PreviewRemoved);
    public static string QuestionAction => nameof(QuestionAction);
    public static string QuestionRow => nameof(QuestionRow);
    public static string RelationsBlock => nameof(RelationsBlock);
}

internal static class Name
{
    public static string ApprovalStep => nameof(ApprovalStep);
    public static string AssistantReadOnlyError => nameof(AssistantReadOnlyError);
    public static string QuestionRow => nameof(QuestionRow);
    public static string QuestionText => nameof(QuestionText);
    public static string QuestionToggle => nameof(QuestionToggle);
}

internal static class Theme
{
    public static string ActionsBlock => nameof(ActionsBlock);
    public static string AssistantText => nameof(AssistantText);
    public static string CautiousText => nameof(CautiousText);
    public static string DangerText => nameof(DangerText);
    public static string Muted => nameof(Muted);
    public static string StageDetail => nameof(StageDetail);
    public static string StageDetailToggle => nameof(StageDetailToggle);
}

internal static class AssistantTypography
{
    public static string TextBlockCaption => nameof(TextBlockCaption);
    public static string TextBlockMuted => nameof(TextBlockMuted);
}

internal static class CodingJoiner
{
    public static string Sentence => nameof(Sentence);
}
