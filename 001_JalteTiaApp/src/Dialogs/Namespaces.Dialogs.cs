// Namespaces the dialogs import that hold no type (yet); declared so the imports resolve.
// (Names that would hide a type the app uses, such as JalteTia.App.Geometry, are not declared:
// those imports are dropped from their files instead.)
namespace JalteTia.App.Auth { }
namespace JalteTia.App.Editors { }
namespace JalteTia.App.Events { }
namespace JalteTia.App.Theming { }
namespace JalteTia.App.Workspace { }
namespace JalteTia.Assistant.Settings { }
namespace JalteTia.Core.Cad { }
namespace JalteTia.Core.Documents { }
namespace JalteTia.Core.Editing { }
namespace JalteTia.Core.Model.Entities { }
namespace JalteTia.Core.Settings { }
namespace JalteTia.Core.Threading { }
namespace JalteTia.Core.Utils { }
namespace JalteTia.Editor.Paletes { }
namespace JalteTia.Geo.Locations { }
namespace JalteTia.Rendering.Theming { }
