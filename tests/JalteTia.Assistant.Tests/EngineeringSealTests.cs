/*
 * Checks that EngineeringSeal.Require throws LicenseRequiredException with a message starting with
 * the operation name, and that Problem then reports a reason.
 */
using JalteTia.Assistant.Engineering;
using JalteTia.Core;

namespace JalteTia.Assistant.Tests;

public class EngineeringSealTests
{
    [Fact]
    public void The_engineering_seal_refuses_without_a_signed_install_and_licence()
    {
        var refused = Assert.Throws<LicenseRequiredException>(() => EngineeringSeal.Require("export"));

        Assert.StartsWith("export", refused.Message);
        Assert.NotNull(EngineeringSeal.Problem());
    }
}
