namespace JalteTia.App;

/// <summary>The answer to "save the changes to this drawing?" when it closes.</summary>
public enum SaveChangesAnswer { Yes, No, Cancel }

/// <summary>The answer when saving would change the drawing's file version: overwrite, save under another name, or stop.</summary>
public enum VersionChangeAnswer { Save, SaveAs, Cancel }

/// <summary>The answer when the chosen format does not keep everything in the drawing.</summary>
public enum NotPreservedAnswer { SaveAnyway, SaveAsCopy, Cancel }
