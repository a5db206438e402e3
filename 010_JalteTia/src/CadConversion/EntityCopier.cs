namespace CadConversion;

/// <summary>Moves handles, attached data and reactors between stored ACadSharp objects during a save.</summary>
internal static class EntityCopier
{
    /// <summary>Gives a detached object the handle it is to keep; the document takes it when the object is added.</summary>
    public static void AssignHandle(ACadSharp.CadObject target, ulong handle)
    {
        if (handle != 0) target.Handle = handle;
    }

    /// <summary>
    /// Makes <paramref name="target"/> take the place of the erased <paramref name="replaced"/>:
    /// it gets the handle and the extended data the erased object carried.
    /// </summary>
    public static void CopyEntityData(ACadSharp.Entities.Entity replaced, ACadSharp.Entities.Entity target, ulong handle)
    {
        AssignHandle(target, handle);
        foreach (var (app, data) in replaced.ExtendedData)
            if (!target.ExtendedData.ContainsKey(app.Name))
                target.ExtendedData.Add(app, new ACadSharp.XData.ExtendedData(data.Records));
    }

    /// <summary>Moves the saved reactors of the erased object onto its replacement.</summary>
    public static void TransferReactors(ACadSharp.Entities.Entity replaced, ACadSharp.Entities.Entity target, List<ACadSharp.CadObject> reactors)
    {
        foreach (var reactor in reactors)
        {
            replaced.RemoveReactor(reactor);
            target.AddReactor(reactor);
        }
    }
}
