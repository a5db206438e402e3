/*
 * Internal interface that takes a document change in both Apply and Revert.
 */
namespace JalteTia.Core.Internal;

interface IDocumentChangeHandler
{
	void Apply(JalteTia.Core.Model.Editing.DocumentChange change);
	void Revert(JalteTia.Core.Model.Editing.DocumentChange change);
}
