namespace JalteTia.Editor.Scripting;

using System.Text;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;

/// <summary>
/// Fila de tokens + terminal de transcrição para <c>rodar o script</c>. Implementa <see cref="IEditorUi"/>.
/// </summary>
public sealed class ScriptEditorUi
   : IEditorUi
{
   /// <summary>
   /// Tokens are consumed strictly in FIFO order; the runner dequeues command names and the UI
   /// dequeues answers from this same queue, so each command reads exactly the tokens that follow
   /// it.
   /// </summary>
   private readonly Queue<ScriptToken> _tokens            = new();
   private readonly StringBuilder      _transcript        = new();
   private          double             _pickTolerance     = 0.01;
   private          double             _apertureTolerance = 0.01;
   private          List<Entity>       _selection         = new();
   /// <summary>
   /// True while the last answer was echoed without a line break because it was an object snap
   /// override; the next prompt is then not echoed and its answer continues that line.
   /// </summary>
   private          bool               _lineOpen;

   /// <summary>
   /// Guarda a transcrição (prompts + respostas) de tudo que passa por aqui.
   /// </summary>
   public string Transcript
      => _transcript.ToString();

   /// <summary>
   /// Indica se ainda tem fala para processar.
   /// </summary>
   public bool HasTokens
      => _tokens.Count > 0;

   /// <summary>
   /// Este UI não é interativo; quando uma fala falta, o comando recebe <see langword="null"/> como cancelar.
   /// </summary>
   public bool IsInteractive
      => false;

   /// <summary>
   /// Tolerância de seleção da empreitada corrente.
   /// </summary>
   public double PickTolerance
   {
      get => _pickTolerance;
      set => _pickTolerance = value;
   }

   /// <summary>
   /// Tolerância de abertura da empreitada corrente; ver <see cref="PickTolerance"/>.
   /// </summary>
   public double ApertureTolerance
   {
      get => _apertureTolerance;
      set => _apertureTolerance = value;
   }

   /// <summary>
   /// O ponto do cursor; o script não carrega cursor, então fica sempre <see langword="null"/>.
   /// </summary>
   public Vector3d? CursorPoint
      => null;

   /// <summary>
   /// Enfileira várias falas em ordem.
   /// </summary>
   public void Enqueue(IEnumerable<string> tokens)
   {
      foreach (var token in tokens)
         _tokens.Enqueue(new ScriptToken(token, false));
   }

   /// <summary>
   /// Enfileira várias falas já marcadas com <see cref="ScriptToken.MoreOnLine"/>.
   /// </summary>
   public void Enqueue(IEnumerable<ScriptToken> tokens)
   {
      foreach (var token in tokens)
         _tokens.Enqueue(token);
   }

   /// <summary>
   /// Remove o token da frente e devolve o texto dele.
   /// </summary>
   public string Dequeue()
      => _tokens.Dequeue().Text;

   /// <summary>
   /// Devolve a próxima fala. Com <paramref name="allowSpaces" />, as falas seguintes da mesma linha do script
   /// são juntadas a ela, separadas por espaço.
   /// </summary>
   private string NextAnswer(bool allowSpaces)
   {
      // Callers must check HasTokens first; Queue.Dequeue throws InvalidOperationException on an
      // empty queue.
      var first = _tokens.Dequeue();

      // Without allowSpaces each space-separated word is a separate answer, so "10 20" answers two
      // prompts.
      if (!allowSpaces || !first.MoreOnLine)
         return first.Text;

      var builder = new StringBuilder(first.Text);
      var more    = true;

      // Joining stops at the last word of the line or when the queue runs out; e.g. tokens
      // "a"(more), "b"(more), "c" give "a b c".
      while (more && _tokens.Count > 0)
      {
         var next = _tokens.Dequeue();
         builder.Append(' ').Append(next.Text);
         more = next.MoreOnLine;
      }

      return builder.ToString();
   }

   /// <summary>
   /// Devolve o resultado da fala corrente e registra prompt e resposta na transcrição.
   /// </summary>
   public Task<UserInput> GetInputAsync(InputRequest request)
   {
      // When the script runs dry the command gets null, which it treats as cancel; the prompt is
      // still recorded so the transcript shows where input ran out.
      if (_tokens.Count == 0)
      {
         _transcript.Append(request.Prompt).AppendLine();
         WriteLine(Strings.EchoTextRetryAligned);
         return Task.FromResult<UserInput>(null!);
      }

      var answer = NextAnswer(request.AllowSpaces);

      // An open line means the previous answer was an object snap override, so this prompt is not
      // repeated and the answer follows it on the same line.
      if (!_lineOpen)
         _transcript.Append(request.Prompt);

      // No space is inserted when the prompt already ends in a comma, the point value separator or
      // the echo space, so "X," plus "5" echoes as "X,5".
      var separator = request.Prompt.EndsWith(',')
                      || request.Prompt.EndsWith(Strings.PromptPointValueSeparator, StringComparison.Ordinal)
                      || request.Prompt.EndsWith(Strings.PromptEchoSpace, StringComparison.Ordinal)
         ? string.Empty
         : Strings.PromptEchoSpace;

      // An empty answer, which repeats or accepts a default, adds nothing after the prompt.
      _transcript.Append(answer.Length > 0 ? separator + answer : string.Empty);

      var osnap = OsnapModes.None;

      // Text prompts never open a line, so a word that would parse as an osnap override is taken
      // as plain text there.
      _lineOpen = answer.Length > 0
                  && request.Kind != InputKind.Text
                  && EditorSession.TryParseOsnapOverride(answer, out osnap);

      if (_lineOpen && osnap != OsnapModes.None)
      {
         _transcript.Append(osnap == OsnapModes.GeometricCenter
            ? Strings.OsnapEchoCenter
            : Strings.OsnapEchoGrip);
      }

      if (!_lineOpen)
         _transcript.AppendLine();

      return Task.FromResult<UserInput>(new TextInput(answer));
   }

   /// <summary>
   /// Registra uma linha de transcrição.
   /// </summary>
   public void WriteLine(
      string text)
   {
      // Closes a line left open by an osnap override before writing, so messages always start on
      // their own line.
      if (_lineOpen)
      {
         _transcript.AppendLine();
         _lineOpen = false;
      }
      _transcript.AppendLine(text);
   }

   /// <summary>
   /// Devolve e descarrega a seleção pré-carregada.
   /// </summary>
   public IReadOnlyList<Entity> TakePickFirstSelection()
   {
      var selection = _selection;
      // The selection is handed out only once; later calls get an empty list until SetSelection is
      // called again.
      _selection = [];
      return selection;
   }

   /// <summary>
   /// Pré-carrega a lista de pick-first.
   /// </summary>
   public void SetSelection(
      IReadOnlyList<Entity> entities)
      => _selection = [.. entities];

   /// <summary>
   /// Fala do script; <paramref name="MoreOnLine"/> indica que outra fala segue na mesma linha do script.
   /// </summary>
   /// <param name="Text">Texto da fala.</param>
   /// <param name="MoreOnLine">Indica se outra fala segue na mesma linha do script.</param>
   public readonly record struct ScriptToken(
      string Text,
      bool   MoreOnLine);
}
