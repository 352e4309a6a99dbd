using Rice;

/// <summary>
/// the prototype embedder
/// </summary>
public class RuriEmbedder: IEmbedPrototype
{
    /// the function which registers the built-in prototype
    public void Embed(string path)
    {
        // the built-in is keyed by Ruri.TYPENAME and its prototype comes from Ruri.InstanceGetter
        RiceManager.AddBuiltIn(Ruri.TYPENAME, new PlainProtoTypeGetter(Ruri.InstanceGetter));
    }
}
