using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Model.Queries;
using JalteTia.Core.Model.Tables;
using JalteTia.Core.Particles;

namespace JalteTia.Core.Model;

/// <summary>
/// Visitor used by traversal APIs.
/// </summary>
public delegate void EntityVisitor(Entity leaf, in EntityContext context);
