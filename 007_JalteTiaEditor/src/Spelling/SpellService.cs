namespace JalteTia.Editor.Spelling;

/// <summary>One checker load shared by all callers: it runs once on a background task and
/// its result is cached (a checker without a dictionary too) until <see cref="ReloadAsync"/>.
/// <para><see cref="None"/> always yields <see cref="SpellChecker.None"/>.</para></summary>
public sealed class SpellService
{
    private readonly Func<SpellChecker>                loader;
    private readonly object                            sync = new();
    private          SpellChecker?                     current;
    private          Task<SpellChecker>?               loading;

    /// <summary>The headless instance — every word passes, no dictionary is loaded.</summary>
    public static SpellService None { get; } = new(() => SpellChecker.None);

    public SpellService(Func<SpellChecker> load) => this.loader = load;

    /// <summary>The checker if it has loaded, else <b>null</b>. Never blocks.</summary>
    public SpellChecker? Current => this.current;

    /// <summary>Load (once) — the first caller starts it, later callers get the same task.
    /// Blocks until done.</summary>
    public SpellChecker Get() => this.LoadAsync().GetAwaiter().GetResult();

    public Task<SpellChecker> LoadAsync()
    {
        lock (this.sync)
        {
            // Once a load has finished, its result is returned without a running task.
            if (this.current is { } ready)
                return Task.FromResult(ready);
            // The ??= inside the lock ensures concurrent first callers share a single Task.Run.
            return this.loading ??= Task.Run(this.RunLoad);
        }
    }

    /// <summary>Drop the cached checker and start a fresh load.</summary>
    public Task<SpellChecker> ReloadAsync()
    {
        lock (this.sync)
        {
            // Both fields are cleared together so JalteTia's next LoadAsync starts a new task
            // rather than returning the old one.
            this.current = null;
            this.loading = null;
        }
        return this.LoadAsync();
    }

    /// <summary>
    /// An exception from the loader faults the cached task and leaves current unset; later callers
    /// get the same faulted task until ReloadAsync.
    /// </summary>
    private SpellChecker RunLoad()
    {
        SpellChecker result = this.loader();
        // Set outside the lock; a load still running from before a ReloadAsync can overwrite
        // current when it finishes.
        this.current = result;
        return result;
    }
}
