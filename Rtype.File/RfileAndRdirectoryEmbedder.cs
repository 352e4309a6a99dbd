/*
 * Registers the directory and file types with RiceManager under their TYPENAME constants, each
 * paired with a getter that produces a blank prototype instance.
 */
using Rice;
public class RfileAndRdirectoryEmbedder : IEmbedPrototype {
    public void Embed(string path) {
        RiceManager.AddBuiltIn(Rdirectory.TYPENAME,
                               new PlainProtoTypeGetter(Rdirectory.InstanceGetter));
        RiceManager.AddBuiltIn(Rfile.TYPENAME,
                               new PlainProtoTypeGetter(Rfile.InstanceGetter));
    }
}
