/*
 * A categorized, named text value that entities return as property listings.
 */
namespace JalteTia.Core.Entities;

public readonly record struct EntityProperty(string Category, string Name, string Value);
