using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Entities.Analysis;
using JalteTia.Core.Entities.Solid3d;
using JalteTia.Core.Geometry;
using JalteTia.Core.Geometry.Primitives;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Model.Features;
using JalteTia.Core.Model.Tables;

namespace JalteTia.Core.Model;
