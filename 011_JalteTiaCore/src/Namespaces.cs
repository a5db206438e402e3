// Namespaces the files import that hold no type of this part (yet); declared so the imports resolve.
namespace JalteTia.Core.Commands { }
namespace JalteTia.Core.Entities.IO { }
namespace JalteTia.Core.Graphics { }
namespace JalteTia.Core.Tables { }
namespace JalteTia.Core.Model.Queries { }
namespace JalteTia.Core.Model.Tables { }
namespace JalteTia.Core.Particles { }
namespace JalteTia.Core.Entities.Analysis { }
namespace JalteTia.Core.Entities.Solid3d { }
namespace JalteTia.Core.Geometry.Primitives { }
namespace JalteTia.Core.Model.Features { }
namespace JalteTia.Core.Report { }
namespace JalteTia.Core.Text.Shx { }
namespace JalteTia.Core.Geometry.TextMesh { }
