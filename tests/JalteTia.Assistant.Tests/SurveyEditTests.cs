/*
 * Adds one survey point in its own transaction, then subscribes to GeoPerimeter.SurveyEdited. It
 * checks that a later commit changing only that point's description raises the event once, with
 * that same transaction and a count of one. The point is added before the handler is attached, so
 * its creation does not show up in the recorded list.
 */
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Tests;

public class SurveyEditTests
{
    [Fact]
    public void A_commit_that_rewrites_a_survey_point_raises_SurveyEdited_with_the_count()
    {
        var document = new Document();
        var session = new EditorSession(document, new JalteTia.Editor.Scripting.ScriptEditorUi(), () => null!);
        GeoPerimeter.EnsureReactor();
        JalteTia.Core.Entities.Insert mark;
        using (var tx = document.StartTransaction("add"))
        {
            mark = PointSurvey.AddPoint(session, tx, new SurveyPoint { Name = "M-0001", North = 10, East = 20 }, new Vector3d(20, 10, 0));
            tx.Commit();
        }
        var raised = new List<(Transaction Tx, int Count)>();
        void OnEdited(Transaction tx, EditorSession editor, int count)
        {
            // SurveyEdited is static, so the handler keeps only raises for this test's session and
            // ignores any other session's edits.
            if (ReferenceEquals(editor, session)) raised.Add((tx, count));
        }
        GeoPerimeter.SurveyEdited += OnEdited;
        try
        {
            using var edit = document.StartTransaction("describe");
            PointSurvey.SetDescription(edit, mark, "marco novo");
            edit.Commit();

            var (tx, count) = Assert.Single(raised);
            Assert.Same(edit, tx);
            Assert.Equal(1, count);
        }
        finally
        {
            // Unsubscribing in finally stops the static event from holding this handler into later
            // tests.
            GeoPerimeter.SurveyEdited -= OnEdited;
        }
    }
}
