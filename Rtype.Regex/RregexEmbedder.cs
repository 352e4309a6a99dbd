/*
 * Registers the regex and match types as built-ins under their type names.
 */
using Rice;


public class RregexEmbedder : IEmbedPrototype
{
    public void Embed(string path)
    {
        RiceManager.AddBuiltIn(Rregex.TYPENAME, Rregex.InstanceGetter);
        RiceManager.AddBuiltIn(Rmatch.TYPENAME, Rmatch.InstanceGetter);
    }
}
