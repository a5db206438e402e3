namespace JalteTia.Editor.Scripting;

using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Rendering;
using JalteTia.Rendering.Text;

/// <summary>
/// Roda o conteúdo de um script e aplica os comandos dele ao <see cref="Document"/>, guardando a transcrição.
/// </summary>
public sealed class ScriptRunner
   : IDisposable
{
   private readonly DisplayListBuilder _builder;
   private readonly SkiaTextEngine?    _ownedTextEngine;
   private          string?            _lastCommand;
   private readonly Document           _document;
   private          DisplayList        _displayList;
   private readonly ScriptEditorUi     _ui;
   private readonly EditorSession      _session;

   /// <summary>
   /// Texto do prompt do comando <c>ZOOM</c>.
   /// </summary>
   public const string ZoomPrompt
      = "Especificar canto da janela, inserir fator de escala (nX ou nXP) ou\n[TOtal/Centro/Dinâmico/"
      + "ESTendido/Anterior/ESCala/Janela/Objeto] <tempo real>:";

   /// <summary>
   /// Texto da mensagem de regeneração do modelo.
   /// </summary>
   public const string Regenerating
      = "Regenerando modelo.";

   /// <summary>
   /// Inicia com um documento cuja lista é montada com o mesmo
   /// <see cref="DisplayListBuilder"/> e <see cref="SkiaTextEngine"/> da GUI.
   /// </summary>
   public ScriptRunner(
      Document          document,
      SkiaTextEngine? textEngine = null)
   {
      _document     = document;
      // Only an engine created here is stored, so Dispose frees it but never an engine supplied by
      // the caller.
      textEngine    ??= _ownedTextEngine = new SkiaTextEngine();
      _builder      = new(textEngine);
      DisplayList   = _builder.Build(document);
      _ui           = new();
      // The session reads the display list through a delegate because OnDocumentChanged may
      // replace the instance.
      _session      = new(document, Ui, GetDisplayList, null) { TextMeasurer = textEngine };

      // Unsubscribed in Dispose; without that the document would keep this runner alive and keep
      // rebuilding its list.
      document.Changed += OnDocumentChanged;
   }

   /// <summary>
   /// Documento que os comandos construíram.
   /// </summary>
   public Document Document
      => _document;

   /// <summary>
   /// Display list sempre atualizada depois de cada mudança do documento.
   /// </summary>
   public DisplayList DisplayList
   {
      get => _displayList;
      private set => _displayList = value;
   }

   /// <summary>
   /// UI que serviu as falas dos comandos; ela guarda também a transcrição.
   /// </summary>
   public ScriptEditorUi Ui
      => _ui;

   /// <summary>
   /// Sessão de edição ligada ao documento e ao <see cref="Ui"/> deste runner.
   /// </summary>
   public EditorSession Session
      => _session;

   /// <summary>
   /// Transcrição completa (prompts e respostas).
   /// </summary>
   public string Transcript
      => Ui.Transcript;

   private void OnDocumentChanged(
      object?          sender,
      DocumentChange c)
   {
      // Tries an incremental update first; a full rebuild happens when the change demands it or
      // the builder reports it could not update.
      if (c.RequiresFullRegen || !_builder.Update(DisplayList, c))
      {
         // The old list is disposed before it is replaced, so it must not be held elsewhere past a
         // document change.
         DisplayList.Dispose();
         DisplayList = _builder.Build(Document);
      }
   }

   /// <summary>
   /// Divide o conteúdo do script em tokens delimitados por espaço ou quebra de linha.
   /// </summary>
   public static IEnumerable<string> Tokenize(
      string script)
      => TokenizeLines(script).Select(token => token.Text);

   /// <summary>
   /// Divide o script em falas, marcando com <see cref="ScriptEditorUi.ScriptToken.MoreOnLine"/> as que têm outra
   /// fala depois delas na mesma linha.
   /// </summary>
   public static IEnumerable<ScriptEditorUi.ScriptToken> TokenizeLines(
      string script)
   {
      // Removing the escape first joins the lines it splits. Splitting on single spaces keeps
      // empty words: a blank line or doubled space gives an empty token, which RunAsync reads as
      // repeat last command.
      foreach (var line in script.Replace(Strings.ScriptLineTerminatorEscape, string.Empty, StringComparison.Ordinal).Split('\n'))
      {
        var words = line.Split(' ');

        // Only the last word of each line has MoreOnLine false, which marks where NextAnswer must
        // stop joining.
        for (var i = 0; i < words.Length; i++)
           yield return new(words[i], i < words.Length - 1);
      }
   }

   /// <summary>
   /// Roda o conteúdo do script. Cada comando consome as falas respectivas da fila, na ordem; uma fala vazia repete
   /// o comando anterior.
   /// </summary>
   public async Task RunAsync(
      string script)
   {
      Ui.Enqueue(ScriptRunner
         .TokenizeLines(script)
         .ToList());

      while (Ui.HasTokens)
      {
         string command = Ui.Dequeue();

         // Every command token is echoed, even an empty one or one that is later rejected, so the
         // transcript stays aligned with the script.
         Ui.WriteLine(Strings.ScriptPromptPrefix + command);

         if (command.Length == 0)
         {
            // A blank before any command has run is ignored rather than failing.
            if (_lastCommand == null)
               continue;

            command = _lastCommand;
         }

         if (IsDocumentCommand(command))
         {
            // Document commands are handled here without EditorCommands; only the keyword answer
            // to their single follow-up prompt is read.
            _lastCommand = command;

            await AnswerFollowUpPromptAsync();
         }
         else
         {
            var editorCommand = EditorCommands.Find(command);

            if (editorCommand == null)
            {
               Ui.WriteLine(Strings.PromptNotInFixture + command.TrimStart('_', '.').ToUpperInvariant() + Strings.PendingQuote);
               // Unknown commands are recorded and skipped; _lastCommand is left unchanged, so a
               // later blank still repeats the last known command.
               continue;
            }

            _lastCommand = command;

            // Entity defaults apply only for the duration of this command's run.
            using (Session.UseEntityDefaults())
            {
               await editorCommand.RunAsync(Session);
            }
         }
      }
   }

   private static bool IsDocumentCommand(
      string c)
   {
      // Leading "_", "." and "'" prefixes are stripped and case is ignored before comparing.
      var d = c
         .TrimStart('_', '.', '\'')
         .ToUpperInvariant();

      return d == Strings.CmdDwg2000VersionAlt || d == Strings.CmdDwg2000Version;
   }

   /// <summary>
   /// Lê a resposta ao prompt que segue o comando e, se ela for uma das palavras-chave reconhecidas, registra a
   /// mensagem correspondente na transcrição.
   /// </summary>
   private async Task AnswerFollowUpPromptAsync()
   {
      var input = await Ui.GetInputAsync(new InputRequest
      {
         Prompt = Strings.FollowUpPrompt,
         Kind   = InputKind.Text,
      });

      // A null input (script ran out) is not TextInput, so nothing is echoed.
      if (input is TextInput text)
      {
         // The keyword comparison ignores case and a leading underscore.
         var keyword = text.Text.TrimStart('_').ToUpperInvariant();

         if (keyword == "A"
             || keyword == "E"
             || keyword == Strings.FollowUpKeywordA3
             || keyword == Strings.FollowUpKeywordE3
             || keyword == Strings.FollowUpKeyword7
             || keyword == Strings.FollowUpKeyword9
             || keyword == Strings.FollowUpKeyword2
             || keyword == Strings.FollowUpKeyword5)
         {
            Ui.WriteLine(Strings.FollowUpEcho);
         }
      }
   }

   /// <summary>
   /// Remove o handler do evento e libera a display list e o motor de texto próprio.
   /// </summary>
   public void Dispose()
   {
      Document.Changed -= OnDocumentChanged;
      DisplayList.Dispose();
      _ownedTextEngine?.Dispose();
   }

   private DisplayList GetDisplayList()
      => DisplayList;
}
