/*
 * Tests drive a CommandProcessor built over a DispatchProxy host that answers only the Commands
 * getter and WriteLine. Every other ICadHost member returns null. Each fact gets a fresh processor
 * from Make, with one registered command that asks two prompts. The asynchronous fact polls with
 * Until because the command may reach its next prompt after the submitting call has returned.
 */
using System.Reflection;
using JalteTia.App.Commands;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Tests;

// The command line rests on these: typed lines resolve to commands (with "_" stripped), pre-typed
// answers feed the prompts in order, a click answers a prompt as invariant "x,y", a command that
// is not transparent is refused mid-input, and the gate's refusal stops a command before it runs.
public class CommandProcessorTests
{
    /// <summary>ICadHost for the processor: the registry and the history lines; nothing else is used here.</summary>
    public class Host : DispatchProxy
    {
        public CommandRegistry Registry = new();
        public List<string> Lines = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // "get_Commands" is the getter behind a Commands property, so reading host.Commands
            // returns this shared Registry.
            if (method!.Name == "get_Commands") return Registry;
            if (method.Name == "WriteLine") { Lines.Add((string)args![0]!); return null; }
            return null;
        }
    }

    sealed class AskTwice : CadCommand
    {
        public override string Name => "ASKTWICE";
        public override string Description => "asks two answers";
        /// <summary>
        /// Records each prompt's reply in the order given, so a test can check both the text and
        /// which prompt took it.
        /// </summary>
        public readonly List<string?> Answers = new();

        public override async Task ExecuteAsync(CommandContext context)
        {
            Answers.Add(await context.GetStringAsync("first"));
            Answers.Add(await context.GetStringAsync("second"));
        }
    }

    static (CommandProcessor, Host, AskTwice) Make()
    {
        var host = DispatchProxy.Create<ICadHost, Host>();
        // The object returned as ICadHost is the Host instance itself, so the cast through object
        // reaches its Registry and Lines.
        var proxy = (Host)(object)host;
        var command = new AskTwice();
        proxy.Registry.Register(command);
        return (new CommandProcessor(host), proxy, command);
    }

    static async Task Until(Func<bool> done)
    {
        // Waits up to 200 times 10 ms, about two seconds, then the final assert fails the test if
        // the condition never held.
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public void Pretyped_answers_feed_the_prompts_in_order()
    {
        var (processor, _, command) = Make();

        // The two lines after the command name are taken as its two answers, so the command
        // finishes within this call and LastCommand holds the typed name without its underscore.
        processor.SubmitSequence(["_asktwice", "10,20", "@5<90"]);

        Assert.Equal(["10,20", "@5<90"], command.Answers);
        Assert.False(processor.IsCommandActive);
        Assert.Equal("asktwice", processor.LastCommand);
    }

    [Fact]
    public async Task A_click_answers_as_invariant_x_y_and_typing_answers_the_next_prompt()
    {
        var (processor, _, command) = Make();

        processor.Submit("ASKTWICE");
        Assert.True(processor.IsAwaitingInput);
        // True means a waiting prompt took the click; the coordinates are written with '.' as the
        // decimal mark and no space after the comma.
        Assert.True(processor.SubmitPoint(new Vector3d(1.5, -2.25, 0)));
        await Until(() => processor.IsAwaitingInput);
        // The surrounding spaces are trimmed before "3,4" reaches the second prompt.
        processor.Submit("  3,4  ");
        await Until(() => !processor.IsCommandActive);

        Assert.Equal(["1.5,-2.25", "3,4"], command.Answers);
    }

    [Fact]
    public void A_command_not_on_the_transparent_list_is_refused_mid_input()
    {
        var (processor, host, command) = Make();

        processor.Submit("ASKTWICE");
        // The apostrophe asks to run ASKTWICE inside the waiting prompt; once refused, the first
        // prompt is still waiting and nothing has been answered.
        processor.Submit("'ASKTWICE");

        Assert.Contains(CommandProcessor.NotTransparent, host.Lines);
        Assert.True(processor.IsAwaitingInput);
        Assert.Empty(command.Answers);
    }

    [Fact]
    public void The_gate_refusal_is_printed_and_the_command_does_not_run()
    {
        var (processor, host, command) = Make();
        // Gate is static and returns a refusal message or null to allow, so it is reset in finally
        // to keep other tests from seeing it.
        CommandProcessor.Gate = name => name == "ASKTWICE" ? "licence required" : null;
        try
        {
            processor.Submit("asktwice");

            Assert.Contains("licence required", host.Lines);
            Assert.False(processor.IsCommandActive);
            Assert.Null(processor.LastCommand);
        }
        finally { CommandProcessor.Gate = null; }
    }
}
