namespace JalteTia.App;

/// <summary>A document's Home pose: the view centre, scale and twist that GoHome restores.</summary>
internal sealed record HomeView(double Cx, double Cy, double Scale, double Twist);
