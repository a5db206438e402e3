namespace JalteTia.Core.Terrain;

using JalteTia.Core.Entities.Solid3d;
using System.Numerics;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
