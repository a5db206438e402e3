/*
 * Immutable record tying a referenced path to its entry name, resolved file and origin.
 */
using JalteTia.Core.Model;
namespace CadConversion;
internal sealed record FileReference(string Reference, string Entry, string Source, string Origin);
