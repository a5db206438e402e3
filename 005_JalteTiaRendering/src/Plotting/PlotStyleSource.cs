/*
 * Where a plot style comes from: built in, user, or external.
 */
namespace JalteTia.Rendering.Plotting;

public enum PlotStyleSource { BuiltIn, User, External }
