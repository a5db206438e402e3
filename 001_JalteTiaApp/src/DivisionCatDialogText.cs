namespace JalteTia.App;

// Texts of the division tool that no table holds: each getter returns its own name; no text is decoded here.
internal static class DivisionCatDialogText
{
    public static class Ui
    {
        public static string bM() => nameof(bM);
        public static string Prompt() => nameof(Prompt);
        public static string NothingPicked() => nameof(NothingPicked);
        public static string a() => nameof(a);
        public static string N6() => nameof(N6);
        public static string aO() => nameof(aO);
        public static string ag() => nameof(ag);
        public static string se() => nameof(se);
        public static string n7() => nameof(n7);
        public static string C3() => nameof(C3);
        public static string I2() => nameof(I2);
        public static string Vv() => nameof(Vv);
        public static string JD() => nameof(JD);
        public static string PointsHint() => nameof(PointsHint);
        public static string PartsHint() => nameof(PartsHint);
        public static string DefaultToolHint() => nameof(DefaultToolHint);
    }
}
