/*
 * Shows the drawing's timing report, then loops on keywords that control a user timer stored in
 * the document settings. The timer is kept in three settings: an on flag, a start time, and the
 * accumulated elapsed span. Running time is folded into the elapsed span only by OFF; Render adds
 * the live span for display. The loop ends on any prompt result that is not a keyword.
 */
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>TIME — the drawing's created/updated/cumulative-editing times and the user
/// elapsed timer (SHOW/ON/OFF/RESET) with the next auto-save countdown.</summary>
public sealed class TimeCommand : EditorCommand
{
	/// <summary>
	/// Parsed once and shared by every run of the command.
	/// </summary>
	private static readonly JalteTia.Editor.Input.KeywordList Kw = JalteTia.Editor.Input.KeywordList.Parse(Loc.UserTimerOnOffReset, Loc.SlashKeywordDisplay);

	public override string Name => Loc.TimeName;
	public override string LocalName => Loc.TimeLocalName;
	public override IReadOnlyList<string> Aliases => new[] { Loc.TimeLocalName };
	public override string Description => Loc.TimeDescription;

	public override async Task RunAsync(EditorSession s)
	{
		var cfg = s.Document.Settings;
		Render(s);
		while (true)
		{
			var r = await s.GetKeywordAsync(new KeywordPrompt { Message = Loc.TimeKeywordPrompt + Kw.Display + Loc.CloseBracketChar, Keywords = Kw, AllowNone = true });
			// Enter (AllowNone is set), a cancel, or any other non-keyword status ends the
			// command.
			if (r.Status != PromptStatus.Keyword)
				break;
			var now = DateTime.Now;
			switch (r.Keyword)
			{
				case Loc.KwShow:
					Render(s);
					break;
				case Loc.KwOn:
					// The start time is set only when the timer is off, so a second ON keeps the
					// running span.
					if (!cfg.UserTimerOn) { cfg.UserTimerOn = true; cfg.UserTimerStart = now; }
					s.WriteLine(Loc.TimeTimerOn);
					break;
				case Loc.KwOff:
					// For example, 5 stored minutes plus a start 3 minutes ago gives 8 minutes
					// stored before the timer stops.
					if (cfg.UserTimerOn) { cfg.UserTimerElapsed += now - cfg.UserTimerStart; cfg.UserTimerOn = false; }
					s.WriteLine(Loc.TimeTimerOff);
					break;
				case ObjectSelector.ResetKeyword:
					// The on/off state is unchanged; a running timer counts again from now.
					cfg.UserTimerElapsed = TimeSpan.Zero; cfg.UserTimerStart = now;
					s.WriteLine(Loc.TimeTimerReset);
					break;
			}
		}
	}

	private static void Render(EditorSession s)
	{
		var cfg = s.Document.Settings;
		var now = DateTime.Now;
		TimeSpan elapsed = cfg.UserTimerElapsed + (cfg.UserTimerOn ? now - cfg.UserTimerStart : TimeSpan.Zero);
		s.Ui.ShowTextScreen();
		s.WriteLine(string.Empty);
		s.WriteLine($"{Loc.TimeCurrentTime,-35}{TimeFormat.Format(now)}");
		s.WriteLine(Loc.TimeTimesection);
		s.WriteLine($"{Loc.TimeDrawingCreated,-35}{TimeFormat.Format(cfg.Created)}");
		s.WriteLine($"{Loc.TimeLastUpdated,-35}{TimeFormat.Format(cfg.Updated)}");
		// Cumulative time adds this session's span since SessionStart to the stored editing time.
		s.WriteLine($"{Loc.TimeCumulativeEditing,-35}{TimeFormat.Format(cfg.EditingTime + (now - cfg.SessionStart))}");
		s.WriteLine($"{Loc.TimeUserTimer + (cfg.UserTimerOn ? Loc.StatOn : Loc.StatOff) + Loc.TimeSuffix,-35}{TimeFormat.Format(elapsed)}");
		// Prints Loc.TimeNever when there is no callback or it returns null.
		s.WriteLine($"{Loc.TimeNextAutoSave,-35}{(s.NextAutoSave?.Invoke() is TimeSpan ns ? TimeFormat.Format(ns) : Loc.TimeNever)}");
		s.WriteLine(string.Empty);
	}
}
