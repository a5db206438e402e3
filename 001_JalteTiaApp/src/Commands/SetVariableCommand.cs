/*
 * Asks for a variable name. If the trimmed input equals one fixed string, it lists every host
 * variable in padded columns. Otherwise it looks the name up and hands the result to EditAsync,
 * which rejects read-only variables, prompts with the current value and writes any error that
 * TrySet returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core;

namespace JalteTia.App.Commands;

public sealed class SetVariableCommand : CadCommand
{
    public override string Name => cpk.iqh.aTT();

    public override IReadOnlyList<string> Aliases => new[] { cpk.iqh.cAI() };

    public override string Description => cpk.iqh.cAi();

    public override async Task ExecuteAsync(CommandContext context)
    {
        string? name = await context.GetStringAsync(cpk.iqh.cOJ());
        // Null, empty or whitespace input cancels silently.
        if (string.IsNullOrWhiteSpace(name))
            return;

        if (name.Trim() == cpk.iqh.FX())
        {
            foreach (var variable in context.Host.Variables.All)
            {
                // Name is left-aligned to 12 characters and Value to 10; longer text is not
                // truncated.
                context.WriteLine($"{cpk.iqh.lS()}{variable.Name,-12}{cpk.iqh.car()}{variable.Value,-10}{cpk.iqh.BM()}{variable.Description}");
            }
            return;
        }

        if (!context.Host.Variables.TryGet(name.Trim(), out var sysVariable))
        {
            // The unknown name is echoed upper-cased but untrimmed.
            context.WriteLine(cpk.iqh.cOj() + name.ToUpperInvariant());
            return;
        }
        await EditAsync(context, sysVariable);
    }

    public static async Task EditAsync(CommandContext context, SystemVariable variable)
    {
        if (variable.IsReadOnly)
        {
            context.WriteLine(variable.Name + cpk.iqh.car() + variable.Value + cpk.iqh.caS());
            return;
        }

        string? newValue = await context.GetStringAsync($"{cpk.iqh.cOI()}{variable.Name}{cpk.iqh.cOi()}{variable.Value}{cpk.iqh.cAs()}");
        if (string.IsNullOrWhiteSpace(newValue))
            return;

        // Only the trimmed text reaches TrySet; a non-null result is written out as the error.
        string? error = variable.TrySet(newValue.Trim());
        if (error is not null)
            context.WriteLine(error);
    }
}
